/*
 * Checks the component catalogue on a server seeded by Store.Fill. Definition files, the icon
 * inventory and registered devices feed OidToDeviceType and DiagnosticInfo, and each catalogue is
 * read back only after its Update call has rebuilt it from the server's current state.
 */
using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class ComponentTypeTests
	{
		[Fact]
		public void TheComponentCatalogueIsBuiltFromDefinitionsIconsAndKnownDevices()
		{
			using (Server server = new Server())
			using (OidToDeviceType types = new OidToDeviceType())
			{
				Store.Fill(server);
				// A definition with a wildcard model, written after the store is filled, so the
				// CK31 device registered next has an entry to fall back on.
				server.WriteFile(@"Components\CKAny\ss_info.xml", "<ComponentDefinition><Type>Terminal</Type><Family>CK</Family><Model>*</Model><GuiModel>CK Computer</GuiModel><IriOn>ck-on.ico</IriOn></ComponentDefinition>");
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK31", 3, Store.HandheldAsset, "Warehouse");
				// Called only after the file is written and the device registered, so the
				// assertions below see both.
				types.UpdateKnownDevices();

				// GetDeviceType gives 0 for a catalogued type and -1 for one the catalogue does
				// not hold.
				Assert.Equal(0, types.GetDeviceType("Terminal"));
				Assert.Equal(-1, types.GetDeviceType("Scanner"));
				Assert.Contains("<GuiModel>CK30 Handheld Computer</GuiModel>", types.GetComponentXmlString("Terminal", "CK", "CK30"));
				// A device of a type known only by its wildcard entry is catalogued with its asset message.
				Assert.Equal(Store.HandheldAsset, types.GetComponentXmlString("Terminal", "CK", "CK31"));
				Assert.Equal(6, types.GetKnownDevices().Length);
				// A type known only from the icon inventory has no definition.
				Assert.Null(types.GetComponentXmlString("Printer", "PM", "PM4i"));

				// The single key fills ten out values, and icon paths come back as full paths
				// under the server folder's Icons directory.
				string type, family, model, iconOn, iconBlink, iconOff, iconDisc, modelDisplay, categoryDisplay, iconBusy;
				types.GetKnownDeviceAttributesByTfm2("B4E153797A09441CB21ACAB11984D6716864257B", out type, out family, out model, out iconOn,
					out iconBlink, out iconOff, out iconDisc, out modelDisplay, out categoryDisplay, out iconBusy);
				Assert.Equal("Printer/PM/PM4i", type + "/" + family + "/" + model);
				Assert.Equal(server.Folder + @"\Icons\p-on.ico", iconOn);
				Assert.Equal(server.Folder + @"\Icons\p-busy.ico", iconBusy);
				Assert.Equal("PM4i Printer", modelDisplay);
				Assert.Equal("Printers", categoryDisplay);
				// The inventory's attributes may also be written in the documented camel case.
				Assert.Equal("PX4i Printer", server.Sql("SELECT ModelString FROM OidToDeviceType WHERE UidModel = 'PX4i'"));
			}
		}

		[Fact]
		public void DiagnosticsAreCataloguedFromTheStore()
		{
			using (Server server = new Server())
			using (DiagnosticInfo diagnostics = new DiagnosticInfo())
			{
				Store.Fill(server);
				server.Register("SS_Client", "CORE01", "Terminal", "CK", "CK30", 3, Store.HandheldAsset, "Warehouse");
				diagnostics.UpdateKnownDiagnostics();
				// The diagnostic is looked up by the name the registration produces: the client
				// name followed by the host, "SS_Client" + "CORE01".
				Assert.Equal(server.Folder + @"\Diagnostics\ready.htm", diagnostics.GetDiagnosticPath("SS_ClientCORE01"));
			}
		}
	}
}
