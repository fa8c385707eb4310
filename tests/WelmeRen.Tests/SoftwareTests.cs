/*
 * Checks the software catalogue through DragItems. It covers look-ups by package name, which
 * packages fit which components, and drops that expand an upgrader's message over the target's
 * asset message. It also covers filter messages that return a launch line instead, the refusals,
 * and renaming and deleting packages. Most tests start from ToolTests.Catalogued; WithUpgrader
 * adds a registered upgrader component on top of it.
 */
using System;
using System.IO;
using Xunit;

namespace WelmeRen.Tests
{
	public class SoftwareTests
	{
		/// <summary>
		/// Reloads the known device types and then registers the upgrader on core CORE01, so its
		/// queue name is "UPGRADERCORE01". The caller disposes the returned Server.
		/// </summary>
		private static Server WithUpgrader()
		{
			Server server = ToolTests.Catalogued();
			using (OidToDeviceType types = new OidToDeviceType())
			{
				types.UpdateKnownDevices();
			}
			server.Register("UPGRADER", "CORE01", "Service", "Upgrade", "Upgrader", 3, "<AssetMessage/>", "Warehouse");
			return server;
		}

		[Fact]
		public void TheCatalogueAnswersLookUpsAndCompatibility()
		{
			using (Server server = ToolTests.Catalogued())
			using (DragItems software = new DragItems())
			{
				Assert.Equal("Software", software.GetType("Firmware 2"));
				Assert.Equal("Firmware", software.GetFamily("Firmware 2"));
				Assert.Equal("CK30", software.GetModel("Firmware 2"));
				Assert.Equal("2.0", software.GetVersion("Firmware 2"));
				Assert.Equal("/store/Firmware", software.GetPath("Firmware 2"));
				Assert.Equal("Firmware 2 for the CK30", software.GetDescription("Firmware 2"));
				// The icon path is the root folder followed by \Icons\ and the package's FileIcon,
				// joined with a backslash.
				Assert.Equal(server.Folder + @"\Icons\fw.ico", software.GetIconPath("Firmware 2"));
				Assert.True(software.IsBackupItem("Backup 1"));
				Assert.False(software.IsBackupItem("Firmware 2"));
				// The queue id and the message name come from the package's SupportedComponents
				// entry for Terminal/CK/CK30.
				Assert.Equal("UPGRADER", software.GetDropToolQueueNameByTFM("Firmware 2", "Terminal", "CK", "CK30"));
				Assert.Equal("Upgrade", software.GetMessageNameByTFM("Firmware 2", "Terminal", "CK", "CK30"));
				string[] compatible = software.GetSoftwareCompatibleWithThisComponentTFM("Terminal", "CK", "CK30");
				Array.Sort(compatible);
				Assert.Equal(new string[] { "Backup 1", "Firmware 2" }, compatible);
				Assert.Equal(new string[] { "SS_ClientCORE01" }, software.GetComponentsCompatibleWithThisSoftware("Firmware 2"));
				Assert.Contains("Firmware 2", software.GetDragItemsForFolder(2));
				Assert.True(software.IsDropAllowed("Firmware 2", "SS_ClientCORE01"));
				Assert.True(software.IsDropAllowedOnFolder("Firmware 2", 2));
				Assert.Contains("event: DragItemAdded2(2, Firmware 2, Firmware 2 for the CK30, " + server.Folder + @"\Icons\fw.ico, False)", server.Events);

				// The same drop is refused once the caller's role is User instead of
				// Administrator.
				server.Role("User");
				Assert.False(software.IsDropAllowed("Firmware 2", "SS_ClientCORE01"));
			}
		}

		[Fact]
		public void ADropSendsTheUpgradersMessageExpandedOverTheTargetsAssetMessage()
		{
			using (Server server = WithUpgrader())
			using (DragItems software = new DragItems())
			{
				// The upgrader's Upgrade message is filled in with values from two places.
				// %ContentDirectory% comes from the package and gives /store/Firmware. %Hostname%
				// becomes ck30-a from the SS_Client Identity group, not radio-a. %Reason% stays
				// escaped as "Ready &amp; waiting". The result is sent with the message's Install
				// action.
				string result = software.ExecuteToolOnItem("Firmware 2", "SS_ClientCORE01");
				Assert.StartsWith("SmartSystem Server sent UPGRADERCORE01", result);
				Assert.Contains("event: WriteToIQueueRequested(<Upgrade><Content>/store/Firmware</Content><Target>ck30-a</Target><Why>Ready &amp; waiting</Why></Upgrade>, UPGRADERCORE01, Install)", server.Events);
			}
		}

