/*
 * Stores e-mail addresses, each with an enabled flag, in the EmailNotifications table, as a pooled
 * COM+ component. COM+ hands the connection string to Construct, and every public member throws
 * InvalidOperationException until that has happened. Reads return either one address's flag or the
 * whole table as XML with an inline schema. Writes insert, delete or update rows by address, and
 * deletes and updates throw when no row matched. NotificationDataUpdated pushes the current table
 * XML to a Notify object; the write methods never call it themselves.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Data;
using System.Xml.XPath;

namespace WelmeRen
{
	/// <summary>
	/// Instances are pooled between five and ten, with just-in-time activation. The
	/// ConstructionEnabled default is the construction string COM+ passes to Construct when none is
	/// configured. Access is limited to the three listed roles.
	/// </summary>
	[
	ClassInterface(ClassInterfaceType.None), 
	ObjectPooling(MinPoolSize=5, MaxPoolSize=10),
	EventTrackingEnabled(true),
	Guid("D10154C5-FFC2-3C95-AAB0-54EB90D05131"),
	JustInTimeActivation(true),
	ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60"), 
	SecurityRole( "Administrator"), SecurityRole( "Manager"), SecurityRole( "User" )
	]
	public class EmailNotificationData : ServicedComponent, IEmailNotificationData, IEmailNotificationData2
	{
		/// <summary>
		/// Integer codes written to and compared with the NotificationEnabled column.
		/// </summary>
		private enum NotificationStatus
		{
			Disabled = 0,
			Enabled = 1
		}

		public EmailNotificationData()
		{
		}

		private string m_sConnectString;
		private bool m_bConstructed;

		/// <summary>
		/// COM+ calls this with the construction string after creating the instance; until then
		/// m_bConstructed stays false and each member throws.
		/// </summary>
		protected override void Construct(string s)
		{
			m_sConnectString = s;
			m_bConstructed  = true;
		}
		public string NotificationData		
		{
			[AutoComplete]
			get
			{
				StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
				if(!m_bConstructed)
					throw new InvalidOperationException("Class not constructed");
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					// Renaming the table and data set sets the XML element names; WriteSchema
					// embeds the XSD so a reader can rebuild the columns and their types.
					DataSet ds = SqlHelper.ExecuteDataset(conn, CommandType.Text,"SELECT * FROM EmailNotifications");
					ds.Tables[0].TableName = "TableEmailAddr";
					ds.DataSetName = "DataSetEmailAddr";
					ds.WriteXml(sw, XmlWriteMode.WriteSchema);
					ds.Dispose();
					ds = null;
					string sRet = sw.GetStringBuilder().ToString();
					sw.Close();
					return sRet;
				}
			}
		}

		[AutoComplete]
		public void AddNotification(string email)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");
			using(SqlConnection conn = new SqlConnection( m_sConnectString ))
			{
				SqlParameter[] parms = new SqlParameter[2];
				parms[0] = new SqlParameter("@email", email);
				// New addresses always start enabled.
				parms[1] = new SqlParameter("@status", (int)NotificationStatus.Enabled);
                string sql = "INSERT INTO EmailNotifications (EmailAddress, NotificationEnabled) VALUES (@email, @status)";
				SqlHelper.ExecuteNonQuery(conn, CommandType.Text, sql, parms);
			}
		}
		
		[AutoComplete]
		public void RemoveNotification(string email)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");
			using( SqlConnection conn = new SqlConnection( m_sConnectString ) )
			{
				SqlParameter[] parms = new SqlParameter[1];
				parms[0] = new SqlParameter("@email", email);
				string sql = "DELETE FROM EmailNotifications WHERE EmailAddress = @email";
				// Every row with this address is deleted; zero rows means the address was absent,
				// and that is reported as an exception.
				int nAffectedRecords = SqlHelper.ExecuteNonQuery(conn, CommandType.Text, sql, parms);
				if(nAffectedRecords == 0)
					throw new InvalidOperationException("Email address not found.");
			}
		}
	
		[AutoComplete]
		public bool GetNotificationState(string email)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");
			int nState;
			using( SqlConnection conn = new SqlConnection( m_sConnectString ) )
			{
				SqlParameter[] parms = new SqlParameter[1];
				parms[0] = new SqlParameter("@email", email);
				// ExecuteScalar returns null for an unknown address, which reads as disabled.
				nState = Convert.ToInt32((bool)(SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT NotificationEnabled FROM EmailNotifications WHERE EmailAddress = @email" , parms) ?? false));
			}
			// Convert.ToInt32 turned the flag into 1 or 0, so only 0 maps to false.
			return nState == (int)NotificationStatus.Disabled ? false : true;
		}

		[AutoComplete]
		public void ChangeNotificationState(string email, bool newState)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");
			int nState;
			if (newState == true)
				nState = (int)NotificationStatus.Enabled;
			else
				nState = (int)NotificationStatus.Disabled;
			using(SqlConnection conn = new SqlConnection( m_sConnectString ))
			{
				SqlParameter[] parms = new SqlParameter[2];

				parms[0] = new SqlParameter("@state", nState);
				parms[1] = new SqlParameter("@email", email);
				string sql = "UPDATE EmailNotifications SET NotificationEnabled = @state WHERE EmailAddress = @email";
				// Zero matched rows means the address is unknown, and the call fails instead of
				// silently doing nothing.
				int nAffectedRecords = SqlHelper.ExecuteNonQuery(conn, CommandType.Text, sql, parms);
				if(nAffectedRecords == 0)
					throw new InvalidOperationException("Email address not found.");
			}
		}

		[AutoComplete]
		public void NotificationDataUpdated()
		{
			// NotificationData reads the whole table and also enforces the construction check; the
			// Notify object is disposed once the call returns.
			using (Notify notify = new Notify())
			{
				notify.OnEmailDataChange(NotificationData);
			}
		}
	}
}
