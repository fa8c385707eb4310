using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Xsl;
using System.IO;
using System.Globalization;
using Microsoft.ApplicationBlocks.Data;
using System.EnterpriseServices;
using System.Reflection;    // for AssemlyVersion
using System.Runtime.InteropServices;   // GuidAttribute
using Microsoft.Win32;

using WelmeRen;

namespace WelmeRen
{
	/// <summary>
	/// Pooled COM+ component. COM+ passes the construction string, or the default here, to
	/// Construct before any member runs. With just-in-time activation, each AutoComplete member
	/// deactivates the object when it returns.
	/// </summary>
	[SecurityRole("User")]
	[SecurityRole("Manager")]
	[ClassInterface(ClassInterfaceType.None)]
	[ObjectPooling(Enabled=true, MinPoolSize=5, MaxPoolSize=10)]
	[ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
	[EventTrackingEnabled(true)]
	[JustInTimeActivation(true)]
	[SecurityRole("Administrator")]
	[Guid("A98BDBAB-D5D8-3C73-9B78-FA61E830FA3E") ]
	public class MonitorLog : ServicedComponent, IMonitorLog, IMonitorLog2
	{
		// Constants
		private const string m_sRegistryKey = @"Software\Intermec\SmartSystem\Server";
		private const string m_sRegistryValue = "RootPath";

		// Set to SQL connection string, i.e. "Data Source=MyServer;Integrated Security=SSPI;Initial Catalog=NorthWind"
		private string m_sConnectString;
		/// <summary>
		/// Every member checks this flag and throws InvalidOperationException while it is false.
		/// </summary>
		private bool m_bConstructed = false;

		public MonitorLog()
		{
		}

		///////////////////////////////////
		// Class methods
		///////////////////////////////////

		/// <summary>
		/// Receives the construction string (SQL connection string)
		/// </summary>
		protected override void Construct(string s)
		{
			// Store connection string
			m_sConnectString = s ;
			m_bConstructed = true;
		}

		/// <summary>
		/// Returns current number of entries in SystemMonitor 
		/// </summary>
		public int Count
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Class not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// The cast assumes a plain Count(*) result, which SQL Server returns as int. A
					// table above int range would need COUNT_BIG and a long.
					return (int) SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Count(*) FROM MonitorLog ");
				}
			}
		}

		/// <summary>
		/// Returns current entries in SystemMonitor 
		/// </summary>
		public string MonitorEntries
		{
			// With true, the call votes to complete whether it returns or throws.
			[AutoComplete(true)]
			get
			{
				StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
				DataSet ds;

				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Class not constructed");

				SqlConnection conn = new SqlConnection(m_sConnectString);
				try 
				{
					// Rows come newest first, unlike the unordered select that Archive writes to
					// file.
					ds= SqlHelper.ExecuteDataset(conn, CommandType.Text, "SELECT * FROM MonitorLog Order By [time] DESC ");
					// These names become the root and row element names in the returned XML, so
					// readers of that XML depend on them.
					ds.DataSetName="DataSetEventsLog";
					ds.Tables[0].TableName="TableEventsLog";

					// Save the data to XML together with its schema.
					ds.WriteXml(sw, XmlWriteMode.WriteSchema);
					ds.Dispose();
					string s =  sw.ToString();
					sw.Close();
					return s;
				}
				finally 
				{
					if (conn != null)
						conn.Dispose();
				}
			}
		}

		/// <summary>
		/// Forces archive of current log.
		/// </summary>
		[AutoComplete]
		public void Archive()
		{
			// Check construction
			if (!m_bConstructed)
				throw new InvalidOperationException("Object not constructed");

			// If new table is empty, end
			if (Count == 0)
				return ;

			// Grab time of archive - used for all operations
			DateTime dtArchive = System.DateTime.Now;

			// Determine name of file to save log ONLY
			string sFileName = "MonitorLog";
			// The parts are zero-padded, so two different times never give the same name. Two
			// archives in the same second produce the same name, and the second overwrites the
			// first.
			sFileName += "_" + dtArchive.ToString("MMddyyyyHHmmss", CultureInfo.InvariantCulture) ;
			sFileName += ".xml" ;

			// Determine the file path from the server root path in the registry
			RegistryKey hklm = Registry.LocalMachine;
			// OpenSubKey returns null when the key is missing. The GetValue call below then throws
			// before any file or row is touched.
			RegistryKey regkey = hklm.OpenSubKey(m_sRegistryKey);
			sFileName = regkey.GetValue(m_sRegistryValue) + @"\logs\" + sFileName ;

			// Verify path
			if (!Directory.Exists(regkey.GetValue(m_sRegistryValue) + @"\logs"))
				Directory.CreateDirectory(regkey.GetValue(m_sRegistryValue) + @"\logs") ;
			regkey.Close();

			// Open our stream
			StreamWriter sw = new StreamWriter(sFileName) ;

			// Dump current into to file and Erase current entries in log table
			SqlConnection conn = new SqlConnection(m_sConnectString);
			try
			{
				// The file is written and closed before the delete, so entries are on disk before
				// they leave the table. If writing fails, the table is left intact. The rows read
				// are the rows deleted: the serializable transaction keeps an entry written
				// meanwhile out until the delete is committed.
				try 
				{
					conn.Open();
					SqlTransaction tran = conn.BeginTransaction(IsolationLevel.Serializable);
					DataSet ds= SqlHelper.ExecuteDataset(tran, CommandType.Text,
						"SELECT * FROM MonitorLog");
					ds.DataSetName="MonitorLog";
					ds.Tables[0].TableName="Log";

					// Save the data to XML together with its schema.
					ds.WriteXml(sw, XmlWriteMode.WriteSchema);

					// Close this function's stream
					sw.Close();
 
					// Finished with this dataset
					ds.Clear();
					ds = null;
				
					// Erase table
					SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "Delete from MonitorLog") ;

					// Update LastArchive property
					SqlParameter parameterIn = new SqlParameter("@dt", dtArchive);
					// No WHERE clause, so every GlobalSettings row gets the same archive time. The
					// settings properties below likewise assume a single row.
					SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE GlobalSettings SET MonitorLastArchive = @dt", parameterIn);
					tran.Commit();
				}
				catch (SqlException sqlex)
				{
					// Pass on error
					throw sqlex ;
				}
				catch (Exception ex)
				{
					// Pass on error
					throw ex ;
				}
			}
			finally 
			{
				sw.Close();
				if (conn != null)
					conn.Dispose();
			}

			// Notify all monitors of changes
			Notify notify = new Notify();
			try 
			{
				// Entries are re-read after the delete. Unless rows arrived since then, listeners
				// receive only the schema with no rows.
				notify.OnMonitorLogEntriesChange(this.MonitorEntries);
				notify.OnMonitorLastUpdateTimeChange(dtArchive);
			}
			finally 
			{
				if (notify != null)
					notify.Dispose();
			}
		}

		#region Archive Properties

		/// <summary>
		/// Gets and sets current archive mode
		/// </summary>
		[CLSCompliant(false)] 
		public MonitorArchiveMode ArchiveMode
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// Unboxing to the enum requires the column to come back as an int. A null
					// value or a different numeric type throws here.
					return (MonitorArchiveMode) SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MonitorArchiveMode FROM GlobalSettings");
				}
			}
			[AutoComplete]
			set
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// Stored as its underlying int, which the getter reads back through the enum
					// cast.
					SqlParameter parameterIn = new SqlParameter("@mode", (int) value);
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE GlobalSettings SET MonitorArchiveMode = @mode", parameterIn);
				}
			}
		}

		/// <summary>
		/// Gets and sets archive time
		/// </summary>
		public DateTime ArchiveTime
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// A NULL setting comes back as DBNull, and this cast then throws.
					return (DateTime) SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MonitorArchiveTime FROM GlobalSettings");
				}
			}
			[AutoComplete]
			set
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					SqlParameter parameterIn = new SqlParameter("@t", value);
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE GlobalSettings SET MonitorArchiveTime = @t", parameterIn);
				}
			}
		}

		/// <summary>
		/// Gets and sets current archive day
		/// </summary>
		public int ArchiveDay
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					return (int) SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MonitorArchiveDay FROM GlobalSettings");
				}
			}
			[AutoComplete]
			set
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					SqlParameter parameterIn = new SqlParameter("@archiveday", value);
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE GlobalSettings SET MonitorArchiveDay = @archiveday", parameterIn);
				}
			}
		}

		/// <summary>
		/// Gets last archive date
		/// </summary>
		public DateTime LastArchiveDate
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				DateTime dtLastArchive;

				// This overload takes the connection string, so the helper opens and closes its
				// own connection.
				object oLastArchive = SqlHelper.ExecuteScalar(m_sConnectString,
					CommandType.Text, "SELECT MonitorLastArchive FROM GlobalSettings");
				// ExecuteScalar gives null when GlobalSettings has no row and DBNull when the
				// column is NULL. Both fall back to noon on 1 January 1900, which means never
				// archived.
				if ((oLastArchive != System.DBNull.Value) && (oLastArchive != null))
					dtLastArchive = (DateTime) oLastArchive;
				else
					dtLastArchive = new DateTime(1900,1,1,12,0,0);
				
				return dtLastArchive;
			}
		}

		/// <summary>
		/// Gets and sets archive max log size.
		/// </summary>
		public int ArchiveSize
		{
			[AutoComplete]
			get
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// As with ArchiveDay, a NULL column makes the int cast throw.
					return (int) SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MonitorArchiveSize FROM GlobalSettings");
				}
			}
			[AutoComplete]
			set
			{
				// Check construction
				if (!m_bConstructed)
					throw new InvalidOperationException("Object not constructed");

				using (SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					SqlParameter parameterIn = new SqlParameter("@size", value);
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE GlobalSettings SET MonitorArchiveSize = @size", parameterIn);
				}
			}
		}
		#endregion
	}
}
