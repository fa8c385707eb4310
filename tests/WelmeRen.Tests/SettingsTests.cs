/*
 * Checks that server settings, discovery ranges, log archive options and e-mail recipients read
 * back as written. Some of them also tell the consoles through an event in server.Events. Each
 * test has its own Server and so its own new database.
 */
using System;
using System.IO;
using Xunit;

namespace WelmeRen.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void GlobalSettingsAreStoredAndConsolesTold()
		{
			using (Server server = new Server())
			using (GlobalConfiguration settings = new GlobalConfiguration())
			{
				// Every setter is followed by a read through the getter below. Of the settings
				// written, only the polling frequency and the SMTP server are checked for an
				// event.
				settings.PollingFrequency = 30;
				settings.DefaultGETCommunityString = "get";
				settings.DefaultSETCommunityString = "set";
				settings.Discover = true;
				settings.EmailNotificationEnabled = true;
				settings.SMTPServer = "mail.example";
				settings.SMTPReturnAddress = "server@example.com";
				settings.DeleteAllReplies = true;
				settings.PostDiscoverProgram = "after.sh";

				Assert.Equal(30, settings.PollingFrequency);
				Assert.Equal("get", settings.DefaultGETCommunityString);
				Assert.Equal("set", settings.DefaultSETCommunityString);
				Assert.True(settings.Discover);
				Assert.True(settings.EmailNotificationEnabled);
				Assert.Equal("mail.example", settings.SMTPServer);
				Assert.Equal("server@example.com", settings.SMTPReturnAddress);
				Assert.True(settings.DeleteAllReplies);
				Assert.Equal("after.sh", settings.PostDiscoverProgram);
				Assert.Contains("event: PollingFrequencyChanged(30)", server.Events);
				Assert.Contains("event: EmailServerChanged(mail.example)", server.Events);
			}
		}

		[Fact]
		public void DiscoveryRangesAreReplacedByThoseGiven()
		{
			using (Server server = new Server())
			using (GlobalConfiguration settings = new GlobalConfiguration())
			{
				// IPRanges is read as XML, and two TableIpRanges rows are added just before its
				// closing tag. Any rows already present stay in the text that is assigned.
				string two = settings.IPRanges.Replace("</DataSetIpRanges>",
					"<TableIpRanges><StartAddress>127.0.0.10</StartAddress><EndAddress>127.0.0.20</EndAddress></TableIpRanges>"
					+ "<TableIpRanges><StartAddress>127.0.1.10</StartAddress><EndAddress>127.0.1.20</EndAddress></TableIpRanges></DataSetIpRanges>");
				settings.IPRanges = two;
				Assert.Contains("<StartAddress>127.0.0.10</StartAddress>", settings.IPRanges);
				Assert.Contains("<EndAddress>127.0.1.20</EndAddress>", settings.IPRanges);

				// Assigning replaces the stored ranges rather than adding to them, so the table
				// ends with exactly the one row given.
				settings.IPRanges = "<DataSetIpRanges><TableIpRanges><StartAddress>127.0.2.1</StartAddress><EndAddress>127.0.2.9</EndAddress></TableIpRanges></DataSetIpRanges>";
				// COUNT(*) comes back from SQLite as a long, so it is cast before being compared
				// with 1.
				Assert.Equal(1, (long)server.Sql("SELECT COUNT(*) FROM DiscoveryRanges"));
				Assert.Contains("<StartAddress>127.0.2.1</StartAddress>", settings.IPRanges);
			}
		}

		[Fact]
		public void LogArchiveSettingsAreStored()
		{
			using (Server server = new Server())
			using (MonitorLog monitorLog = new MonitorLog())
			using (NotificationLog notificationLog = new NotificationLog())
			{
				// This is the value LastArchiveDate reads on a new database, before anything has
				// been archived.
				Assert.Equal(new DateTime(1900, 1, 1, 12, 0, 0), monitorLog.LastArchiveDate);
				monitorLog.ArchiveMode = MonitorArchiveMode.ArchiveOnFull;
				monitorLog.ArchiveSize = 10;
				monitorLog.ArchiveDay = 3;
				monitorLog.ArchiveTime = new DateTime(2026, 1, 1, 3, 0, 0);
				notificationLog.ArchiveMode = NotificationArchiveMode.BySize;
				notificationLog.ArchiveSize = 20;
				notificationLog.ArchiveDay = 4;
				notificationLog.ArchiveTime = new DateTime(2026, 1, 1, 4, 0, 0);

				Assert.Equal(MonitorArchiveMode.ArchiveOnFull, monitorLog.ArchiveMode);
				Assert.Equal(10, monitorLog.ArchiveSize);
				Assert.Equal(3, monitorLog.ArchiveDay);
				Assert.Equal(new DateTime(2026, 1, 1, 3, 0, 0), monitorLog.ArchiveTime);
				Assert.Equal(NotificationArchiveMode.BySize, notificationLog.ArchiveMode);
				Assert.Equal(20, notificationLog.ArchiveSize);
				Assert.Equal(4, notificationLog.ArchiveDay);
				Assert.Equal(new DateTime(2026, 1, 1, 4, 0, 0), notificationLog.ArchiveTime);
			}
		}

		[Fact]
		public void TheMonitorLogIsArchivedToTheLogsFolder()
		{
			using (Server server = new Server())
			using (MonitorLog monitorLog = new MonitorLog())
			{
				// The row goes straight into the table, filling its seven columns in table order,
				// without going through MonitorLog.
				server.Sql("INSERT INTO MonitorLog VALUES ('Low battery', '1/2/2026 10:00:00', 'On', 'Busy', '10.0.0.5', 'Printer', 'Unknown')");
				Assert.Equal(1, monitorLog.Count);
				Assert.Contains("<Reason>Low battery</Reason>", monitorLog.MonitorEntries);

				// Archive writes the entries to a file in the logs folder and empties the table.
				// The count then falls from 1 to 0.
				monitorLog.Archive();
				Assert.Equal(0, monitorLog.Count);
				string[] archives = Directory.GetFiles(Path.Combine(server.Folder, "logs"), "MonitorLog_*.xml");
				Assert.Single(archives);
				Assert.Contains("<Reason>Low battery</Reason>", File.ReadAllText(archives[0]));
				Assert.True(monitorLog.LastArchiveDate > DateTime.Now.AddMinutes(-1));
				// The file name is LastArchiveDate formatted as MMddyyyyHHmmss, so the name and
				// the stored date agree to the second.
				Assert.Equal("MonitorLog_" + monitorLog.LastArchiveDate.ToString("MMddyyyyHHmmss") + ".xml", Path.GetFileName(archives[0]));
				Assert.Contains("event: MonitorLogEntriesChanged(", server.Events);
			}
		}

		[Fact]
		public void RecipientsAreAddedChangedAndRemoved()
		{
			using (Server server = new Server())
			using (EmailNotificationData recipients = new EmailNotificationData())
			{
				recipients.AddNotification("a@example.com");
				recipients.AddNotification("b@example.com");
				recipients.ChangeNotificationState("b@example.com", false);
				recipients.RemoveNotification("a@example.com");
				Assert.Contains("<EmailAddress>b@example.com</EmailAddress>", recipients.NotificationData);
				Assert.Contains("<NotificationEnabled>false</NotificationEnabled>", recipients.NotificationData);
				Assert.DoesNotContain("a@example.com", recipients.NotificationData);
				// Removing or changing an address that is not in the list throws
				// InvalidOperationException instead of doing nothing.
				Assert.Throws<InvalidOperationException>(() => recipients.RemoveNotification("a@example.com"));
				Assert.Throws<InvalidOperationException>(() => recipients.ChangeNotificationState("a@example.com", true));

				// The list is stored by the calls above; this call is what raises
				// EmailDataChanged.
				recipients.NotificationDataUpdated();
				Assert.Contains("event: EmailDataChanged(", server.Events);
			}
		}
	}
}
