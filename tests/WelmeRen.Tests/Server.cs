using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeRen.Tests
{
	/// <summary>
	/// What one test runs against: a new SystemMonitor database made from db/SystemMonitor.sql,
	/// the server and software store root folder in the registry (the same new folder), a
	/// caller in the Administrator role (Role changes it), and the console events the
	/// components raise, which the event class stand-in writes to standard error.
	/// </summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// The event log is Mono's file-based one in a folder of this process; Mono cannot set
		/// the log's size, so the first entry of a process is lost, and is written here.
		/// </summary>
		private static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "welmeren-eventlog-" + System.Diagnostics.Process.GetCurrentProcess().Id);

		static Server()
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
			Notify.writeEntryToLog("Tests start.", System.Diagnostics.EventLogEntryType.Information);
		}

		private readonly TextWriter m_OldError = Console.Error;
		private readonly int m_nLogEntries = LogEntries().Length;
		private readonly StringWriter m_Events = new StringWriter();

		public Server()
		{
			Folder = Path.Combine(Path.GetTempPath(), "welmeren-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemMonitor.sql"));
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "SystemMonitor.db")))
			{
				connection.Open();
				using (SqliteCommand command = new SqliteCommand(schema, connection))
				{
					command.ExecuteNonQuery();
				}
			}
			Environment.SetEnvironmentVariable("SQLSERVER_DATABASES", Folder);
			using (RegistryKey server = Registry.LocalMachine.CreateSubKey(@"Software\Intermec\SmartSystem\Server"))
			{
				server.SetValue("RootPath", Folder);
			}
			using (RegistryKey store = Registry.LocalMachine.CreateSubKey(@"Software\Intermec\SmartSystem\Server\Software Store"))
			{
				store.SetValue("RootPath", Folder + "\\");
			}
			Role("Administrator");
			Console.SetError(m_Events);
		}

		public string Folder { get; private set; }

		public string Events
		{
			get { return m_Events.ToString(); }
		}

		/// <summary>
		/// The text of the event log entries written since this server was made.
		/// </summary>
		public string Log
		{
			get
			{
				string[] entries = LogEntries();
				string log = "";
				for (int i = m_nLogEntries; i < entries.Length; i++)
				{
					log += File.ReadAllText(entries[i]);
				}
				return log;
			}
		}

		private static string[] LogEntries()
		{
			if (!Directory.Exists(EventLogFolder))
			{
				return new string[0];
			}
			string[] entries = Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories);
			Array.Sort(entries, delegate(string a, string b) { return File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)); });
			return entries;
		}

		public void Role(string role)
		{
			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("console"), new string[] { role });
		}

		/// <summary>
		/// Runs one statement of the test's own against the database.
		/// </summary>
		public object Sql(string statement)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "SystemMonitor.db")))
			{
				connection.Open();
				using (SqliteCommand command = new SqliteCommand(statement, connection))
				{
					return command.ExecuteScalar();
				}
			}
		}

		/// <summary>
		/// Writes a file of the test's own under the root folder (path with backslashes).
		/// </summary>
		public void WriteFile(string path, string content)
		{
			string file = Path.Combine(Folder, path.Replace('\\', '/'));
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, content);
		}

		/// <summary>
		/// A component reports itself as the device agents do.
		/// </summary>
		public void Register(string clientName, string coreName, string type, string family, string model, int state, string assetMessage, string siteName)
		{
			using (NetworkDevice device = new NetworkDevice())
			{
				device.CommitDeviceStatusByConcatenatedQueueName2(clientName + coreName, type, family, model, new byte[] { 0x55, 0x49, 0x44 },
					null, state, "Ready", new DateTime(2026, 12, 1, 10, 0, 0), assetMessage, clientName.Length, clientName.ToLower(), "1.0",
					siteName, "10.0.0.7", null, "2.0", "1.0", clientName, coreName, null);
			}
		}

		public void Dispose()
		{
			Console.SetError(m_OldError);
			Directory.Delete(Folder, true);
		}
	}
}
