/*
 * Writes a fixed set of store definitions under a Server's root folder for the tests to read.
 * These are tools, software packages, component definitions, an icon inventory and a diagnostic.
 * All paths go through Server.WriteFile, so Fill needs the Server it writes into to exist first.
 */
using System;

namespace WelmeRen.Tests
{
	/// <summary>
	/// A small software store of the test's own: a tool, a software package, the definitions of
	/// a handheld and of the component that upgrades it, the icon inventory and a diagnostic.
	/// </summary>
	public static class Store
	{
		/// <summary>
		/// The asset message holds two Hostname fields: ck30-a in the SS_Client Identity group and
		/// radio-a under Communications. A path placeholder such as %Communications\Hostname%
		/// selects the second. The &amp; in the reason is escaped so that the message stays
		/// well-formed XML.
		/// </summary>
		public const string HandheldAsset = "<AssetMessage><Subsystem Name=\"SS_Client\"><Group Name=\"Identity\"><Field Name=\"Hostname\">ck30-a</Field></Group></Subsystem>"
			+ "<Subsystem Name=\"Communications\"><Field Name=\"IP Address\">10.0.0.7</Field><Field Name=\"Hostname\">radio-a</Field></Subsystem>"
			+ "<Group Name=\"Ready-to-Work\"><Field Name=\"State\">3</Field><Field Name=\"Reason\">Ready &amp; waiting</Field></Group></AssetMessage>";

		/// <summary>
		/// The definition of a software package for the handheld, sent by the upgrader as the
		/// component definition's message of the given name.
		/// </summary>
		public static string Software(string name, string type, string family, string messageName)
		{
			// The name is used for both the display name and the description. The family gives the
			// content directory, so a family of "Firmware" yields /store/Firmware. messageName
			// picks which upgrader message a drop sends.
			return "<SoftwareDefinition><GuiFileName>" + name + "</GuiFileName><GuiDescription>" + name + " for the CK30</GuiDescription><GuiFileVersion>2.0</GuiFileVersion>"
				+ "<ContentDirectory>/store/" + family + "</ContentDirectory><FileIcon>fw.ico</FileIcon><Type>" + type + "</Type><Family>" + family + "</Family><Model>CK30</Model>"
				+ "<SupportedComponents><Component Type=\"Terminal\" Family=\"CK\" Model=\"CK30\"><DropToolIQId>UPGRADER</DropToolIQId><MessageName>" + messageName
				+ "</MessageName></Component></SupportedComponents></SoftwareDefinition>";
		}

