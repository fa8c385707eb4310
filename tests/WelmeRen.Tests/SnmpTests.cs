/*
 * Checks the SNMP readers against an agent on the loopback address, and how discovery stores what
 * they read. The readers need no Server, while the discovery tests write to a database and so make
 * one. Both an address that does not answer and a community the agent refuses end in
 * SnmpException.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace WelmeRen.Tests
{
	/// <summary>
	/// Against the device stand-in: snmpd on 127.0.0.1 with stubs/snmpd/snmpd.conf, which
	/// .ci/run starts. Nothing answers on 127.0.0.2.
	/// </summary>
	public class SnmpTests
	{
		[Fact]
		public void TheReadersReturnTheAgentsValues()
		{
			using (Mib2SystemData system = new Mib2SystemData())
			using (ManagedDeviceMIBData managed = new ManagedDeviceMIBData())
			using (SlmMibData slm = new SlmMibData())
			using (DHCPTable dhcp = new DHCPTable())
			{
				string[] group = system.GetSystemGroupInfo("127.0.0.1", "public");
				// Index 2 of the system group is not compared; indexes 0, 1 and 3 to 5 are.
				Assert.Equal(new string[] { "CK30 Handheld Computer", "1.3.6.1.4.1.1963.1.30" }, new string[] { group[0], group[1] });
				Assert.Equal(new string[] { "it@example.com", "ck30-a", "Warehouse" }, new string[] { group[3], group[4], group[5] });

				ItcManagedMibData device = managed.GetManagedDeviceInfo("127.0.0.1", "public");
				// The five fields are joined with "/" so that a single assertion covers all of
				// them.
				Assert.Equal("CK30/HW 3.1/FW 2.40/WinCE/5.0", device.HardwareModel + "/" + device.HardwareVersion + "/" + device.FirmwareVersion + "/" + device.OSName + "/" + device.OSVersion);

				SlmData state = slm.GetSlmData("127.0.0.1", "public");
				Assert.Equal("1.2", state.slmVersion);
				Assert.Equal(1, state.slmUptimePolicy);
				Assert.Equal(4200, state.slmStateChangeTick);
				Assert.Equal(4, state.slmNewState);
				Assert.Equal("Printing", state.slmStateChangeReason);
				// The uptime grows while the agent runs, so it is only checked to be positive.
				Assert.True(state.slmUpTime > 0);

				int count;
				// The lease count comes back through the out parameter and also as
				// AvailableIPAddressCount. Index 1 is the second of the 2 leases.
				DhcpEntries[] leases = dhcp.GetAddressAndCount("127.0.0.1", "public", out count);
				Assert.Equal(2, count);
				Assert.Equal(2, dhcp.AvailableIPAddressCount);
				Assert.Equal("127.0.0.22", leases[1].IPAddress);
				Assert.Equal(new byte[] { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x22 }, leases[1].MacAddress);
			}
		}

		[Fact]
		public void ADeviceThatDoesNotAnswerEndsInSnmpException()
		{
			using (Mib2SystemData system = new Mib2SystemData())
			using (SlmMibData slm = new SlmMibData())
			{
				Assert.Throws<SnmpException>(() => system.GetSystemGroupInfo("127.0.0.2", "public"));
				// The agent does not answer a community it does not know.
				Assert.Throws<SnmpException>(() => slm.GetSlmData("127.0.0.1", "unknown"));
			}
		}

		[Fact]
		public void DiscoveringADeviceStoresItsValuesAndStateAndRunsThePostDiscoverProgram()
		{
			using (Server server = new Server())
			using (GlobalConfiguration settings = new GlobalConfiguration())
			using (APWizardDiscovery discovery = new APWizardDiscovery())
			using (NetworkDevice device = new NetworkDevice())
			{
				string marker = Path.Combine(server.Folder, "discovered.txt");
				// The script writes its arguments to discovered.txt. It has to be made executable
				// before discovery can run it by the bare name set below.
				server.WriteFile("after.sh", "#!/bin/sh\necho \"$@\" > " + marker + "\n");
				System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(server.Folder, "after.sh")).WaitForExit();
				settings.PostDiscoverProgram = "after.sh";

				discovery.DiscoverDevice("127.0.0.1");
				Assert.Equal("FW 2.40", device.GetFirmwareVersion("127.0.0.1"));
				Assert.Equal("HW 3.1", device.GetHardwareVersion("127.0.0.1"));
				Assert.Equal("WinCE", device.GetOSName("127.0.0.1"));
				Assert.Equal("5.0", device.GetOSVersion("127.0.0.1"));
				Assert.Equal(4, device.GetState("127.0.0.1"));
				Assert.Equal("Printing", device.GetStatus("127.0.0.1"));
				Assert.Contains("event: StateChanged(127.0.0.1, 4, Printing, -1, ", server.Events);
				// The program runs apart from the test, so the test polls for its output for up to
				// 50 × 100 ms, which is 5 seconds.
				for (int i = 0; i < 50 && !File.Exists(marker); i++)
				{
					Thread.Sleep(100);
				}
				// The program gets -1, the value also shown after the reason in the StateChanged
				// event above, followed by the device's address.
				Assert.Equal("-1 127.0.0.1", File.ReadAllText(marker).Trim());

				bool changed;
				// A second poll that finds the same state reports no change.
				device.UpdateDeviceStatus("127.0.0.1", true, out changed);
				Assert.False(changed);
			}
		}

		[Fact]
		public void DiscoveringADhcpServerStoresItsLeasesMacAddresses()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			using (APWizardDiscovery discovery = new APWizardDiscovery())
			using (NetworkDevice device = new NetworkDevice())
			{
				lan.AddDevice(1, "127.0.0.1");
				device.SetDeviceType("127.0.0.1", 2);
				lan.AddDevice(1, "127.0.0.21");
				lan.AddDevice(1, "127.0.0.22");

				discovery.DiscoverDevices();
				Assert.Equal(new byte[] { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x21 }, device.GetMacAddress("127.0.0.21"));
				Assert.Equal(new byte[] { 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x22 }, device.GetMacAddress("127.0.0.22"));
				// The leases' own addresses do not answer, so they are disconnected.
				Assert.Equal(5, device.GetState("127.0.0.21"));
				Assert.Equal(4, device.GetState("127.0.0.1"));
			}
		}
	}
}
