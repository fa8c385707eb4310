/*
 * Covers the Licenses component. License records are written and overwritten by UpdateLicense,
 * read back field by field, hidden, and pruned against a list. Drops on a component or a folder
 * report their outcome as a string: empty on success, starting with "Error:" when refused.
 */
using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void LicensesAreAddedUpdatedHiddenAndRemoved()
		{
			using (Server server = new Server())
			using (Licenses licenses = new Licenses())
			{
				licenses.UpdateLicense("ss.backup.d", "1.0", "never", "none", 5, 3, false, "Backup", 1);
				// A second update for the same feature replaces its record instead of adding one.
				// The available count becomes 2 and the description changes, and the change in
				// available count raises LicenseAvailableQuantityChanged.
				licenses.UpdateLicense("ss.backup.d", "1.0", "never", "none", 5, 2, false, "Backups", 2);
				licenses.UpdateLicense("ss.other.t", "2.0", "2027-01-01", "yearly", 1, 1, true, "Other", 1);
				// Each feature appears once, however many times it was updated.
				Assert.Equal(new string[] { "ss.backup.d", "ss.other.t" }, licenses.GetLicenses());
				Assert.Equal(2, licenses.GetAvailableCountForLicense("ss.backup.d"));
				Assert.Equal(5, licenses.GetTotalCountForLicense("ss.backup.d"));
				Assert.Equal(2, licenses.GetStateValueForLicense("ss.backup.d"));
				Assert.Equal("Backups", licenses.GetDescriptionForLicense("ss.backup.d"));
				Assert.Equal("2027-01-01", licenses.GetExpirationForLicense("ss.other.t"));
				Assert.Equal("yearly", licenses.GetMaintenanceStringForLicense("ss.other.t"));
				Assert.Equal("2.0", licenses.GetVersionForLicense("ss.other.t"));
				Assert.True(licenses.IsLicenseHidden("ss.other.t"));
				Assert.Contains("event: LicenseAvailableQuantityChanged(ss.backup.d, 2)", server.Events);

				licenses.SetLicenseHideValue("ss.other.t", false);
				Assert.False(licenses.IsLicenseHidden("ss.other.t"));
				// Features missing from the given list are removed, and the removed one raises
				// LicenseRemoved.
				licenses.RemoveLicensesNotInCurrentList(new string[] { "ss.other.t" });
				Assert.Equal(new string[] { "ss.other.t" }, licenses.GetLicenses());
				Assert.Contains("event: LicenseRemoved(ss.backup.d)", server.Events);
			}
		}

		[Fact]
		public void ALicenseIsDroppedOnAConnectedManagedComponentOnly()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			using (Licenses licenses = new Licenses())
			{
				lan.AddDeviceFromIQ("dev1", 3, 0, "Terminal", "CK", "CK30");
				// A unique ID is set so the drop message below can name the device.
				device.SetUniqueIdByQueueName("dev1", new byte[] { 0x55, 0x49, 0x44 });
				Assert.True(licenses.IsLicenseDropAllowedOnComponent("ss.backup.d", "dev1"));
				// The same feature name without its ".d" suffix is not allowed on the component.
				Assert.False(licenses.IsLicenseDropAllowedOnComponent("ss.backup", "dev1"));
				Assert.Equal("", licenses.DropLicenseOnComponent("ss.backup.d", "dev1"));
				// A successful drop returns an empty string and asks for a LicenseDropped message
				// to be written to the license manager's queue.
				Assert.Contains("event: WriteToIQueueRequested(<LicenseDropped><Feature>ss.backup.d</Feature><DeviceList><UniqueId>UID</UniqueId></DeviceList></LicenseDropped>, SS_LIC_MNGRLOCALHOST, null)", server.Events);

				// In state 5 the same drop is refused because the device counts as disconnected.
				device.SetStateByQueueName("dev1", 5);
				Assert.StartsWith("Error: The target device dev1 is currently disconnected", licenses.DropLicenseOnComponent("ss.backup.d", "dev1"));
			}
		}

		[Fact]
		public void TheLicenseServerRefusesAFolderDrop()
		{
			using (Server server = new Server())
			using (Licenses licenses = new Licenses())
			{
				// A drop on folder 1 is refused with the license server's error.
				Assert.StartsWith("Error: A license for ss.autodeploy is required", licenses.DropLicenseOnFolder("ss.backup.d", 1));
			}
		}
	}
}
