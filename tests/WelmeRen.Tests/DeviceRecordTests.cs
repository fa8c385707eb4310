/*
 * Exercises device records through Lan and NetworkDevice on one Server. Devices are added by
 * address or from the queue, their attributes are written and read back, a record is moved to a
 * new address by its unique ID, and adding past 256 managed devices is refused.
 */
using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class DeviceRecordTests
	{
		[Fact]
		public void DevicesAddedByAddressAreKnownByIt()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			{
				lan.AddDevice(1, "10.0.0.5");
				Assert.Equal(new string[] { "10.0.0.5" }, lan.GetDeviceList(1));
				// A device that has only just been added reads state 2 and type -1, because
				// nothing has set either yet.
				Assert.Equal(2, device.GetState("10.0.0.5"));
				Assert.Equal(-1, device.GetDeviceType("10.0.0.5"));

				device.SetName("10.0.0.5", "printer");
				device.SetDescription("10.0.0.5", "second floor");
				device.SetMacAddress("10.0.0.5", new byte[] { 0, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e });
				device.SetReadCommunityString("10.0.0.5", "secret");
				device.SetWriteCommunityString("10.0.0.5", "secret2");
				device.SetUniqueID("10.0.0.5", new byte[] { 0x41, 0x42 });
				device.UpdateIPAddress(new byte[] { 0x41, 0x42 }, "10.0.0.6");

				Assert.Equal("printer", device.GetName("10.0.0.6"));
				Assert.Equal("second floor", device.GetDescription("10.0.0.6"));
				Assert.Equal(new byte[] { 0, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e }, device.GetMacAddress("10.0.0.6"));
				Assert.Equal("secret", device.GetReadCommunityString("10.0.0.6"));
				Assert.Equal("secret2", device.GetWriteCommunityString("10.0.0.6"));
				// The event carries the old address and the MAC bytes as upper-case hex pairs
				// joined by colons: 0x1a becomes 1A.
				Assert.Contains("event: DeviceMacAddressChanged(10.0.0.5, 00:1A:2B:3C:4D:5E)", server.Events);

				lan.RemoveDevice(1, "10.0.0.5");
				// Once the folder's last device is removed, GetDeviceList returns null, not an
				// empty array.
				Assert.Null(lan.GetDeviceList(1));
			}
		}

		[Fact]
		public void DevicesFromTheQueueGoToTheRootFolderAndAreReadByQueueName()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			{
				// A device from the queue lands in folder 1, the root, and is listed by its queue
				// name.
				lan.AddDeviceFromIQ("CORE01SS_Client", 3, 0, "Terminal", "CK", "CK30");
				Assert.Equal(new string[] { "CORE01SS_Client" }, lan.GetDeviceList(1));
				Assert.Equal("Terminal", device.GetUidTypeByQueueName("CORE01SS_Client"));
				Assert.Equal(3, device.GetStateByQueueName("CORE01SS_Client"));

				device.SetFirmwareVersionByQueueName("CORE01SS_Client", "2.1");
				device.SetReasonByQueueName("CORE01SS_Client", "Ready");
				Assert.Equal("2.1", device.GetFirmwareVersionByQueueName("CORE01SS_Client"));
				Assert.Equal("Ready", device.GetReasonByQueueName("CORE01SS_Client"));
				// A queue name with no record reads state 2 rather than throwing.
				Assert.Equal(2, device.GetStateByQueueName("unknown"));
			}
		}

		[Fact]
		public void NoMoreThan256ManagedDevicesAreAdded()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			{
				// Inserts 256 rows, q1 to q256, straight through SQL. The add below would then be
				// the 257th managed device and must be refused.
				server.Sql("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 256) "
					+ "INSERT INTO NetworkDevices (LanID, QueueName, DeviceType) SELECT 1, 'q' || i, 0 FROM n");
				InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => lan.AddDevice(1, "10.0.0.5"));
				Assert.Equal("This product is limited to 256 managed devices.", refused.Message);
			}
		}
	}
}
