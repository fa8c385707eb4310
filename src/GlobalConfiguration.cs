/*
 * Exposes system-wide settings as a pooled COM+ component. Each property reads or writes one
 * column of the GlobalSettings table, except IPRanges, which reads and writes the whole
 * DiscoveryRanges table. COM+ passes the construction string to Construct, which must run before
 * any accessor, because every getter and setter throws InvalidOperationException until the
 * connection string is stored. Each accessor opens its own short-lived connection through
 * SqlHelper, so instances keep no setting values in memory between calls. Several setters, once
 * the database write returns, hand the new value to a Notify instance.
 */
using System;
using System.EnterpriseServices;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.ApplicationBlocks.Data;
using WelmeRen;

namespace WelmeRen
{
	/// <summary>
	/// Global configuration settings stored in the GlobalSettings table.
	/// </summary>
	[JustInTimeActivation( true ),
	 EventTrackingEnabled( true ),
	 SecurityRole( "Administrator" ),
	 SecurityRole( "Manager" ),
	 SecurityRole( "User" ),
	 //
	 // Note: GUIDs must be passed to the COM runtime via System.Runtime.InteropServices attributes,
	 // or defined in a .idl file!
	 //
	 ClassInterface( System.Runtime.InteropServices.ClassInterfaceType.None ),
	 Guid( "3F99B713-ABB9-3175-A218-2C2F0F5BFC0E" ),
	 ObjectPooling( 10, 20 ),
	 ConstructionEnabled( Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60" )
	]
	public class GlobalConfiguration : ServicedComponent, IGlobalConfiguration, IGlobalConfiguration2, IGlobalConfiguration3
	{
		/// <summary>
		/// Connection string taken from the COM+ construction string; the ConstructionEnabled
		/// default applies unless an administrator configures another.
		/// </summary>
		private String m_sConnectString;
		/// <summary>
		/// Set only by Construct and tested by every accessor before it queries, so an object that
		/// was never constructed refuses all reads and writes.
		/// </summary>
		private bool m_bConstructed;

		#region Method Implementations of IGlobalConfiguration, IGlobalConfiguration2, IGlobalConfiguration3
		//
		// Microsoft interop characterisitc.
		// Comsvcs.dll searches the Registry for a Class ID under
		// \\HKEY_LOCAL_MACHINE\Software\Classes\<MyAssembly.MyNamespace.MyClass
		// and subsequently looks in the value of the subkey "ProgID"
		// so the ProgID in the Key MUST be a natural language form of the namespace
		// AND class asking for activation.
		//
		public GlobalConfiguration() {}

		//Called by JIT interception
		protected override void Construct( String s)
		{
			// COM+ calls this once when it creates the object, before any client call reaches it,
			// so later pooled reuse keeps the same connection string.
			m_sConnectString = s;
			m_bConstructed = true;
		}

		/// <summary>
		/// Stored in the RefreshInterval column. GlobalSettings is treated as a single row:
		/// ExecuteScalar returns the first row's first column, and each UPDATE in this class has no
		/// WHERE clause, so it writes every row.
		/// </summary>
		public int PollingFrequency
		{
			[AutoComplete(true)]
			get{
				int iResult;
				using (SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
					String sSql = "SELECT RefreshInterval FROM GlobalSettings";
					// The unboxing cast needs a non-null integer: a NULL column returns DBNull and
					// throws InvalidCastException, and an empty table returns null and throws
					// NullReferenceException.
					iResult = (int )SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
					// SetComplete marks the work done, so JIT activation can deactivate the object
					// and return it to the pool when the call ends.
					ContextUtil.SetComplete();
				}
				return iResult;
			}
			set {
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using (SqlConnection cnn = new SqlConnection(m_sConnectString) )
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@pollint", value);
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, "UPDATE GlobalSettings " +
																				"SET RefreshInterval = @pollint", sqlParams);
					ContextUtil.SetComplete();
				}
				// Here and in the other notifying setters, notification comes after the UPDATE, so
				// listeners only hear of a value already written; if the UPDATE throws, no
				// notification is sent.
				using( Notify nManager = new Notify() )
				{
					nManager.OnPollingFrequencyChange(value);
				}
			}
		}

