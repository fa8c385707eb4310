/*
 * Checks how a component's status reports end up in the database and in the console events. Each
 * report goes through CommitDeviceStatusByConcatenatedQueueName2, either directly or through
 * Server.Register. The tests then read the component back through NetworkDevice, Lan and
 * LanEnumeration by its queue name, and match text in server.Events. Every test builds its own
 * Server, so no database, folder or event text is shared between tests.
 */
using System;
using System.IO;
using Xunit;

namespace WelmeRen.Tests
{
	public class RegistrationTests
	{
		[Fact]
		public void AComponentRegistersInItsSiteFolderAndReportsAgain()
		{
			using (Server server = new Server())
			using (OidToDeviceType types = new OidToDeviceType())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			{
				Store.Fill(server);
				// CK31 has no definition of its own among Store's files, so this definition, with
				// Model "*", is the one that covers it.
				server.WriteFile(@"Components\CKAny\ss_info.xml", "<ComponentDefinition><Type>Terminal</Type><Family>CK</Family><Model>*</Model></ComponentDefinition>");
				// Runs after the file is written so that the new definition is among those read
				// in.
				types.UpdateKnownDevices();

				// Register commits state 3 with reason "Ready" into the site folder "Dock", which
				// is looked up by name next.
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK31", 3, Store.HandheldAsset, "Dock");
				int dock = lans.GetLanByName("Dock", 1);
				// The queue name is the client name followed by the core name: "SS_Client" +
				// "CORE01" gives "SS_ClientCORE01".
				Assert.Equal(new string[] { "SS_ClientCORE01" }, lan.GetDeviceList(dock));
				// Register passes the lower-cased client name as the device name, so "SS_Client"
				// is stored as "ss_client".
				Assert.Equal("ss_client", device.GetNameByQueueName("SS_ClientCORE01"));
				Assert.Equal(Store.HandheldAsset, types.GetComponentXmlString("Terminal", "CK", "CK31"));
				// Matched only as a prefix, because the event goes on with further fields after
				// the state text.
				Assert.Contains("event: DeviceAdded(ss_client, SS_ClientCORE01, Terminal, CK, CK31, Ready, ", server.Events);

				// A second report for the same queue name updates the stored record. It sets the
				// name to "ck31", state 4 with "Busy" and firmware "2.1", all read back below.
				device.CommitDeviceStatusByConcatenatedQueueName2("SS_ClientCORE01", "Terminal", "CK", "CK31", new byte[] { 0x55, 0x49, 0x44 }, null, 4, "Busy",
					new DateTime(2026, 12, 1, 11, 0, 0), Store.HandheldAsset, 9, "ck31", "3.10.2", "Dock", "10.0.0.7", null, "2.1", "1.0", "SS_Client", "CORE01", null);
				Assert.Equal(4, device.GetStateByQueueName("SS_ClientCORE01"));
				Assert.Equal("2.1", device.GetFirmwareVersionByQueueName("SS_ClientCORE01"));
				Assert.Contains("event: StateChanged(SS_ClientCORE01, 4, Busy, 0, ", server.Events);
				// With a single component in Dock, the folder's state follows that component's new
				// state of 4.
				Assert.Contains("event: FolderStateChanged(" + dock + ", 4)", server.Events);

				// A component that reports its unique id as its host name is sent the name it has,
				// in the Identity group from version 3.4 on; what it does not report is kept.
				device.CommitDeviceStatusByConcatenatedQueueName2("SS_ClientCORE01", "Terminal", "CK", "CK31", new byte[] { 0x55, 0x49, 0x44 }, null, 3, "Ready",
					new DateTime(2026, 12, 1, 11, 5, 0), Store.HandheldAsset, 9, "UID", null, "Dock", null, null, null, null, "SS_Client", "CORE01", null);
				Assert.Equal("ck31", device.GetNameByQueueName("SS_ClientCORE01"));
				// The version stored by the previous report, "3.10.2", counts as 3.4 or later
				// here. As text it would sort before "3.4", so the comparison is by number parts.
				Assert.Contains("<Group Name=\"Identity\"><Field Name=\"Hostname\">ck31</Field></Group></Subsystem>, SS_ClientCORE01, Set)", server.Events);
				// This report passed null for the IP address and firmware, so the values from the
				// earlier report remain.
				Assert.Equal("10.0.0.7", device.GetIpAddressByQueueName("SS_ClientCORE01"));
				Assert.Equal("2.1", device.GetFirmwareVersionByQueueName("SS_ClientCORE01"));
			}
		}

		[Fact]
		public void AComponentIsReadAndChangedByQueueName()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (NetworkDevice device = new NetworkDevice())
			{
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Dock");
				int dock = lans.GetLanByName("Dock", 1);
				int yard = lans.AddLan("Yard", null, null, 1);
				// The queue name is split back into the client name and the core name it was built
				// from.
				Assert.Equal("SS_Client", device.GetClientNameFromQueueName("SS_ClientCORE01"));
				Assert.Equal("CORE01", device.GetCoreNameFromQueueName("SS_ClientCORE01"));

				device.SetNameByQueueName("SS_ClientCORE01", "forklift-7");
				// A rename raises DeviceRenamed with the component's folder id, and a Set message
				// that carries the new name.
				Assert.Contains("event: DeviceRenamed(SS_ClientCORE01, forklift-7, " + dock + ")", server.Events);
				Assert.Contains("forklift-7</Field>", server.Events);
				Assert.Contains(", SS_ClientCORE01, Set)", server.Events);

				device.SetDescriptionByQueueName("SS_ClientCORE01", "on the dock");
				device.SetAssetMessageByQueueName("SS_ClientCORE01", "<AssetMessage/>");
				// Moving to Yard raises DeviceRemoved for Dock, and Yard's folder state becomes
				// the component's state of 3.
				device.SetLanIdByQueueName("SS_ClientCORE01", yard);
				Assert.Equal("on the dock", device.GetDescriptionByQueueName("SS_ClientCORE01"));
				Assert.Equal("<AssetMessage/>", device.GetAssetMessageByQueueName("SS_ClientCORE01"));
				Assert.Equal(yard, device.GetLanIdByQueueName("SS_ClientCORE01"));
				Assert.Contains("event: DeviceRemoved(SS_ClientCORE01, " + dock + ")", server.Events);
				Assert.Contains("event: FolderStateChanged(" + yard + ", 3)", server.Events);
			}
		}