		[Fact]
		public void ABackupThroughAFilterToolReturnsItsLaunchLine()
		{
			using (Server server = WithUpgrader())
			using (DragItems software = new DragItems())
			{
				// The Backup message names a Filter, so nothing is sent. The method returns a
				// command line that quotes the filter, gives /path and a message file, then the
				// action, client and unique id.
				string result = software.ExecuteToolOnItem("Backup 1", "SS_ClientCORE01");
				Assert.StartsWith("\"/usr/bin/filter\" /path\"", result);
				Assert.EndsWith("\" /actionBackup /clientUPGRADER /uniqueIdUID", result);
				// The message file is the text after /path" up to the next quote.
				string messageFile = result.Substring(result.IndexOf("/path\"") + 6).Split('"')[0];
				Assert.Contains("<Target>ck30-a</Target>", File.ReadAllText(messageFile));
			}
		}

		[Fact]
		public void ADropThatCannotBeExpandedOrReachTheTargetIsRefused()
		{
			using (Server server = WithUpgrader())
			using (DragItems software = new DragItems())
			using (NetworkDevice device = new NetworkDevice())
			{
				server.WriteFile(@"Software\Broken\ss_info.xml", Store.Software("Broken 1", "Software", "Broken", "Broken"));
				// Reloads the catalogue so that the package just written is known. Its message
				// refers to %Missing%, which the asset message lacks, so expansion fails before
				// anything is sent.
				software.UpdateKnownDragItems();
				Assert.StartsWith("Could not successfully expand:", software.ExecuteToolOnItem("Broken 1", "SS_ClientCORE01"));
				Assert.DoesNotContain("WriteToIQueueRequested", server.Events);

				device.SetStateByQueueName("UPGRADERCORE01", 4);
				Assert.StartsWith("Error: The upgrade component is currently busy", software.ExecuteToolOnItem("Firmware 2", "SS_ClientCORE01"));
				device.SetStateByQueueName("SS_ClientCORE01", 5);
				// The upgrader is still at state 4 here, yet the error names the target. So a
				// disconnected target is checked before a busy upgrader.
				Assert.StartsWith("Error: The target component is currently disconnected", software.ExecuteToolOnItem("Firmware 2", "SS_ClientCORE01"));
			}
		}

		[Fact]
		public void AFolderDropOnSeveralComponentsNeedsALicenseTheServerRefuses()
		{
			using (Server server = WithUpgrader())
			using (DragItems software = new DragItems())
			{
				server.Register("SS_Client", "CORE02", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Warehouse");
				// With a second component registered, the folder drop reaches several components,
				// and it is refused for lack of an ss.autodeploy license.
				Assert.StartsWith("Error: No ss.autodeploy license", software.ExecuteDropOnFolder("Firmware 2", 2));
			}
		}

		[Fact]
		public void SoftwareIsRenamedAndDeleted()
		{
			using (Server server = ToolTests.Catalogued())
			using (DragItems software = new DragItems())
			{
				// The check is by the package's directory name (Fw2), not its display name.
				Assert.True(software.DoesDirectoryExistForNewDragItemName("Fw2"));
				Assert.False(software.DoesDirectoryExistForNewDragItemName("Fw3"));

				// The rename rewrites GuiFileName inside the existing Fw2 directory, and the
				// directory keeps its name.
				software.RenameDragItem("Firmware 2", "Firmware 3");
				Assert.Equal("Firmware", software.GetFamily("Firmware 3"));
				Assert.Contains("<GuiFileName>Firmware 3</GuiFileName>", File.ReadAllText(Path.Combine(server.Folder, "Software/Fw2/ss_info.xml")));
				Assert.Contains("event: DragItemRenamed(Firmware 2, Firmware 3)", server.Events);

				software.DeleteDragItem("Firmware 3");
				Assert.Equal(new string[] { "Backup 1" }, software.GetSoftwareCompatibleWithThisComponentTFM("Terminal", "CK", "CK30"));
				Assert.Contains("event: DragItemDeleted(Firmware 3)", server.Events);

				server.Role("User");
				// A caller in the User role cannot delete a package and gets ApplicationException.
				Assert.Throws<ApplicationException>(() => software.DeleteDragItem("Backup 1"));
			}
		}
	}
}
