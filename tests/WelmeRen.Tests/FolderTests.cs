/*
 * Exercises the folder tree through LanEnumeration and Lan against one Server. Folders are created
 * under folder 1, the root, then renamed, moved and deleted. Their communities and remote flag are
 * stored per folder, and a folder's state is derived from the devices and subfolders it contains.
 * After each change the events the server recorded are checked.
 */
using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class FolderTests
	{
		[Fact]
		public void FoldersAreAddedFoundRenamedMovedAndDeleted()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			{
				int site = lans.AddLan("Site", "public", "private", 1);
				int other = lans.AddFolderSpecifyingWhetherRemote("Other", "public", "private", 1, true);
				// LanList starts with root folder 1, followed by new folders in the order they
				// were created.
				Assert.Equal(new int[] { 1, site, other }, lans.LanList);
				Assert.Equal(site, lans.GetLanByName("Site", 1));
				// A name not found under the given parent gives -1.
				Assert.Equal(-1, lans.GetLanByName("Missing", 1));

				lan.SetName(site, "Renamed");
				Assert.Equal("Renamed", lan.GetName(site));
				Assert.Contains("event: FolderRenamed(Renamed, " + site + ", 1)", server.Events);

				lans.MoveLan(site, other);
				Assert.Equal(other, lan.GetParentLanID(site));
				Assert.Equal(new int[] { site }, lans.GetSubLans(other));
				Assert.Contains("event: FolderMoved(" + site + ", 1, " + other + ")", server.Events);
				// Moving a folder into its own subfolder throws, and the folder's parent stays
				// unchanged.
				Assert.Throws<InvalidOperationException>(() => lans.MoveLan(other, site));
				Assert.Equal(1, lan.GetParentLanID(other));

				lan.AddDevice(site, "10.0.0.5");
				// Deleting the outer folder also removes its subfolder and the device in it, which
				// raises DeviceRemoved with the subfolder's ID.
				lans.DeleteLan(other);
				Assert.Equal(new int[] { 1 }, lans.LanList);
				Assert.Null(lan.GetDeviceList(site));
				Assert.Contains("event: DeviceRemoved(10.0.0.5, " + site + ")", server.Events);
			}
		}

		[Fact]
		public void CommunitiesAndTheRemoteFlagAreKeptPerFolder()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			{
				int site = lans.AddFolderSpecifyingWhetherRemote("Site", "read", "write", 1, true);
				Assert.Equal("read", lan.GetDefaultReadCommunity(site));
				Assert.Equal("write", lan.GetDefaultWriteCommunity(site));
				Assert.True(lan.IsRemoteFolder(site));

				lan.SetDefaultReadCommunity(site, "r2");
				lan.SetDefaultWriteCommunity(site, "w2");
				// The remote flag can be changed after creation, while AddLan creates a folder
				// that is not remote.
				lan.SetRemoteFolderBool(site, false);
				Assert.Equal("r2", lan.GetDefaultReadCommunity(site));
				Assert.Equal("w2", lan.GetDefaultWriteCommunity(site));
				Assert.False(lan.IsRemoteFolder(site));
				Assert.False(lan.IsRemoteFolder(lans.AddLan("Local", "r", "w", 1)));

				// Null communities are stored and read back as null.
				int site2 = lans.AddLan("NoCommunities", null, null, 1);
				Assert.Null(lan.GetDefaultReadCommunity(site2));
				Assert.Null(lan.GetDefaultWriteCommunity(site2));
			}
		}

		[Fact]
		public void AFolderStateIsTheWorstStateOfItsDevicesAndSubFolders()
		{
			using (Server server = new Server())
			using (LanEnumeration lans = new LanEnumeration())
			using (Lan lan = new Lan())
			{
				int site = lans.AddLan("Site", "r", "w", 1);
				int sub = lans.AddLan("Sub", "r", "w", site);
				// A folder with no devices reads state 3.
				Assert.Equal(3, lan.GetLanState(site));

				lan.AddDeviceFromIQ("dev1", 4, 0, "T", "F", "M");
				using (NetworkDevice device = new NetworkDevice())
				{
					device.SetLanIdByQueueName("dev1", sub);
				}
				// A lower number counts as worse. State 4 in the subfolder leaves the site at 3,
				// while the state-2 device below pulls both the subfolder and the site down to 2.
				Assert.Equal(3, lan.GetLanState(site));

				lan.AddDeviceFromIQ("dev2", 2, 0, "T", "F", "M");
				using (NetworkDevice device = new NetworkDevice())
				{
					device.SetLanIdByQueueName("dev2", sub);
				}
				Assert.Equal(2, lan.GetLanState(sub));
				Assert.Equal(2, lan.GetLanState(site));
				// BlueLightStatus also reads 2 once a device in state 2 exists.
				Assert.Equal(2, lans.BlueLightStatus);
			}
		}
	}
}
