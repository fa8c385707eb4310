//** Imports *************************************************

using System;
using System.EnterpriseServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Globalization;
using Microsoft.Win32;

namespace WelmeRen
{
	/// <summary>
	/// Reads and archives the EmailNotificationLog table and keeps the archive settings in
	/// GlobalSettings, with the same pooling, activation and role settings as the other component.
	/// None of the GlobalSettings queries has a WHERE clause, so settings are read from the first
	/// row returned and written to every row.
	/// </summary>
	[
	ClassInterface(ClassInterfaceType.None), 
	ObjectPooling(MinPoolSize=5, MaxPoolSize=10),
	EventTrackingEnabled(true),
	Guid("BE47E448-7A06-3CAC-AC5C-7FE5F0B8C50D"),
	JustInTimeActivation(true),
	ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60"), 
	SecurityRole( "Administrator"), SecurityRole( "Manager"), SecurityRole( "User" )
	]
	public class NotificationLog : ServicedComponent, INotificationLog, INotificationLog2
	{
		/// <summary>
		/// Registry key under HKEY_LOCAL_MACHINE whose RootPath value is the folder that holds the
		/// logs subfolder for archive files.
		/// </summary>
		private const string m_sRegistryKey = @"Software\Intermec\SmartSystem\Server";
		private const string m_sRegistryValue = "RootPath";

		public NotificationLog()
		{	}

		private string m_sConnectString;
		private bool m_bConstructed;

		/// <summary>
		/// Stores the COM+ construction string; each public property and Archive() throw
		/// InvalidOperationException until this has run.
		/// </summary>
		protected override void Construct(string s)
		{
			m_sConnectString = s;
			m_bConstructed  = true;
		}

