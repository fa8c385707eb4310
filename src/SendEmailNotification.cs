/*
 * Emails device-state notifications and free-form messages through a COM+ pooled component. COM+
 * must call Construct before any public method, because Construct stores the connection string
 * used to log each send. Both public methods first read GlobalConfiguration and stop unless email
 * is enabled and an SMTP profile is set. They then collect recipients from the notification XML,
 * send through SendEmail, and call AddLog. AddLog writes a row to EmailNotificationLog, archives
 * the notification log when it is full, and raises a change event. Failures during sending are
 * written to the event log and are not thrown to the caller.
 */
using System;
using System.EnterpriseServices;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Collections;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;

namespace WelmeRen
{
	/// <summary>
	/// Carries the values that SendNotification puts into the subject and body; State and LastState
	/// are turned into text by Notify.GetStateString.
	/// </summary>
	public struct EmailData 
	{
		int state;
		int lastState;
		string reason;
		string ipAddress;
		DateTime timeUpdated;
		int lanID;
		string name;
		string deviceType;

		public int State 
		{
			get {return state;}
			set {state = value;}
		}

		public int LastState 
		{
			get {return lastState;}
			set {lastState = value;}
		}

		public string Reason 
		{
			get {return reason;}
			set {reason = value;}
		}

		public string IPAddress
		{
			get {return ipAddress;}
			set {ipAddress = value;}
		}

		public DateTime TimeUpdated 
		{
			get {return timeUpdated;}
			set {timeUpdated = value;}
		}

		public int LanID 
		{
			get {return lanID;}
			set {lanID = value;}
		}

		public string Name 
		{
			get {return name;}
			set {name = value;}
		}

		public string DeviceType 
		{
			get {return deviceType;}
			set {deviceType= value;}
		}
	}