		[Fact]
		public void ComponentsAreMarkedDisconnected()
		{
			using (Server server = new Server())
			using (NetworkDevice device = new NetworkDevice())
			{
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Dock");
				server.Register("SS_Client", "CORE02", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Dock");
				server.Register("UPGRADER", "CORE02", "Service", "Upgrade", "Upgrader", 3, "<AssetMessage/>", "Dock");

				// State 5 is what disconnecting sets. It is also written into the State field of
				// the stored asset message.
				device.SetToDisconnectedByQueueName("SS_ClientCORE01");
				Assert.Equal(5, device.GetStateByQueueName("SS_ClientCORE01"));
				Assert.Contains("<Field Name=\"State\">5</Field>", device.GetAssetMessageByQueueName("SS_ClientCORE01"));
				Assert.Contains("event: StateChanged(SS_ClientCORE01, 5, ", server.Events);

				// Disconnecting by core name reaches every component on that core, whatever its
				// client name: here both SS_ClientCORE02 and UPGRADERCORE02.
				device.SetToDisconnectedByCoreName("CORE02");
				Assert.Equal(5, device.GetStateByQueueName("SS_ClientCORE02"));
				Assert.Equal(5, device.GetStateByQueueName("UPGRADERCORE02"));

				// Set back to 3 first, so the following call is seen to change it to 5.
				device.SetStateByQueueName("SS_ClientCORE01", 3);
				device.SetAllDevicesToDisconnected();
				Assert.Equal(5, device.GetStateByQueueName("SS_ClientCORE01"));
			}
		}

		[Fact]
		public void AChangedStateIsWrittenToTheMonitorLogAndAnUnchangedOneIsNot()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			using (MonitorLog monitorLog = new MonitorLog())
			{
				int site = lans.AddLan("Site", null, null, 1);
				lan.AddDevice(site, "127.0.0.31");
				// The device is added by address rather than by queue name, and its type is set so
				// that the monitor entry names its device type.
				device.SetDeviceType("127.0.0.31", 3);
				device.CommitDeviceStatus("127.0.0.31", 4, "Printing", new DateTime(2026, 12, 1, 10, 0, 0));
				Assert.Equal(1, monitorLog.Count);
				Assert.Contains("<Device_x0020_Type>PM4i Printer</Device_x0020_Type>", monitorLog.MonitorEntries);
				Assert.Contains("event: StateChanged(127.0.0.31, 4, Printing, 3, ", server.Events);
				Assert.Contains("event: FolderStateChanged(" + site + ", 4)", server.Events);
				Assert.Equal(4, lans.BlueLightStatus);

				// The same state and reason a minute later add no monitor entry, because only a
				// change is logged.
				device.CommitDeviceStatus("127.0.0.31", 4, "Printing", new DateTime(2026, 12, 1, 10, 1, 0));
				Assert.Equal(1, monitorLog.Count);

				monitorLog.ArchiveMode = MonitorArchiveMode.ArchiveOnFull;
				monitorLog.ArchiveSize = 2;
				// The new state brings the log from 1 entry to 2, which equals ArchiveSize. The
				// log is archived to logs/MonitorLog_*.xml and the count drops to 0.
				device.CommitDeviceStatus("127.0.0.31", 3, "Ready", new DateTime(2026, 12, 1, 10, 2, 0));
				Assert.Equal(0, monitorLog.Count);
				Assert.Single(Directory.GetFiles(Path.Combine(server.Folder, "logs"), "MonitorLog_*.xml"));
			}
		}

		[Fact]
		public void FoldersAreRefreshed()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			{
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Dock");
				server.Register("SS_Client", "CORE02", "Terminal", "CK", "CK30", 2, Store.HandheldAsset, "Yard");
				// Only components in the given folder are asked to refresh, so CORE02 in Yard gets
				// no request yet.
				lan.UpdateDeviceStatusForLan(lans.GetLanByName("Dock", 1));
				Assert.Contains("event: WriteToIQueueRequested(Refresh, SS_ClientCORE01, null)", server.Events);
				Assert.DoesNotContain("event: WriteToIQueueRequested(Refresh, SS_ClientCORE02, null)", server.Events);

				// Covers every folder, so Yard's component is refreshed too. The blue light then
				// reports 2, the state CORE02 was registered with.
				lans.UpdateAllLans();
				Assert.Contains("event: WriteToIQueueRequested(Refresh, SS_ClientCORE02, null)", server.Events);
				Assert.Contains("event: BlueLightChanged(2)", server.Events);
			}
		}
	}
}
