using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class ToolTests
	{
		internal static Server Catalogued()
		{
			Server server = new Server();
			Store.Fill(server);
			using (DeviceTypeSpecificTools tools = new DeviceTypeSpecificTools())
			using (DragItems software = new DragItems())
			{
				tools.UpdateKnownTools();
				software.UpdateKnownDragItems();
			}
			server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Warehouse");
			return server;
		}

		[Fact]
		public void ToolListsFollowTheTargetAndTheCallersRole()
		{
			using (Server server = Catalogued())
			using (DeviceTypeSpecificTools tools = new DeviceTypeSpecificTools())
			{
				Assert.Equal("1.0", tools.GetVersion("Ping"));
				Assert.Equal("Pings a component", tools.GetDescription("Ping"));
				Assert.Equal(new string[] { "Ping", "Refresh", "Properties" }, tools.GetToolsForComponent("SS_ClientCORE01"));
				Assert.Equal(new string[] { "Ping" }, tools.GetToolsForSoftwareUpgrade("Firmware 2"));
				Assert.Equal(new string[] { "Ping" }, tools.GetToolsForLicense("ss.backup.d"));
				Assert.Equal(new string[] { "Ping" }, tools.GetToolsForFolder(1));
				Assert.Contains("Maintenance", tools.GetCategoriesForComponent("SS_ClientCORE01"));
				Assert.Equal(new string[] { "Reset" }, tools.GetToolsForComponentAndCategory("SS_ClientCORE01", "Maintenance"));

				server.Role("User");
				Assert.Empty(tools.GetToolsForComponentAndCategory("SS_ClientCORE01", "Maintenance"));
				Assert.Empty(tools.GetToolsForSoftwareUpgrade("Firmware 2"));
			}
		}

		[Fact]
		public void ALaunchLineIsExpandedWithTheTargetsOwnValues()
		{
			using (Server server = Catalogued())
			using (DeviceTypeSpecificTools tools = new DeviceTypeSpecificTools())
			{
				string arguments;
				Assert.Equal("/usr/bin/ping", tools.GetToolPathAndCommandLineArguments("Ping", "SS_ClientCORE01", out arguments));
				Assert.Equal("-c 1 10.0.0.7 # ss_client", arguments);
				Assert.Equal("/usr/bin/show", tools.GetToolPathAndCommandLineArguments("Ping", "Firmware 2", out arguments));
				Assert.Equal("Firmware 2 from /store/Firmware", arguments);
				Assert.Equal("/usr/bin/lic", tools.GetToolPathAndCommandLineArgumentsForLicense("Ping", "ss.backup.d", out arguments));
				Assert.Equal("--feature ss.backup.d", arguments);
				Assert.Equal("/usr/bin/ping", tools.GetToolPathAndCommandLineArgumentsForFolder("Ping", 2, out arguments));
				Assert.Equal("-c 1 10.0.0.7 # ss_client", arguments);
			}
		}

		[Fact]
		public void AQueueToolSendsItsExpandedMessageToTheComponent()
		{
			using (Server server = Catalogued())
			using (DeviceTypeSpecificTools tools = new DeviceTypeSpecificTools())
			{
				string arguments;
				// Reset is for Administrators only, however its name reaches the server.
				server.Role("User");
				Assert.Equal("", tools.GetToolPathAndCommandLineArguments("Reset", "SS_ClientCORE01", out arguments));
				Assert.StartsWith("Error: User does not have permission", arguments);
				Assert.DoesNotContain("WriteToIQueueRequested", server.Events);

				server.Role("Administrator");
				Assert.Equal("", tools.GetToolPathAndCommandLineArguments("Reset", "SS_ClientCORE01", out arguments));
				Assert.Contains("event: WriteToIQueueRequested(<Reset Host=\"radio-a\" Reason=\"Ready &amp; waiting\"/>, SS_ClientCORE01, null)", server.Events);

				tools.GetToolPathAndCommandLineArguments("Refresh", "SS_ClientCORE01", out arguments);
				Assert.Contains("event: WriteToIQueueRequested(Refresh, SS_ClientCORE01, null)", server.Events);
			}
		}

		[Fact]
		public void AFolderToolForSeveralComponentsNeedsALicenseTheServerRefuses()
		{
			using (Server server = Catalogued())
			using (DeviceTypeSpecificTools tools = new DeviceTypeSpecificTools())
			{
				server.Register("SS_Client", "CORE02", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Warehouse");
				string commandLine;
				Assert.Equal("", tools.GetToolPathAndCommandLineArgumentsForFolder("Ping", 2, out commandLine));
				Assert.StartsWith("Error: No ss.autodeploy license is available.", commandLine);
			}
		}
	}
}