		public int Count
		{
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Class not constructed");
				int nCount;
				using( SqlConnection conn = new SqlConnection( m_sConnectString ) )
				{
					string query = "SELECT Count(*) FROM EmailNotificationLog " ;
					// COUNT(*) always yields exactly one row, so the unboxing cast never sees
					// null.
					nCount = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, query);
				}
				return nCount;
			}

		}
		public string NotificationEntries
		{
			[AutoComplete]
			get
			{
				StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
				if(!m_bConstructed)
					throw new InvalidOperationException("Class not constructed");
				// Returns the newest entries first; the string overload leaves opening and closing
				// the connection to SqlHelper.
				DataSet ds = SqlHelper.ExecuteDataset(m_sConnectString, CommandType.Text,"SELECT * FROM EmailNotificationLog  ORDER BY DateTime DESC ");
				ds.DataSetName = "DataSetEmailLog";
				ds.Tables[0].TableName = "TableEmailLog";
				ds.WriteXml(sw, XmlWriteMode.WriteSchema);
				ds.Dispose();
				string sRet = sw.ToString();
				sw.Close();
				ContextUtil.SetComplete();
				return sRet;
			}
		}


		/// <summary>
		/// Writes every log row to a timestamped XML file, then clears the table and records the
		/// archive time, doing the read, the delete and the settings update in one serializable
		/// transaction. An empty log writes no file and leaves NotificationLastArchive unchanged.
		/// The caller owns the connection, which is closed on every exit path, and exceptions
		/// propagate unchanged.
		/// </summary>
		private void Archive(SqlConnection conn)
		{
			try
			{
				// Count runs on its own connection, before the transaction begins.
				if(Count == 0)
				{
					conn.Close();
					return;
				}
				// The same timestamp becomes the file name suffix, the stored
				// NotificationLastArchive value and the value sent to Notify, so all three agree.
				DateTime dtNow = DateTime.Now;
				string path = "NotificationLog";
				// Each part is zero-padded, so two different times never give the same name.
				path += "_" + dtNow.ToString("MMddyyyyHHmmss", CultureInfo.InvariantCulture);
				// Month and day come before the year, so file names sorted by name are not in time
				// order across years.
				path += ".xml";
				
				RegistryKey registryKey = Registry.LocalMachine;
				RegistryKey regKey = registryKey.OpenSubKey(m_sRegistryKey);
				path = regKey.GetValue(m_sRegistryValue) + "\\logs\\" + path;

				// The rows read are the rows deleted: the serializable transaction keeps an entry
				// logged meanwhile out until the delete is committed.
				conn.Open();
				SqlTransaction tran = conn.BeginTransaction(IsolationLevel.Serializable);
				DataSet ds = SqlHelper.ExecuteDataset(tran,CommandType.Text,"SELECT * FROM EmailNotificationLog");
				ds.DataSetName = "NotificationLog";
				ds.Tables[0].TableName = "Log";
				
				// The folder is created before the file is opened because StreamWriter does not
				// create missing directories.
				if (!Directory.Exists(regKey.GetValue(m_sRegistryValue)+"\\logs"))
					Directory.CreateDirectory(regKey.GetValue(m_sRegistryValue)+"\\logs\\");
				regKey.Close();

				using (StreamWriter sw = new StreamWriter(path))
				{
					ds.WriteXml(sw, XmlWriteMode.WriteSchema);
				}

				ds.Clear();
				ds = null;

				// Rows are deleted only after the file has been written, so a failed write leaves
				// the log untouched and nothing committed.
				SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "Delete from EmailNotificationLog");

				SqlParameter[] parms = new SqlParameter[1];
				parms[0] = new SqlParameter("@dt", dtNow);
                // Runs in the same transaction as the delete, so clearing the log and recording
                // the archive time commit together.
                SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE GlobalSettings SET NotificationLastArchive = @dt", parms);
				tran.Commit();

				// Notify is called only after the commit; NotificationEntries reads through its
				// own connection and so reports the table as the commit left it.
				using(Notify notify = new Notify())
				{
					notify.OnNotificationLogEntriesChange(NotificationEntries);
					notify.OnNotificationLastUpdateTimeChange(dtNow);
				}
			}
			catch (SqlException)
			{
				throw;
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				conn.Close();
			}
		}


		[AutoComplete]
		public void Archive()
		{
			if(!m_bConstructed)
				throw new InvalidOperationException("Object not constructed");
			// The connection is created closed; the private overload opens and closes it, and the
			// using block then disposes it.
			using( SqlConnection conn = new SqlConnection( m_sConnectString ) )
				Archive(conn);
		}

		[CLSCompliant(false)]
		public NotificationArchiveMode ArchiveMode
		{
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				int nRet;
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					// An empty GlobalSettings table makes ExecuteScalar return null, and the
					// unboxing casts in these getters then throw NullReferenceException. The enum
					// cast does not check that the stored integer is a defined member.
					nRet = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text,
						"SELECT NotificationArchiveMode FROM GlobalSettings");
				}
				return (NotificationArchiveMode)nRet;
			}
			[AutoComplete]
			set
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					SqlParameter[] parms = new SqlParameter[1];
					// Converting value to int since the enum type cannot be used as a parameter value
					parms[0] = new SqlParameter ("@mode", (int)value);
                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text,"UPDATE GlobalSettings SET NotificationArchiveMode = @mode",parms);
				}

			}
		}


		//NotificationArchiveTime
		public DateTime ArchiveTime
		{
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				DateTime dtRet;
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					// A NULL NotificationArchiveTime comes back as DBNull, and this cast rejects
					// it with InvalidCastException.
					dtRet = (DateTime)SqlHelper.ExecuteScalar(conn, CommandType.Text,
						"SELECT NotificationArchiveTime FROM GlobalSettings");
				}
				return dtRet;
			}
			[AutoComplete]
			set
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					SqlParameter[] parms = new SqlParameter[1];

					parms[0] = new SqlParameter("@t", value);
                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text,
						"UPDATE GlobalSettings SET NotificationArchiveTime = @t", parms);
				}

			}
		}


		//NotificationArchiveDay
		public int ArchiveDay
		{
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				int nRet;
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					nRet = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text,
						"SELECT NotificationArchiveDay FROM GlobalSettings");
				}
				return nRet;
			}
			[AutoComplete]
			set
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					SqlParameter[] parms = new SqlParameter[1];
					parms[0] = new SqlParameter("@archiveday", value);
                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text,
						"UPDATE GlobalSettings SET NotificationArchiveDay = @archiveday", parms);
				}
			}
		}

		//NotificationLastArchive
		public DateTime LastArchiveDate
		{
			// This property has no setter; only the archive step writes NotificationLastArchive.
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				DateTime dtRet;
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					object dt = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT NotificationLastArchive FROM GlobalSettings");

					// An empty table (null) and a NULL column (DBNull) both give the fixed default
					// below instead of an exception.
					if(dt != System.DBNull.Value && dt != null)
					{
						dtRet = (DateTime)dt;
					}
					else
						dtRet = new DateTime(1900, 1, 1, 12, 0, 0);
				}
				return dtRet;
			}
		}

		//NotificationArchiveSize
		public int ArchiveSize
		{
			[AutoComplete]
			get
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				int nRet;
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					nRet = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT NotificationArchiveSize FROM GlobalSettings");
				}
				return nRet;
			}
			[AutoComplete]
			set
			{
				if(!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");
				using(SqlConnection conn = new SqlConnection( m_sConnectString ))
				{
					SqlParameter[] parms = new SqlParameter[1];
					parms[0] = new SqlParameter("@size", value);
                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text,
						"UPDATE GlobalSettings SET NotificationArchiveSize = @size", parms);
				}

			}
		}
	}
}