		public static void Fill(Server server)
		{
			// Ping's Model "*" entries cover any model of that type and family. Placeholders such
			// as %IP Address% and %DeviceName% are filled per component, and FolderSupport repeats
			// the Device line for each component in a folder.
			server.WriteFile(@"Tools\Ping\ss_info.xml", "<IntermecTool><ToolName>Ping</ToolName><Description>Pings a component</Description><Version>1.0</Version><MinimumRole>User</MinimumRole>"
				+ "<SupportedComponents><Component Type=\"Terminal\" Family=\"CK\" Model=\"*\"><ToolPath>/usr/bin/ping</ToolPath><CmdLineParameters>-c 1 %IP Address% # %DeviceName%</CmdLineParameters></Component>"
				+ "<Component Type=\"License\" Family=\"*\" Model=\"*\"><ToolPath>/usr/bin/lic</ToolPath><CmdLineParameters>--feature %license%</CmdLineParameters></Component>"
				+ "<Component Type=\"Software\" Family=\"Firmware\" Model=\"*\"><ToolPath>/usr/bin/show</ToolPath><CmdLineParameters>%GuiFileName% from %ContentDirectory%</CmdLineParameters></Component></SupportedComponents>"
				+ "<FolderSupport><ToolPath>/usr/bin/pingall</ToolPath><DeviceList><Device Address=\"%IP Address%\" Name=\"%SS_Client\\Identity\\Hostname%\"/></DeviceList></FolderSupport></IntermecTool>");
			// The parameters are escaped XML, so once unescaped they form a message, and the
			// ToolPath "IQueue" stands where the other tools give a program path.
			server.WriteFile(@"Tools\Reset\ss_info.xml", "<IntermecTool><ToolName>Reset</ToolName><Description>Resets a component</Description><Version>1.0</Version><MinimumRole>Administrator</MinimumRole>"
				+ "<Category>Maintenance</Category><SupportedComponents><Component Type=\"Terminal\" Family=\"CK\" Model=\"CK30\"><ToolPath>IQueue</ToolPath>"
				+ "<CmdLineParameters>&lt;Reset Host=\"%Communications\\Hostname%\" Reason=\"%Reason%\"/&gt;</CmdLineParameters></Component></SupportedComponents></IntermecTool>");
			server.WriteFile(@"Software\Fw2\ss_info.xml", Software("Firmware 2", "Software", "Firmware", "Upgrade"));
			server.WriteFile(@"Components\CK30\ss_info.xml", "<ComponentDefinition><Type>Terminal</Type><Family>CK</Family><Model>CK30</Model><GuiModel>CK30 Handheld Computer</GuiModel>"
				+ "<GuiCategory>Handhelds</GuiCategory><IriOn>on.ico</IriOn><IriBlink>blink.ico</IriBlink><IriOff>off.ico</IriOff><Disconnected>disc.ico</Disconnected><IriBusy>busy.ico</IriBusy></ComponentDefinition>");
			// Three messages are defined. Upgrade is sent with the Install action. Backup names a
			// Filter program. Broken refers to a placeholder that no asset message here provides.
			server.WriteFile(@"Components\Upgrader\ss_info.xml", "<ComponentDefinition><Type>Service</Type><Family>Upgrade</Family><Model>Upgrader</Model>"
				+ "<Message Name=\"Upgrade\" Action=\"Install\"><Upgrade><Content>%ContentDirectory%</Content><Target>%Hostname%</Target><Why>%Reason%</Why></Upgrade></Message>"
				+ "<Message Name=\"Backup\" Action=\"Backup\" Filter=\"/usr/bin/filter\"><Backup><Target>%Hostname%</Target></Backup></Message>"
				+ "<Message Name=\"Broken\" Action=\"Install\"><Upgrade><Target>%Missing%</Target></Upgrade></Message></ComponentDefinition>");
			server.WriteFile(@"Software\Backup\ss_info.xml", Software("Backup 1", "Package", "Backup", "Backup"));
			// The two entries spell their attribute names in different cases: all lower case in
			// the first, camel case in the second.
			server.WriteFile(@"Icons\SS_INFO.XML", "<component_definitions><component type=\"Printer\" family=\"PM\" model=\"PM4i\" guimodel=\"PM4i Printer\" guicategory=\"Printers\" "
				+ "iconon=\"p-on.ico\" iconblink=\"p-blink.ico\" iconoff=\"p-off.ico\" icondisconnected=\"p-disc.ico\" iconbusy=\"p-busy.ico\"/><component type=\"Printer\" family=\"PX\" model=\"PX4i\" "
				+ "guiModel=\"PX4i Printer\" guiCategory=\"Printers\" iconOn=\"x-on.ico\" iconBlink=\"x-blink.ico\" iconOff=\"x-off.ico\" iconDisconnected=\"x-disc.ico\" iconBusy=\"x-busy.ico\"/></component_definitions>");
			// For any CK terminal model, the reason Ready maps to the page ready.htm.
			server.WriteFile(@"Diagnostics\Battery\ss_diag.xml", "<Diagnostics><Diagnostic Type=\"Terminal\" Family=\"CK\" Model=\"*\"><SupportedReason><Reason>Ready</Reason>"
				+ "<File>ready.htm</File></SupportedReason></Diagnostic></Diagnostics>");
		}
	}
}