	[SecurityRole("Administrator")]
	[Guid("D6613A8F-197C-368F-9A6B-32D05E1AEB56")]
	[ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI")]
	[JustInTimeActivation(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ObjectPooling(Enabled=true, MinPoolSize=5, MaxPoolSize=10)]
	[EventTrackingEnabled(true)]

	[SecurityRole("User")]
	[SecurityRole("Manager")]
	public class SendEmailNotification : ServicedComponent, ISendEmailMessage
	{
		private string m_sConnectString;
		/// <summary>
		/// Set only by Construct; both public methods throw InvalidOperationException while it is
		/// false.
		/// </summary>
		private bool m_bConstructed = false;

		public SendEmailNotification()
		{
		}

		/// <summary>
		/// Receives the COM+ construction string, which is the ConstructionEnabled default unless
		/// it is changed in the catalog, and marks the object usable.
		/// </summary>
		protected override void Construct(string s)
		{
			m_sConnectString = s;
			m_bConstructed = true;
		}

		[AutoComplete]
		public void SendNotification(EmailData data)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");

			GlobalConfiguration gc = new GlobalConfiguration();
			SendEmail email = new SendEmail();
			string strEvent="";

			// These returns come before the try block, so gc and email are disposed here, as the
			// finally does on the other paths.
			if(!gc.EmailNotificationEnabled)
			{
				email.Dispose();
				gc.Dispose();
				return;
			}

			if(gc.SMTPServer.Length == 0)
			{
				Notify.writeEntryToLog("In SendNotification: The Profile name is empty.", EventLogEntryType.Error);
				email.Dispose();
				gc.Dispose();
				return;
			}

			try
			{
				// Returning inside the try still runs the finally, so email and gc are disposed on
				// this path as well.
				string[] Recipients = GetEmailAddresses();

				if(Recipients == null || Recipients.GetLength(0) == 0)
				{
					Notify.writeEntryToLog("In SendNotification: There are no email addresses.", EventLogEntryType.Error);
					return;
				}

				email.To = Recipients;
				email.Profile = gc.SMTPServer;
				email.ReturnAddress = gc.SMTPReturnAddress;

				// With event text E, type T, address A and reason R, the subject becomes:
				// SmartSystem Component: E, "T", A, "R".
				string sSubject = "SmartSystem Component: ";
				strEvent = Notify.GetStateString(data.State);
				sSubject = sSubject + strEvent + ", ";
				sSubject = sSubject + "\"" + data.DeviceType + "\"";
				sSubject = sSubject + ", " + data.IPAddress;
				sSubject = sSubject + ", \"" + data.Reason + "\"";
			
				string sBody = "";
				sBody = "Name: " + data.Name + "\n";
				sBody = sBody + "Type: " + data.DeviceType + "\n";
				sBody = sBody + "State: " + strEvent + "\n";
				sBody = sBody + "Last State: " + Notify.GetStateString(data.LastState) + "\n";
				sBody = sBody + "Last Update Time: " + data.TimeUpdated.ToString(System.Globalization.CultureInfo.CurrentCulture) + "\n";
				// GetFolderHierarchy returns null when nothing is found, and the concatenation
				// then renders it as an empty location.
				sBody = sBody + "Location: " + GetFolderHierarchy(data.LanID) + "\n";
				sBody = sBody + "Reason: " + data.Reason + "\n";				

				email.Subject = sSubject;
				email.Body = sBody;
				email.Send(false);
				// Runs only after Send returns; if logging throws, the mail has already gone and
				// the error is only written to the event log.
				AddLog(sSubject, String.Join(", ", Recipients));
			}
			catch(Exception x)
			{
				Notify.writeEntryToLog("Exception in SendNotification: " + x.GetType() + x.Message + x.StackTrace, EventLogEntryType.Error); 
			}
			finally
			{
				email.Dispose();
				email = null;

				gc.Dispose();
				gc = null;
			}
		}

		/// <summary>
		/// Prepends each row's first column, joining with a backslash, so rows "Sub" then "Root"
		/// give "Root\Sub". It returns null for no rows or a SqlException; other exceptions reach
		/// the caller's catch.
		/// </summary>
		private string GetFolderHierarchy(int iLanID)
		{
			string strFolderHierarchy = null;
			try
			{
				using(SqlConnection myConnection = new SqlConnection(m_sConnectString))
				{

				SqlParameter[]	parms		= new SqlParameter[1];
				parms[0] = new SqlParameter("@iLanID", iLanID);
				
				DataSet dataSet = Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(myConnection, CommandType.StoredProcedure,"GetParentFolders", parms);

				foreach(DataTable thisTable in dataSet.Tables)
				{
					foreach(DataRow thisRow in thisTable.Rows)
					{
						if(strFolderHierarchy != null)
						{
							strFolderHierarchy = @"\" + strFolderHierarchy;
						}
						strFolderHierarchy = thisRow[0] + strFolderHierarchy;
					}
				}
				}
			}	
			catch(SqlException)
			{}
			return strFolderHierarchy;
		}

		private void AddLog(string sSubject, string sRecipients)
		{
			using(SqlConnection myConnection = new SqlConnection(m_sConnectString))
			{			
				SqlParameter[] parms = new SqlParameter[3]; 

				parms[0] = new SqlParameter("@subject", sSubject);			
				// The time is stored as a string formatted in the server's current culture, not as
				// a typed date.
				parms[1] = new SqlParameter("@DateTime", DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture));
				parms[2] = new SqlParameter("@Recipients", sRecipients);

				// insert record into log
				string strCmd = "INSERT INTO EmailNotificationLog (Subject, DateTime, Recipients) VALUES (@subject, @DateTime, @Recipients)";

				Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(myConnection, CommandType.Text, strCmd, parms );
			}
			using(WelmeRen.Notify notify = 
					  new WelmeRen.Notify())
			{
				string strNotificationLogEntries;

				using(NotificationLog myLog = new NotificationLog())
				{
					strNotificationLogEntries = myLog.NotificationEntries;
					// The entries are read before archiving, so the change event carries the
					// pre-archive contents. Archiving happens only in by-size mode once Count
					// reaches ArchiveSize.
					if(myLog.ArchiveMode == NotificationArchiveMode.BySize && myLog.Count >= myLog.ArchiveSize)
					{
						myLog.Archive();
					}
				}
				notify.OnNotificationLogEntriesChange(strNotificationLogEntries);
			}
		}

		/// <summary>
		/// Collects addresses whose NotificationEnabled text is exactly "true", which is
		/// case-sensitive. Any failure, such as malformed XML or a row missing either child node,
		/// is swallowed and returns null. Callers treat null the same as an empty list.
		/// </summary>
		private string[] GetEmailAddresses()
		{
			string[] strArrayEmailAddresses = null;
			ArrayList arrEmailAddress = new ArrayList();
			EmailNotificationData emailData = new EmailNotificationData();
			XmlDocument xDoc = new XmlDocument();

			try
			{
				xDoc.LoadXml(emailData.NotificationData);
				XmlNodeList EmailNodeList = xDoc.SelectNodes("//DataSetEmailAddr/TableEmailAddr");
				foreach (XmlNode n in EmailNodeList)
				{
					if( n.SelectSingleNode("NotificationEnabled").InnerText == "true")
					{
						arrEmailAddress.Add(n.SelectSingleNode("EmailAddress").InnerText);
					}
				}
				// Only reached when parsing succeeded, so a successful call with no enabled rows
				// returns an empty array rather than null.
				strArrayEmailAddresses = new string[arrEmailAddress.Count];
				arrEmailAddress.CopyTo(strArrayEmailAddresses);
				arrEmailAddress.Clear();
			}
			catch{}
			finally
			{
				arrEmailAddress = null;
				xDoc = null;
				emailData.Dispose();
			}

			return strArrayEmailAddresses;
		}

		[AutoComplete]
		public void SendEmailMessage(string subject, string message, int priority, string clientName, string coreName)
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Class not constructed");

			GlobalConfiguration gc = new GlobalConfiguration();
			SendEmail email = new SendEmail();

			if(!gc.EmailNotificationEnabled)
			{
				email.Dispose();
				gc.Dispose();
				return;
			}

			if(gc.SMTPServer.Length == 0)
			{
				// Unlike SendNotification, a missing profile or missing recipients is logged here
				// as a warning.
				Notify.writeEntryToLog("In SendEmailMessage: The Profile name is empty.", EventLogEntryType.Warning);
				email.Dispose();
				gc.Dispose();
				return;
			}

			try
			{
				string[] Recipients = GetEmailAddresses();

				if(Recipients == null || Recipients.GetLength(0) == 0)
				{
					Notify.writeEntryToLog("In SendEmailMessage: There are no email addresses.", EventLogEntryType.Warning);
					return;
				}
				email.To = Recipients;

				string SmtpServer = gc.SMTPServer;
				if(gc.EmailNotificationEnabled == true && SmtpServer != null && SmtpServer != string.Empty)
				{
					email.Profile = SmtpServer;
					email.ReturnAddress = gc.SMTPReturnAddress;
					email.Subject = subject;
					email.Body = message;
					email.Send(false);
					AddLog(subject, String.Join(", ", Recipients));
				}
			}
			catch(Exception x)
			{
				Notify.writeEntryToLog("Exception in SendEmailMessage: " + x.GetType() + x.Message + x.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				email.Dispose();
				email = null;

				gc.Dispose();
				gc = null;
			}
		}

	}
}