		public String DefaultGETCommunityString
		{
			[AutoComplete(true)]
			get{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				String sValue;
				using (SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT DefaultReadCommunity FROM GlobalSettings";
					// A NULL column yields DBNull, which this reference cast rejects with
					// InvalidCastException; only an empty table yields null here.
					sValue = (String )SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
				}
				return sValue;
			}
			[AutoComplete(true)]
			set {
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using (SqlConnection cnn = new SqlConnection(m_sConnectString) )
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@community", value);
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, "UPDATE GlobalSettings " +
																			"SET DefaultReadCommunity = @community", sqlParams);
				}
			}
		}
		public String DefaultSETCommunityString
		{
			[AutoComplete(true)]
			get
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				String sValue;
				using (SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT DefaultWriteCommunity FROM GlobalSettings";
					sValue = (String )SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
				}
				return sValue;
			}
			[AutoComplete(true)]
			set {
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using (SqlConnection cnn = new SqlConnection(m_sConnectString) )
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@community", value);
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, "UPDATE GlobalSettings " +
																			"SET DefaultWriteCommunity = @community", sqlParams);
				}
			}
		}

		
		public String IPRanges
		{
			[AutoComplete(true) ]
			get 
			{
				// Returns the DiscoveryRanges rows as XML with an inline schema, so feeding the
				// same string back to the setter keeps the column names and types.
				StringWriter sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT * FROM DiscoveryRanges";
					DataSet ds = SqlHelper.ExecuteDataset(cnn, CommandType.Text, sSql);
					// These fixed names make the root element DataSetIpRanges and each row element
					// TableIpRanges, whatever the query returns.
					ds.DataSetName = "DataSetIpRanges";
					ds.Tables[0].TableName = "TableIpRanges";
					ds.WriteXml( sw, XmlWriteMode.WriteSchema);
					ds.Dispose();
					String sResult = sw.GetStringBuilder().ToString();
					sw.Close();

					return sResult;
				}
			}
			// The setter takes the same form and replaces the ranges held before with those given.
			[AutoComplete(true)]
			set
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				DataSet ds = new DataSet();
				// The XML must give StartAddress and EndAddress columns for each row; a table
				// missing either makes the row lookup below throw ArgumentException.
				ds.ReadXml(new StringReader(value));
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					// Existing ranges are cleared first, then every row of every table in the
					// parsed DataSet is inserted. XML with no rows therefore leaves
					// DiscoveryRanges empty, and duplicate ranges are inserted as given.
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, "DELETE FROM DiscoveryRanges");
					foreach (DataTable table in ds.Tables)
					{
						foreach (DataRow row in table.Rows)
						{
							// Values go in as parameters exactly as parsed: with a schema they
							// keep its column types, and without one ReadXml infers string
							// columns.
							SqlParameter[] sqlParams = { new SqlParameter("@start", row["StartAddress"]), new SqlParameter("@end", row["EndAddress"]) };
							SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, "INSERT INTO DiscoveryRanges (StartAddress, EndAddress) VALUES (@start, @end)", sqlParams);
						}
					}
				}
				ds.Dispose();
				ContextUtil.SetComplete();
			}
		}
		
		public bool EmailNotificationEnabled
		{
			[AutoComplete(true)]
			get 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				int iVal;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT EmailNotificationEnabled FROM GlobalSettings";
					// The same non-null integer rule as PollingFrequency applies to this cast.
					iVal = (int)SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
				}
				// The column holds an integer, and any nonzero value counts as enabled: 2 returns
				// true, 0 returns false.
				return iVal != 0;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				int iVal;
				// The setter writes only 1 or 0, so values other than these can only come from
				// outside this class.
				if(value) iVal = 1;
				else iVal = 0;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@state", iVal);
					String sSql = "UPDATE GlobalSettings SET EmailNotificationEnabled = @state";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
				using( Notify nManager = new Notify() )
				{
					nManager.OnEmailNotificationChange(value);
				}
			}
		}

		public String SMTPReturnAddress
		{
			[AutoComplete(true)]
			get
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				String sVal;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT SMTPReturnAddress FROM GlobalSettings";
					sVal = (String)SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
				}
				return sVal;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@returnaddr", value);
					String sSql = "UPDATE GlobalSettings SET SMTPReturnAddress = @returnaddr";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
				using( Notify nManager = new Notify() )
				{
					nManager.OnEmailReturnAddressChange(value);
				}
			}
		}

		public String SMTPServer
		{
			[AutoComplete(true)]
			get
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				String sVal;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT SMTPServer FROM GlobalSettings";
					sVal = (String)SqlHelper.ExecuteScalar(m_sConnectString, CommandType.Text, sSql);
				}
				return sVal;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@server", value);
					String sSql = "UPDATE GlobalSettings SET SMTPServer = @server";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
				using( Notify nManager = new Notify() )
				{
					nManager.OnEmailServerChange(value);
				}
			}
		}


		public bool Discover
		{
			[AutoComplete(true)]
			get 
			{
				bool bRes;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
					String sSql = "SELECT Discover FROM GlobalSettings";
					// The bool cast requires the column to come back as a SQL bit value; an
					// integer column or a NULL makes the cast throw.
					bRes = (bool)SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
				}
				return bRes;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@bDiscover", value);
					String sSql = "UPDATE GlobalSettings SET Discover = @bDiscover";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
				using( Notify nManager = new Notify() )
				{
					nManager.OnDiscoverChange(value);
				}
			}
		}
		public bool DeleteAllReplies
		{
			[AutoComplete(true)]
			get 
			{
				bool blnRes;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
					String sSql = "SELECT DeleteAllReplies FROM GlobalSettings";
					object o = SqlHelper.ExecuteScalar(cnn, CommandType.Text, sSql);
					// A missing row (null) or a NULL column (DBNull) reads as false here instead
					// of throwing.
					if(o == DBNull.Value || o == null)
						blnRes =  false;
					else
						blnRes =  (bool)o;
				}
				return blnRes;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@bDelete", value);
					String sSql = "UPDATE GlobalSettings SET DeleteAllReplies = @bDelete";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
				using( Notify nManager = new Notify() )
				{
					nManager.OnDeleteAllReplies(value);
				}
			}
		}

		/// <summary>
		/// Like the community strings and IPRanges, this setter writes the value without any Notify
		/// call.
		/// </summary>
		public String PostDiscoverProgram
		{
			[AutoComplete(true)]
			get
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				String sVal;
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					String sSql = "SELECT PostDiscoverProgram FROM GlobalSettings";
					sVal = (String)SqlHelper.ExecuteScalar(m_sConnectString, CommandType.Text, sSql);
				}
				return sVal;
			}
			[AutoComplete(true)]
			set 
			{
				if (!m_bConstructed) throw new InvalidOperationException("Object not constructed");
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] sqlParams = new SqlParameter[1];
					sqlParams[0] = new SqlParameter("@program", value);
					String sSql = "UPDATE GlobalSettings SET PostDiscoverProgram = @program";
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text, sSql, sqlParams);
				}
			}
		}
#endregion

	}
}
