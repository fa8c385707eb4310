/*
 * Keeps the Licenses table of a SQL Server database in step with license data supplied by callers,
 * answers per-feature queries against it, and forwards license drops on a device or a folder to
 * the license manager as XML queue messages. COM+ hands the connection string to Construct, which
 * must run before the query and update methods; each query opens its own connection and reads one
 * column of the row whose ProductName matches. UpdateLicense either inserts a new row or compares
 * each stored field through those getters and writes only the ones that differ, and several of
 * those writers then raise change events through Notify. The drop methods look up device state and
 * unique IDs through NetworkDevice and report failure as a returned string beginning with "Error:"
 * rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;

using System.EnterpriseServices;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;

using Intermec.DeviceManagement.License;

namespace WelmeRen
{
	/// <summary>
	/// Pooled, just-in-time activated COM+ component with role-based access for the three listed
	/// roles; the construction string in ConstructionEnabled is what COM+ passes to Construct, so
	/// changing the target database means changing that string or the COM+ catalog setting.
	/// </summary>
	[ObjectPooling(MinPoolSize=10,MaxPoolSize=100)]
	[ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
	[EventTrackingEnabled(true)]
	[ComponentAccessControl(true)]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	[ClassInterface(ClassInterfaceType.None)]
	[JustInTimeActivation]
	public class Licenses : ServicedComponent, ILicenses
	{
		/// <summary>
		/// Connection string received from COM+ in Construct; every database method opens a fresh
		/// SqlConnection with it.
		/// </summary>
		private string m_sConnectString;
		/// <summary>
		/// Stays false until Construct runs; most database methods throw InvalidOperationException
		/// while it is false.
		/// </summary>
		private bool   m_bConstructed = false;
		//-----------------------------------------------------
		protected override void Construct(string s)
		{
			// Stores the construction string unchanged, so an empty or malformed value only fails
			// later, when a query opens a connection.
			m_sConnectString = s;
			m_bConstructed = true;
		}
		//-----------------------------------------------------
		public string [] GetLicenses()
		{
			// Default result: stays an empty array when the table has no rows or when any step
			// below throws.
			string [] saLicenses = new string[0];
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			try {
				List<string> licenseList = new List<string>();
				using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
					// DISTINCT yields each product name once, even if the table holds several rows
					// for it.
					string sSQL = "SELECT DISTINCT(ProductName) FROM Licenses";
					SqlDataReader rdr = SqlHelper.ExecuteReader( cnn, CommandType.Text, sSQL );
					while( rdr.Read() ) {
						string s = rdr.GetString( 0 );
						// Keeps the returned names unique and in the order the reader delivers
						// them.
						if( !licenseList.Contains( s ) ) {
							licenseList.Add( s );
						}
					}
					// The reader is closed before the using block disposes the connection it
					// depends on.
					rdr.Close();
				}

				if( licenseList.Count>0 ) {
					saLicenses = licenseList.ToArray();
				}
			}
			catch( Exception x ) {
				// The failure is only logged, so a caller cannot tell a database error from an
				// empty table; both yield an empty array.
				Notify.writeEntryToLog( x + " getting Licenses " + x.Message, System.Diagnostics.EventLogEntryType.Error );
			}

			return saLicenses;
		}
		//-----------------------------------------------------
		public int GetStateValueForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			int nState;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT Status FROM Licenses WHERE ProductName = @feature";
				// Status is unboxed straight to int, so the column must hold an int; if no row
				// matches, ExecuteScalar returns null and the cast throws, and with several
				// matching rows only the first value is returned.
				nState = (int)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return nState;
		}
		//-----------------------------------------------------
		public String GetMaintenanceStringForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			string sMaintenanceString;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT Maintenance FROM Licenses WHERE ProductName = @feature";
				// A cast to string throws if the column holds DBNull, and returns null when no row
				// matches.
				sMaintenanceString = (string)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return sMaintenanceString;
		}
		//-----------------------------------------------------
		public int GetAvailableCountForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			int nAvailableCount;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT AvailableQuantity FROM Licenses WHERE ProductName = @feature";
				// Same unboxing rule as GetStateValueForLicense: a missing row or a non-int column
				// makes the cast throw.
				nAvailableCount = (int)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return nAvailableCount;
		}
		//-----------------------------------------------------
		public int GetTotalCountForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			int nTotalCount;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT TotalQuantity FROM Licenses WHERE ProductName = @feature";
				// Read by UpdateLicense to decide whether TotalQuantity needs rewriting; throws
				// like the other int getters when no row matches.
				nTotalCount = (int)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return nTotalCount;
		}
		//-----------------------------------------------------
		public String GetVersionForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			string sVersion;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT Version FROM Licenses WHERE ProductName = @feature";
				sVersion = (string)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return sVersion;
		}
		//-----------------------------------------------------
		public String GetExpirationForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			string sExpiration;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT Expiration FROM Licenses WHERE ProductName = @feature";
				// Compared as a string by UpdateLicense, so the stored text must match the
				// incoming text exactly for no write to happen.
				sExpiration = (string)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return sExpiration;
		}
		//-----------------------------------------------------
		public string GetDescriptionForLicense( string feature )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			string sDescriptionForLicense;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT Description FROM Licenses WHERE ProductName = @feature";
				// Null when no row matches; UpdateLicense then sees a difference from any non-null
				// description and rewrites it.
				sDescriptionForLicense = (string)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			return sDescriptionForLicense;
		}
		//-----------------------------------------------------
		public void UpdateLicense(
			string feature,
			string version, string expiration, string maintenance, 
			int total, int available, bool hidden, string description,
			int status )
		{

			// Every call is logged with all of its arguments before any database work.
			Notify.writeEntryToLog( "UpdateLicense called with feature=" + feature 
													+ ", version="		+ version 
													+ ", expiration="	+ expiration 
													+ ", maintenance="	+ maintenance 
													+ ", total="			+ total 
													+ ", available="		+ available 
													+ ", hidden="			+ hidden 
													+ ", description="	+ description 
													+ ", status="			+ status,
				System.Diagnostics.EventLogEntryType.Information );

			int nLicenseExists = -1;

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] { 
					new SqlParameter( "@feature", feature ) 
				};
				string sSQL = "SELECT COUNT(*) FROM Licenses WHERE ProductName = @feature";
				// COUNT(*) always returns one int, so this cast does not hit the no-row case of
				// the getters; zero selects the insert path and any other count selects the update
				// path.
				nLicenseExists = (int)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			if( nLicenseExists==0 ) {
				try {
					using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

						List<SqlParameter> parameterList = new List<SqlParameter>();
						// Parameter names must match the placeholders in the INSERT text below;
						// their order in this list does not matter because binding is by name.
						parameterList.Add( new SqlParameter( "@feature",      feature      ) );
						parameterList.Add( new SqlParameter( "@version",      version      ) );
						parameterList.Add( new SqlParameter( "@expiration",   expiration   ) );
						parameterList.Add( new SqlParameter( "@maintenance",  maintenance  ) );
						parameterList.Add( new SqlParameter( "@total",        total        ) );
						parameterList.Add( new SqlParameter( "@available",    available    ) );
						parameterList.Add( new SqlParameter( "@hidden",       hidden       ) );
						parameterList.Add( new SqlParameter( "@description",  description  ) );
						parameterList.Add( new SqlParameter( "@status",       status       ) );

						SqlParameter [] sqlParameters = parameterList.ToArray();

						string sSQLInsertLicense = "INSERT INTO Licenses "
							+ "(ProductName, Version, Expiration, TotalQuantity, AvailableQuantity, Maintenance, "
							+ "Hide, Description, Status) "
							+ "VALUES (@feature, @version, @expiration, @total, @available, @maintenance, "
							+ "@hidden, @description, @status)";

						SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQLInsertLicense, sqlParameters );
					}

					// Notify is used both through its static log writer and through an instance
					// that raises events; the instance is disposed after the events.
					using( Notify n = new Notify() ) {
						Notify.writeEntryToLog( "Notifying of license added: " + feature, System.Diagnostics.EventLogEntryType.Information );
						// Listeners get the available quantity, status and description of the new
						// license, not its version, expiration or total.
						n.OnLicenseAdded( feature, available, status, description );
						if( hidden ) {
							// A new hidden license raises a second event; a visible one raises
							// only the added event.
							n.OnLicenseHiddenChange( feature, hidden );
						}
					}
				}
				catch( Exception x ) {
					// Failures of the insert or of the notifications are logged as a warning and
					// not rethrown, so the caller returns normally either way.
					Notify.writeEntryToLog( "Error adding license icon: " + x, EventLogEntryType.Warning );
				}
			}
			else {
				// Each field is read back through its own getter, one query and connection per
				// field, and written only when it differs. Changes apply in this order:
				// expiration, maintenance, total, available, status, description, hidden; only the
				// available, status, description and hidden writers raise events, so listeners see
				// them in that order.
				string sExpirationString = GetExpirationForLicense( feature );
				// C# string != compares values, so identical text means no write, but a stored
				// null against an incoming empty string counts as a change.
				if( sExpirationString!= expiration ) {
					setExpirationForLicense( feature, expiration );
				}

				string sMaintenanceString = GetMaintenanceStringForLicense( feature );
				if( sMaintenanceString!=maintenance ) {
					setMaintenanceForLicense( feature, maintenance );
				}

				int nTotalCount = GetTotalCountForLicense( feature );
				if( nTotalCount != total ) {
					setTotalQuantityForLicense( feature, total );
				}

				int nAvailableCount = GetAvailableCountForLicense( feature );
				if( nAvailableCount != available ) {
					setAvailableQuantityForLicense( feature, available );
				}

				int nStateValue = GetStateValueForLicense( feature );
				if( nStateValue!=status ) {
					setStatusForLicense( feature, status );
				}

				string sDescription = GetDescriptionForLicense( feature );
				if( sDescription!=description ) {
					setDescriptionForLicense( feature, description );
				}

				// Unlike the other writers, SetLicenseHideValue is public and can also be called
				// directly.
				bool bIsHidden = IsLicenseHidden( feature );
				if( bIsHidden!=hidden ) {
					SetLicenseHideValue( feature, hidden );
				}
			}
		}
		//-----------------------------------------------------
		public bool IsLicenseDropAllowedOnComponent( string feature, string componentConcatenatedQueueName )
		{	// if license is managed, then allow a drop
			// Only feature names ending in ".d" or ".t" may be dropped on a component; any other
			// name is refused without contacting the device.
			if( feature.EndsWith(".d") || feature.EndsWith(".t") ) {
				using( NetworkDevice networkDevice = new NetworkDevice() ) {
					// The device type is lowercased, so "Software" and "SOFTWARE" are refused too;
					// any other type allows the drop.
					string typeString = networkDevice.GetUidTypeByQueueName( componentConcatenatedQueueName ).ToLower();
					if( typeString=="software" ) {	// generic software devices cannot receive a license drop
						return false;
					}
				}

				return true;
			}
			else {
				return false;
			}
		}
		//-----------------------------------------------------
		public string DropLicenseOnComponent( string feature, string componentConcatenatedQueueName )
		{
			// An empty string means the drop request was queued; every failure path returns text
			// starting with "Error:".
			string result = string.Empty;
			try {
				Notify.writeEntryToLog( feature + " was dropped on " + componentConcatenatedQueueName, System.Diagnostics.EventLogEntryType.Information );

				string componentUniqueId = null;
				int componentState = -1;
				using( NetworkDevice networkDevice = new NetworkDevice() ) {
					byte [] uniqueId = networkDevice.GetUniqueIdByQueueName( componentConcatenatedQueueName );
					// The unique ID arrives as bytes and is decoded as ASCII so it can be placed
					// in the XML text.
					componentUniqueId = Encoding.ASCII.GetString( uniqueId );
					componentState = networkDevice.GetStateByQueueName( componentConcatenatedQueueName );

					// State 5 is the value the error message reports as disconnected; returning
					// from inside the using block still disposes the NetworkDevice.
					if( componentState==5 ) {
						string error = "Error: The target device " + componentConcatenatedQueueName 
							+ " is currently disconnected and cannot receive " + feature;
						Notify.writeEntryToLog( error, System.Diagnostics.EventLogEntryType.Error );
						return error;
					}
				}

				// send xml to license manager
				XmlDocument licensingMessage = new XmlDocument();
				// Builds
				// <LicenseDropped><Feature>name</Feature><DeviceList><UniqueId>id</UniqueId></DeviceList></LicenseDropped>,
				// the same shape DropLicenseOnFolder sends, here with one UniqueId.
				XmlElement licenseDroppedElement = licensingMessage.CreateElement( "LicenseDropped" );
				licensingMessage.AppendChild( licenseDroppedElement );

				XmlElement featureElement = licensingMessage.CreateElement( "Feature" );
				featureElement.InnerText = feature;
				licenseDroppedElement.AppendChild( featureElement );

				XmlElement deviceListElement = licensingMessage.CreateElement( "DeviceList" );
				licenseDroppedElement.AppendChild( deviceListElement );

				XmlElement uniqueIdElement = licensingMessage.CreateElement( "UniqueId" );
				uniqueIdElement.InnerText = componentUniqueId;
				deviceListElement.AppendChild( uniqueIdElement );

				string outboundMessage = licensingMessage.OuterXml;

				using( Notify notify = new Notify() ) {
					// The message is written to the queue named SS_LIC_MNGRLOCALHOST; success here
					// only means it was queued, not that the license was applied.
					notify.OnRequestForIQueueWrite( outboundMessage, "SS_LIC_MNGRLOCALHOST", null );
				}
			}
			catch( Exception datax ) {
				// Any exception is turned into a returned message with its type and full text, so
				// callers must check the string rather than catch.
				string error = "Error: "
					+ datax.GetType().ToString() + " encountered after dropping a license on a component\r\n"
					+ datax;
				Notify.writeEntryToLog( error, EventLogEntryType.Error );
				return error;
			}

			return result;
		}
		//-----------------------------------------------------
		public bool IsLicenseDropAllowedOnFolder( string feature, int folderId )
		{	// if license is managed, then allow a drop
			// Same suffix rule as for components, but with no device type check.
			if( feature.EndsWith(".d") || feature.EndsWith(".t") ) {
				return true;
			}
			else {
				return false;
			}
		}
		//-----------------------------------------------------
		public string DropLicenseOnFolder( string feature, int folderId )
		{
			string result = string.Empty;

			// Logged before the try, so the drop is recorded even if everything after it fails.
			Notify.writeEntryToLog( feature + " was dropped on folder " + folderId, System.Diagnostics.EventLogEntryType.Information );

			try {
				int autoDeployCount = 0;
				// This inner try gives a failure to reach the license count its own message and
				// return, instead of the generic handler below.
				try {
					LMApi licenseManager = new LMApi();
					DateTime version = getDateBasedVersion();
					// The count is asked for the ss.autodeploy feature, with a version built from
					// the assembly's date as four-digit year, a dot, then two-digit month and day.
					autoDeployCount = licenseManager.GetLicenseCount( "ss.autodeploy", version.ToString( "yyyy.MMdd" ) );
				}
				catch( Exception x )
				{
					result = "Error: could not retrieve license count.\r\n" + x;
					Notify.writeEntryToLog( result, System.Diagnostics.EventLogEntryType.Error );
					return result;
				}

				// A count of zero or less blocks folder drops entirely, before the folder is read.
				if( autoDeployCount <= 0 ) {
					result = "Error: A license for ss.autodeploy is required to assign licenses to a folder.  Please load an ss.autodeploy activation certificate by right clicking on the License Manager component, selecting License Server Summary, and then choosing Load Activation Certificate from the File menu.";
					Notify.writeEntryToLog( result, System.Diagnostics.EventLogEntryType.Error );
					return result;
				}
				else {
					string [] deviceQueueNames = null;

					using( Lan lan = new Lan() ) {
						// Queue names of the devices in the folder; each one is checked separately
						// below.
						deviceQueueNames = lan.GetDeviceList( folderId );
					}

					List<string> onlineDeviceIdList = new List<string>();

					using( NetworkDevice networkDevice = new NetworkDevice() ) {
						foreach( string deviceQueueName in deviceQueueNames ) {
							int deviceState = networkDevice.GetStateByQueueName( deviceQueueName );
							// Disconnected devices (state 5) are skipped silently, so a partly
							// offline folder still succeeds, for the online devices only.
							if( deviceState!=5 ) {
								byte [] bDeviceId = networkDevice.GetUniqueIdByQueueName( deviceQueueName );
								string deviceId = Encoding.ASCII.GetString( bDeviceId );
								onlineDeviceIdList.Add( deviceId );
							}
						}
					}

					// One message covers all online devices: a folder of three devices with one
					// disconnected gives a DeviceList with two UniqueId elements.
					if( onlineDeviceIdList.Count > 0 )
					{
						// send xml to license manager
						XmlDocument licensingMessage = new XmlDocument();
						XmlElement licenseDroppedElement = licensingMessage.CreateElement( "LicenseDropped" );
						licensingMessage.AppendChild( licenseDroppedElement );

						XmlElement featureElement = licensingMessage.CreateElement( "Feature" );
						featureElement.InnerText = feature;
						licenseDroppedElement.AppendChild( featureElement );

						XmlElement deviceListElement = licensingMessage.CreateElement( "DeviceList" );
						licenseDroppedElement.AppendChild( deviceListElement );

						foreach( string deviceId in onlineDeviceIdList ) {
							XmlElement uniqueIdElement = licensingMessage.CreateElement( "UniqueId" );
							uniqueIdElement.InnerText = deviceId;
							deviceListElement.AppendChild( uniqueIdElement );
						}

						using( Notify notify = new Notify() ) {
							string outboundMessage = licensingMessage.OuterXml;

							notify.OnRequestForIQueueWrite( outboundMessage, "SS_LIC_MNGRLOCALHOST", null );
						}
					}
					else //these at least two legitimate reasons for getting here: 1.) zero devices in folder, 2.) all devices in folder are disconnected
					{
						// An empty folder and a fully disconnected one both leave the online list
						// empty, so the folder's own device count tells them apart.
						if( deviceQueueNames.Length == 0 ) {
							result = "Error: There are no devices in the target folder.";
							Notify.writeEntryToLog( result, System.Diagnostics.EventLogEntryType.Error );
							return result;
						}
						else {
							result = "Error: All devices in the folder are currently disconnected.";
							Notify.writeEntryToLog( result, System.Diagnostics.EventLogEntryType.Error );
							return result;
						}
					}
				}
			}
			catch( Exception datax ) {
				// Catches failures of the folder or device lookups and of the queue write,
				// returned as text like the component drop.
				string error = "Error: " 
					+ datax.GetType().ToString() + " encountered when dropping a license on a folder.\r\n" 
					+ datax;
				Notify.writeEntryToLog( error, EventLogEntryType.Error );
				return error;
			}

			return result;
		}
		//-----------------------------------------------------
		public void RemoveLicensesNotInCurrentList( string [] currentFeatures )
		{
			// GetLicenses returns an empty array on a database error, in which case nothing is
			// removed.
			string [] databaseFeatures = GetLicenses();

			// List<string>.Contains uses case-sensitive ordinal equality, so a name differing only
			// in case counts as absent and its row is removed.
			List<string> currentFeaturesList = new List<string>( currentFeatures );

			foreach( string feature in databaseFeatures )
			{
				//check if feature eist
				if( currentFeaturesList.Contains( feature ) == false )
				{	//didn't find it, so remove it
					Notify.writeEntryToLog( "Preparing to remove license " + feature, System.Diagnostics.EventLogEntryType.Information );
					// The row is deleted first and the removed event follows, one event per
					// deleted feature.
					removeLicense( feature );

					using( Notify notify = new Notify() ) {
						notify.OnLicenseRemoved( feature );
					}
				}
			}
		}
		//-----------------------------------------------------
		public bool IsLicenseHidden( string feature )
		{
			bool isHidden = false;
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature", feature )
				};
				string sSQL = "SELECT Hide FROM Licenses WHERE ProductName = @feature";
				// The Hide column is unboxed to bool; a missing row or a DBNull value makes the
				// cast throw.
				isHidden = (bool)SqlHelper.ExecuteScalar( cnn, CommandType.Text, sSQL, sqlParameters );
			}
			return isHidden;
		}
		//-----------------------------------------------------
		public void SetLicenseHideValue( string feature, bool isHidden)
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature", feature ),
					new SqlParameter( "@hide", isHidden )
				};
				// Updates every row with that product name.
				string sSQL = "UPDATE Licenses SET Hide = @hide WHERE ProductName = @feature";
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			// The hidden-change event fires on every call, even when the stored value did not
			// change; UpdateLicense only calls this when it differs.
			using( Notify notify = new Notify() ) {
				Notify.writeEntryToLog("Notifying that " + feature + " hide value changed to " + isHidden, System.Diagnostics.EventLogEntryType.Information);
				notify.OnLicenseHiddenChange( feature, isHidden );
			}
		}
		//-----------------------------------------------------
		private void removeLicense( string feature )
		{
			// Used only by RemoveLicensesNotInCurrentList, which raises the removed event itself.
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not constructed");
			}

			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {
				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature", feature )
				};

				// Deletes all rows carrying that product name, not just one.
				string sSQLRemoveLicense = "DELETE FROM Licenses WHERE ProductName = @feature";
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQLRemoveLicense, sqlParameters );
			}
		}
		//-----------------------------------------------------
		private void setMaintenanceForLicense( string feature, string maintenance )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@maintenance",   maintenance )
				};
				string sSQL = "UPDATE Licenses SET Maintenance = @maintenance WHERE ProductName = @feature";
				// No event follows a maintenance change, unlike description, available quantity,
				// status and hidden.
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}
		}
		//-----------------------------------------------------
		private void setDescriptionForLicense( string feature, string description )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@description",   description )
				};
				string sSQL = "UPDATE Licenses SET Description = @description WHERE ProductName = @feature";
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			// Description changes are announced to listeners after the row is updated.
			using( Notify notify = new Notify() ) {
				notify.OnLicenseDescriptionChange( feature, description );
			}
		}
		//-----------------------------------------------------
		private void setExpirationForLicense( string feature, string expiration )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@expiration",   expiration )
				};
				string sSQL = "UPDATE Licenses SET Expiration = @expiration WHERE ProductName = @feature";
				// No event follows an expiration change.
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}
		}
		//-----------------------------------------------------
		private void setTotalQuantityForLicense( string feature, int totalQuantity )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@total",   totalQuantity )
				};
				string sSQL = "UPDATE Licenses SET TotalQuantity = @total WHERE ProductName = @feature";
				// No event follows a total quantity change.
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}
		}
		//-----------------------------------------------------
		private void setAvailableQuantityForLicense( string feature, int availableQuantity )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@available",   availableQuantity )
				};
			string sSQL = "UPDATE Licenses SET AvailableQuantity = @available WHERE ProductName = @feature";
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			// Logged and announced after the update, with the new quantity.
			using( Notify notify = new Notify() ) {
				Notify.writeEntryToLog( "Notifying that the available quantity of " + feature + " has changed to " + availableQuantity, System.Diagnostics.EventLogEntryType.Information );
				notify.OnLicenseAvailableQuantityChange( feature, availableQuantity );
			}
		}
		//-----------------------------------------------------
		private void setStatusForLicense( string feature, int status )
		{
			if( !m_bConstructed ) {
				throw new InvalidOperationException("Object not yet constructed");
			}
			using( SqlConnection cnn = new SqlConnection( m_sConnectString ) ) {

				SqlParameter [] sqlParameters = new SqlParameter[] {
					new SqlParameter( "@feature",   feature ),
					new SqlParameter( "@status",   status )
				};
				string sSQL = "UPDATE Licenses SET Status = @status WHERE ProductName = @feature";
				SqlHelper.ExecuteNonQuery( cnn, CommandType.Text, sSQL, sqlParameters );
			}

			// Status changes are announced without a log entry.
			using( Notify notify = new Notify() ) {
				notify.OnLicenseStatusChange( feature, status );
			}
		}
		//-----------------------------------------------------
		internal static DateTime getDateBasedVersion()
		{
			// Derives a date from the executing assembly's informational version, whose third
			// dot-separated part must start with six digits read as two-digit year (added to
			// 2000), month and day. Without that attribute the fixed year, month and day below are
			// used.
			Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			object [] objArray = assembly.GetCustomAttributes(true);
			int year = 2006;
			int month = 11;
			int day = 17;
			foreach(object obj in objArray)
			{
				if( obj is AssemblyInformationalVersionAttribute )
				{
					AssemblyInformationalVersionAttribute asiva = obj as AssemblyInformationalVersionAttribute;
					// Fewer than three parts, a third part shorter than six characters, non-digits
					// or an impossible month or day make this method throw.
					string [] saVersions = asiva.InformationalVersion.Split(".".ToCharArray());
					string ver = saVersions[2];
					year = Convert.ToInt32(ver.Substring(0,2)) + 2000;
					month= Convert.ToInt32(ver.Substring(2,2));
					day  = Convert.ToInt32(ver.Substring(4,2));
					// Only the first informational version attribute found is used.
					break; 
				}
			}
			return new DateTime( year, month, day );
		}
	}
}
