/*
 * Runs notification mail end to end. WithEmail turns mail on for a new Server, with one enabled
 * and one disabled recipient. Components then trigger messages, and MailTo searches the maildir to
 * see what arrived while NotificationLog is checked for its entries and archives. Each test uses a
 * fresh GUID address, so mail that earlier runs left in the shared maildir cannot match.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WelmeRen.Tests
{
	/// <summary>
	/// Against the SMTP server stand-in: aiosmtpd on 127.0.0.1 port 25, keeping each message it
	/// receives in the maildir /tmp/welmeren-mail, which .ci/run starts.
	/// </summary>
	public class EmailTests
	{
		/// <summary>
		/// Delivered messages are read from the maildir's new subdirectory.
		/// </summary>
		private const string MailDir = "/tmp/welmeren-mail/new";

		/// <summary>
		/// The settings and recipient objects are disposed before returning, but the Server is
		/// handed to the caller, who disposes it in its own using block. The plain address is
		/// enabled; "off-" plus the address is added and then disabled.
		/// </summary>
		private static Server WithEmail(string recipient)
		{
			Server server = new Server();
			using (GlobalConfiguration settings = new GlobalConfiguration())
			using (EmailNotificationData recipients = new EmailNotificationData())
			{
				settings.EmailNotificationEnabled = true;
				settings.SMTPServer = "127.0.0.1";
				settings.SMTPReturnAddress = "server@example.com";
				recipients.AddNotification(recipient);
				recipients.AddNotification("off-" + recipient);
				recipients.ChangeNotificationState("off-" + recipient, false);
			}
			return server;
		}

		private static string MailTo(string recipient)
		{
			// Returns the first message whose X-RcptTo line names the recipient exactly, or null
			// when there is none. Either line ending is accepted. Requiring a line ending stops a
			// longer address that starts with the recipient from matching.
			foreach (string file in Directory.GetFiles(MailDir))
			{
				string mail = File.ReadAllText(file);
				if (mail.Contains("X-RcptTo: " + recipient + "\n") || mail.Contains("X-RcptTo: " + recipient + "\r\n"))
				{
					return mail;
				}
			}
			return null;
		}

		[Fact]
		public void AStateChangeIsMailedToTheEnabledRecipientsAndLogged()
		{
			string recipient = Guid.NewGuid().ToString("N") + "@example.com";
			using (Server server = WithEmail(recipient))
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			using (NotificationLog log = new NotificationLog())
			{
				lan.AddDevice(lans.AddLan("Site", "r", "w", 1), "127.0.0.31");
				// State 4 with reason "Printing" is what the subject below reports as Busy,
				// together with the unnamed device's placeholder name, its address and the reason.
				device.CommitDeviceStatus("127.0.0.31", 4, "Printing", new DateTime(2026, 12, 1, 10, 0, 0));

				string mail = MailTo(recipient);
				Assert.Contains("Subject: SmartSystem Component: Busy, \"Unknown Device\", 127.0.0.31, \"Printing\"", mail);
				Assert.Contains("Location: SmartSystems\\Site", mail);
				// The disabled recipient gets no copy, and the single log entry names only the
				// enabled one.
				Assert.Null(MailTo("off-" + recipient));
				Assert.Equal(1, log.Count);
				Assert.Contains("<Recipients>" + recipient + "</Recipients>", log.NotificationEntries);
				Assert.Contains("event: NotificationLogEntriesChanged(", server.Events);
			}
		}

		[Fact]
		public void AnAlertWithNoEnabledRecipientSendsNothingAndLogsWhy()
		{
			string recipient = Guid.NewGuid().ToString("N") + "@example.com";
			using (Server server = WithEmail(recipient))
			using (EmailNotificationData recipients = new EmailNotificationData())
			using (SendEmailNotification alerts = new SendEmailNotification())
			using (NotificationLog log = new NotificationLog())
			{
				Assert.True(recipients.GetNotificationState(recipient));
				Assert.False(recipients.GetNotificationState("off-" + recipient));
				// After this call no recipient is enabled. The send below must then mail nothing
				// and log nothing, and it writes its reason to the server log instead.
				recipients.ChangeNotificationState(recipient, false);
				Assert.False(recipients.GetNotificationState(recipient));

				alerts.SendEmailMessage("Component Removed", "gone", 0, "SS_Client", "CORE01");
				Assert.Null(MailTo(recipient));
				Assert.Equal(0, log.Count);
				Assert.Contains("In SendEmailMessage: There are no email addresses.", server.Log);
			}
		}

		[Fact]
		public void TheNotificationLogIsArchivedWhenItReachesItsSize()
		{
			string recipient = Guid.NewGuid().ToString("N") + "@example.com";
			using (Server server = WithEmail(recipient))
			using (NotificationLog log = new NotificationLog())
			using (SendEmailNotification alerts = new SendEmailNotification())
			{
				// With size archiving at 2, the second entry brings the log to its limit. That
				// entry moves the whole log into one archive file and leaves the live log empty.
				log.ArchiveMode = NotificationArchiveMode.BySize;
				log.ArchiveSize = 2;
				alerts.SendEmailMessage("New Component Discovered", "first", 0, "SS_Client", "CORE01");
				Assert.Equal(1, log.Count);
				alerts.SendEmailMessage("New Component Discovered", "second", 0, "SS_Client", "CORE02");
				Assert.Equal(0, log.Count);
				string[] archives = Directory.GetFiles(Path.Combine(server.Folder, "logs"), "NotificationLog_*.xml");
				Assert.Single(archives);
				Assert.Contains("<Subject>New Component Discovered</Subject>", File.ReadAllText(archives[0]));
				// The file is named from the archive time, each part in two digits (four for the year).
				Assert.Equal("NotificationLog_" + log.LastArchiveDate.ToString("MMddyyyyHHmmss") + ".xml", Path.GetFileName(archives[0]));
			}
		}

		[Fact]
		public void AnEntryLoggedWhileTheLogIsArchivedIsArchivedOrKept()
		{
			using (Server server = new Server())
			using (NotificationLog log = new NotificationLog())
			{
				// Seeds 5000 rows so that archiving runs long enough for the writer thread to
				// insert rows while it is in progress.
				server.Sql("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5000) "
					+ "INSERT INTO EmailNotificationLog SELECT 'before', '', '' FROM n");
				// Counts the writer's inserts. It is read only after Join, so the count is
				// complete.
				int logged = 0;
				ManualResetEvent archived = new ManualResetEvent(false);
				Thread writer = new Thread(delegate()
				{
					// Keeps inserting until the main thread signals that Archive has returned.
					while (!archived.WaitOne(0))
					{
						server.Sql("INSERT INTO EmailNotificationLog VALUES ('during', '', '')");
						logged++;
					}
				});
				writer.Start();
				log.Archive();
				archived.Set();
				writer.Join();
				string archive = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "logs"), "NotificationLog_*.xml")[0]);
				// Every row, seeded or inserted during archiving, must end up in exactly one
				// place, the archive file or the live log, so none is lost or counted twice.
				Assert.Equal(5000 + logged, Regex.Matches(archive, "<Log>").Count + log.Count);
			}
		}
	}
}
