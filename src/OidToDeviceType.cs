/*
 * Builds and queries a table that maps a device identity (text type, family and model) to a
 * numeric type code, a per-code sequence number, icon file paths, display strings and an XML
 * description, keyed by an uppercase hex SHA-1 of the joined identity. The class runs as a pooled
 * COM+ component whose connection string arrives through Construct, and every public method except
 * the two that always throw first checks that Construct has run. UpdateKnownDevices rebuilds the
 * table in a fixed order. It deletes every row, inserts one row per component info file, then
 * inserts or updates rows from the icon inventory file. Last, it adds each discovered network
 * device that has no exact row by copying attributes from the most specific wildcard row. The
 * remaining public methods read the finished table by text type, by hash key or by exact identity.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using System.Collections;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml;

using Microsoft.ApplicationBlocks.Data;
using System.ServiceProcess;
using System.Diagnostics;
using System.Xml.Xsl;
using System.Xml.XPath;
using SmartSystemXmlTool;
using Microsoft.Win32;

namespace WelmeRen
{
    /// <summary>
    /// COM+ settings: instances are drawn from a pool of five to ten and are deactivated when an
    /// [AutoComplete] method returns. Each instance receives the Default string below through
    /// Construct unless the catalog supplies a different construction string.
    /// </summary>
    [Guid("D60E69A0-2E5E-35F5-984A-9FAE5AED0261")]
    [ClassInterface(ClassInterfaceType.None)]
    [EventTrackingEnabled(true)]
    [JustInTimeActivation(true)]
    [ObjectPooling(MinPoolSize=5, MaxPoolSize=10)]
    [SecurityRole("Administrator")]
    [SecurityRole("Manager")]
    [SecurityRole("User")]
    [ConstructionEnabled(
         Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
    public class OidToDeviceType : ServicedComponent, IOidToDeviceType, IKnownDeviceTypes
    {
        /// <summary>
        /// Numeric codes stored in the Type column. getTypeValue maps "Terminal", "AccessPoint" and
        /// "Printer" to 0, 2 and 3, and any other text to DevTypeOther (4).
        /// </summary>
        const int DevTypeTerminal = 0;
        const int DevTypeAccessPoint = 2;
        const int DevTypePrinter = 3;
        const int DevTypeOther = 4;

        /// <summary>
        /// Path below the local machine hive whose RootPath value is the folder prefix. The code
        /// appends "Components" and "Icons\\" directly, so RootPath must end with a backslash:
        /// "D:\Root\" gives "D:\Root\Components", while "D:\Root" would give "D:\RootComponents".
        /// </summary>
        private const string REGISTRY_KEY_SOFTWARE_STORE = "Software\\Intermec\\SmartSystem\\Server\\Software Store";

        /// <summary>
        /// Set only by Construct. m_bConstructed stays false until then, and the guarded methods
        /// throw InvalidOperationException rather than open a connection with a null string.
        /// </summary>
        private string m_sConnectString;
        private bool m_bConstructed = false;


        public OidToDeviceType ()
        {
        }


        /// <summary>
        /// COM+ calls this with the construction string when the object is created, before any
        /// client call reaches it, so the connection string is in place for every method below.
        /// </summary>
        protected override void Construct (string s)
        {
            m_sConnectString = s;
            m_bConstructed = true;
        }


        /// <summary>
        /// Returns the numeric Type for a text UidType, or -1 when no row has the UidType, the
        /// query fails with a SqlException or the scalar cannot be cast to int.
        /// </summary>
        [AutoComplete]
		public int GetDeviceType (
			string uidType)
        {
            // -1 is the result for every failure path. It also replaces a null scalar through the
            // ?? below.
            int deviceType = -1;

            if (!m_bConstructed)
            {
                throw new System.InvalidOperationException ("Object not constructed");
            }

            // Trimming comes before the emptiness check, so a whitespace-only argument is
            // rejected, and " Printer " is looked up as "Printer". A null argument throws
            // NullReferenceException here, before any database work.
            uidType = uidType.Trim ();
            if (uidType.Length == 0)
            {
                throw new ArgumentException ("uidType cannot be empty");
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[]  myParms = new SqlParameter[1];
                    myParms[0] = new SqlParameter("@uidType", uidType);

                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches; in the null case ?? substitutes the boxed -1. When several rows
                    // share the UidType, such as printers with different models, the Type of
                    // whichever row comes first is returned.
                    deviceType = (int) (SqlHelper.ExecuteScalar (conn,
                        CommandType.Text,
                        "SELECT Type FROM OidToDeviceType where UidType = @uidType",
                        myParms) ?? deviceType);
                }
            }
            catch (SqlException)
            {
                return deviceType;
            }
            catch (InvalidCastException)
            {
                return deviceType;
            }

            return deviceType;
        }

        [AutoComplete]
        public void GetKnownDeviceAttributesByTfm (
            string tfmHash,
            out string type,
            out string family,
            out string model,
            out string iconOn,
            out string iconBlink,
            out string iconOff,
            out string iconDisc,
            out string modelDisplayString,
            out string categoryDisplayString)
        {

            // Both out-parameter lists go unassigned because the method always logs an Error entry
            // and throws, so no caller of this signature can complete.
            const string msg = "GetKnownDeviceAttributesByTfm should no longer be used.  Use GetKnownDeviceAttributesByTfm2 instead.";
            Notify.writeEntryToLog( msg, EventLogEntryType.Error );
            throw new ApplicationException( msg );
        }

        [AutoComplete]
        public void GetKnownDeviceAttributesByTfm2 (
            string tfmHash,
            out string type,
            out string family,
            out string model,
            out string iconOn,
            out string iconBlink,
            out string iconOff,
            out string iconDisc,
            out string modelDisplayString,
            out string categoryDisplayString,
            out string iconBusy)
        {
			// These defaults are what the caller receives when no row has the hash or when any
			// step fails. Every failure is caught and logged below, so the method itself never
			// throws.
			type	= "Unknown";
            family = "Unknown";
            model = "Unknown";
            iconOn = "";
            iconBlink = "";
            iconOff = "";
            iconDisc = "";
            modelDisplayString = "Unknown Component";
            categoryDisplayString = "Other";
            iconBusy = "";

            SqlDataReader rdr = null;

            try
            {
                // This check sits inside the try. An unconstructed object therefore logs a Warning
                // and returns the defaults above, with the icons still "" because the throw comes
                // before they are nulled.
                if (!m_bConstructed)
                {
                    throw new System.InvalidOperationException ("Object not constructed");
                }

                // After construction is confirmed, the icons start as null rather than "". A
                // missing row and a NULL icon column both reach the caller as null, while an empty
                // stored string comes back as "".
                iconOn = null;
                iconBlink = null;
                iconOff = null;
                iconDisc = null;

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[]  myParms = new SqlParameter[1];
                    myParms[0] = new SqlParameter("@oid", tfmHash);

				//IF THE ORDER OF THE RETURN FIELDS IS CHANGED, BADNESS WILL RESULT
                    rdr = SqlHelper.ExecuteReader (conn, CommandType.Text,
					    "SELECT UidType, UidFamily, UidModel, IconOn, IconBlink, IconOff, IconDisconnected, ModelString, CategoryString, IconBusy " +
                        "FROM OidToDeviceType " +
                        "WHERE Oid = @oid",
                        myParms);

                    // Only the first row is read. If two info files describe the same identity,
                    // two rows share this Oid, and the first one returned wins.
                    if (rdr.Read())
                    {
                        // The first three columns are read without a null test. A NULL in any of
                        // them throws on .Value, the catch logs a Warning, and outputs assigned
                        // before the failing column keep their new values. For example, a NULL
                        // family still returns the real type with family and model left as
                        // "Unknown".
                        type = rdr.GetSqlString(0).Value;
                        family = rdr.GetSqlString(1).Value;
                        model = rdr.GetSqlString(2).Value;

                        SqlString nextValue = rdr.GetSqlString(3);
                        if (!nextValue.IsNull)
                        {
                            iconOn = nextValue.Value;
                        }

                        nextValue = rdr.GetSqlString(4);
                        if (!nextValue.IsNull)
                        {
                            iconBlink = nextValue.Value;
                        }

                        nextValue = rdr.GetSqlString(5);
                        if (!nextValue.IsNull)
                        {
                            iconOff = nextValue.Value;
                        }

                        nextValue = rdr.GetSqlString(6);
                        if (!nextValue.IsNull)
                        {
                            iconDisc = nextValue.Value;
                        }

                        nextValue = rdr.GetSqlString(7);
                        // A NULL ModelString or CategoryString leaves "Unknown Component" or
                        // "Other" in place, whereas a NULL icon leaves null.
                        if (!nextValue.IsNull)
                        {
                            modelDisplayString = nextValue.Value;
                        }

                        nextValue = rdr.GetSqlString(8);
                        if (!nextValue.IsNull)
                        {
                            categoryDisplayString = nextValue.Value;
                        }
                        nextValue = rdr.GetSqlString(9);
                        if (!nextValue.IsNull)
                        {
                            iconBusy = nextValue.Value;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // The message carries the hash and the full exception text. Nothing propagates to
                // the caller, which cannot tell a failure from a missing row.
                Notify.writeEntryToLog( "Could not get component attributes for " + tfmHash + "\n" + ex,
                    EventLogEntryType.Warning );
			}
            finally
            {
                // The reader is closed here on every path, including after an exception. The
                // connection itself is disposed when the using block exits.
                if (rdr != null)
                {
                    rdr.Close();
                }
            }
        }


        [AutoComplete]
        public void GetKnownDeviceAttributes (
            string oid,
            out int majorDeviceType,
            out int minorDeviceType,
            out string iconOn,
            out string iconBlink,
            out string iconOff,
            out string iconDisc)
        {

			// Always throws after logging an Error entry. None of its out parameters is ever
			// assigned.
			const string msg = "GetKnownDeviceAttributes should no longer be used.";
            Notify.writeEntryToLog( msg, EventLogEntryType.Error );
            throw new ApplicationException( msg );
        }


        [AutoComplete]
        public void UpdateKnownDevices ()
        {
            //	Delete any information that we were able to derive
            //	from additional information supplied by software providers.  Why?
            //	Because maybe they deleted something which is now not present.
            //	Algorithm:
            //		For each original info file
            //			Attempt to interpret and determine it is valid information
            //			If yes, store the data in the database
            //		For each discovered network device
            //			Add/update the database as appropriate

            if (!m_bConstructed)
            {
                throw new System.InvalidOperationException ("Object not constructed");
            }

            try
            {
                using (SqlConnection cn = new SqlConnection(m_sConnectString))
                {
                    // Every row is removed first, so rows from earlier runs whose info files or
                    // devices are gone do not survive. The steps below must run in this order.
                    // Inventory entries update rows the info files have just inserted, and the
                    // device step relies on the wildcard rows that both file steps create.
                    SqlHelper.ExecuteNonQuery (cn, CommandType.Text,
                        "DELETE FROM OidToDeviceType");
                }

                // These two steps have no try around the whole call, so a missing Components
                // folder or a missing inventory file ends the update in the catch below. The table
                // then keeps only what was inserted before the failure.
                processOriginalInfoFiles ();
                processIconInventoryFile();

                // Four parallel lists share one index, so element i of each describes the same
                // network device.
                ArrayList typeAr = new ArrayList ();
                ArrayList familyAr = new ArrayList ();
                ArrayList modelAr = new ArrayList ();
                ArrayList assetMessageAr = new ArrayList ();

                using (SqlConnection cn = new SqlConnection (m_sConnectString))
                {
                    SqlDataReader rdr = SqlHelper.ExecuteReader (cn, CommandType.Text,
                        "SELECT UidType, UidFamily, UidModel, AssetMessage " +
                        "FROM NetworkDevices");

                    while (rdr.Read ())
                    {
                        // GetString throws on a NULL column, and that ends the whole update in the
                        // outer catch before any device is processed.
                        string type = rdr.GetString (0);
                        typeAr.Add (type);
                        string family = rdr.GetString (1);
                        familyAr.Add (family);
                        string model = rdr.GetString (2);
                        modelAr.Add (model);
                        string assetMsg = rdr.GetString (3);
                        assetMessageAr.Add (assetMsg);
                    }
                }

                //	From this point on, we need to use a different code context,
                //	because we must create a new connection
                for (int i = 0; i < typeAr.Count; i++)
                {
                    // processOidData catches its own failures, so one bad device is logged and the
                    // loop continues. If two network devices share an identity, the first call
                    // inserts an exact row, and the second then finds that row and adds nothing.
                    this.processOidData( (string) typeAr [ i ],
                        (string) familyAr [ i ],
                        (string) modelAr [ i ],
                        (string) assetMessageAr [ i ] );
                }

				typeAr.Clear();
				familyAr.Clear();
				modelAr.Clear();
				assetMessageAr.Clear();
			}
			catch ( Exception ex )
			{
				// Logs an Error entry with the full exception; UpdateKnownDevices itself never
				// throws after the construction check.
				Notify.writeEntryToLog( "Exception in UpdateKnownDevices: " + ex + " " + ex.Message,
					EventLogEntryType.Error);
			}
		}

        /*
            <XXX:component_definition>
                <XXX:type>XSTR</XXX:type>
                <XXX:family>XSTR</XXX:family>
                <XXX:model>XSTR</XXX:model>
                <XXX:guimodel>XSTR</XXX:guimodel>
                <XXX:iconon>XSTR</XXX:iconon> - optional, but elements must be present
                <XXX:iconblink>XSTR</XXX:iconblink> - optional, but elements must be present
                <XXX:iconoff>XSTR</XXX:iconoff> - optional, but elements must be present
                <XXX:disconnected>XSTR</XXX:disconnected> - optional, but elements must be present
                <XXX:iconBusy>XSTR</XXX:iconbusy> - optional, but elements must be present
            </XXX:component_definition>
        */
        private void processOriginalInfoFiles ()
        {
            // RootPath is read fresh on each run, so a change in the registry takes effect at the
            // next UpdateKnownDevices.
            RegistryKey key = Registry.LocalMachine.OpenSubKey ( OidToDeviceType.REGISTRY_KEY_SOFTWARE_STORE, false);
			string rootPath = (string) key.GetValue ("RootPath");
			key.Close ();
			string componentsDir = rootPath + "Components";
			string [] dirs;

			// Only the immediate subfolders of Components are scanned, and each may hold one
			// ss_info.xml. Deeper folders are not visited.
			dirs = Directory.GetDirectories (componentsDir);

			foreach (string componentDir in dirs)
			{
				string infoFile = null;

				// Each folder has its own try, so a bad file or a failed insert is logged with the
				// file path and the loop moves on to the next folder.
				try
				{
					infoFile = componentDir + "\\ss_info.xml";
					if (File.Exists (infoFile))
					{
						string type = null;
						string family = null;
						string model = null;
						string xmlString = null;
						string iconOn = null;
						string iconBlink = null;
						string iconOff = null;
						string iconDisconnect = null;
						string modelDisplay = null;
                        string categoryDisplay = null;
                        string iconBusy = null;

						//Use utility to parse and add icon path
						SmartSystemXmlTool.Parser parser = new Parser();
						parser.LoadFile(infoFile);
						// The whole document text is kept and stored in the XmlString column,
						// which GetComponentXmlString later returns.
						xmlString = parser.GetXmlString();
						
						// A null from findString is treated as an absent element. Only Type,
						// Family and Model are required; every other value gets a default below.
						type = parser.findString("//Type");
						family = parser.findString("//Family");
						model = parser.findString("//Model");
						modelDisplay = parser.findString("//GuiModel");
                        categoryDisplay = parser.findString("//GuiCategory");
						iconOn = parser.findString("//IriOn");
						iconBlink = parser.findString("//IriBlink");
						iconOff = parser.findString("//IriOff");
						iconDisconnect = parser.findString("//Disconnected");
						iconBusy = parser.findString("//IriBusy");

						// If any of the three identity parts is missing, a Warning is logged and
						// the file adds no row.
						if ((type == null) || (family == null) || (model == null))
						{
							Notify.writeEntryToLog ("Unexpected specification in XML device description file " + infoFile,
								System.Diagnostics.EventLogEntryType.Warning);
						}
						else
						{
							// A missing GuiModel becomes the model name here. The derivation
							// further down therefore runs only when GuiModel is present but blank
							// or whitespace.
							if (modelDisplay == null)
							{
								modelDisplay = model;
							}
							if (categoryDisplay == null)
							{
								categoryDisplay = string.Empty;
							}
							// Missing category and icon values become "", so the IndexOf and Trim
							// calls below never see null, and "" is what gets stored.
							if (iconOn == null)
							{
								iconOn = string.Empty;
							}
							if (iconBlink == null)
							{
								iconBlink = string.Empty;
							}
							if (iconOff == null)
							{
								iconOff = string.Empty;
							}
							if (iconDisconnect == null)
							{
								iconDisconnect = string.Empty;
							}
                            if (iconBusy == null)
                            {
                                iconBusy = string.Empty;
                            }
							int typeValue = getTypeValue (type);
							string iconDir = rootPath + "Icons\\";

							// An icon value with no backslash that is not blank is treated as a
							// file name inside the Icons folder. For example, "on.ico" becomes
							// RootPath + "Icons\on.ico", while "sub\on.ico" or a full path is kept
							// as given. A whitespace-only value is stored unchanged.
							if ((iconOn.IndexOf ("\\") < 0) && (iconOn.Trim () != string.Empty))
							{
								iconOn = iconDir + iconOn;
							}
							if ((iconBlink.IndexOf ("\\") < 0) && (iconBlink.Trim () != string.Empty))
							{
								iconBlink = iconDir + iconBlink;
							}
							if ((iconOff.IndexOf ("\\") < 0) && (iconOff.Trim () != string.Empty))
							{
								iconOff = iconDir + iconOff;
							}
							if ((iconDisconnect.IndexOf ("\\") < 0) && (iconDisconnect.Trim () != string.Empty))
							{
								iconDisconnect = iconDir + iconDisconnect;
							}
                            if ((iconBusy.IndexOf("\\") < 0) && (iconBusy.Trim() != string.Empty))
                            {
                                iconBusy = iconDir + iconBusy;
                            }

							// This key has the same form as the keys updateDatabase and
							// processOidData compute, which lets inventory entries and lookups by
							// hash reach this row.
							string oid = this.computeHashString (type, family, model);

							// Worked example for a whitespace GuiModel: type "Printer", family
							// "F1", model "M2" gives "PrinterF1M2", while type "Software" with
							// model "M2" gives just "M2".
							if ((modelDisplay == null) || (modelDisplay.Trim () == string.Empty))
							{
								// A wildcard model ("*") gets an empty display string instead of a
								// built name.
								if (model != "*")
								{
									if ((type == "Computer") || (type == "Software") || (type == "Package"))
									{
										modelDisplay = model;
									}
									else
									{
										modelDisplay = type + family + model;
									}
								}
								else
								{
									modelDisplay = string.Empty;
								}
							}

                            // Slot 10 is a placeholder holding 0; it is replaced once the next
                            // SubType is known. The same array serves the lookup and the insert.
                            SqlParameter[]  myParms = new SqlParameter[14];
                            myParms[0] = new SqlParameter ("@uidType", type);
                            myParms[1] = new SqlParameter ("@uidFamily", family);
                            myParms[2] = new SqlParameter ("@uidModel", model);
                            myParms[3] = new SqlParameter ("@modelString", modelDisplay);
                            myParms[4] = new SqlParameter ("@categoryString", categoryDisplay);
                            myParms[5] = new SqlParameter ("@iconon", iconOn);
                            myParms[6] = new SqlParameter ("@iconblink", iconBlink);
                            myParms[7] = new SqlParameter ("@iconoff", iconOff);
                            myParms[8] = new SqlParameter ("@icondisc", iconDisconnect);
                            myParms[9] = new SqlParameter ("@type", typeValue);
                            myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (0));
                            myParms[11] = new SqlParameter ("@oid", oid);
                            myParms[12] = new SqlParameter ("@xml", xmlString);
                            myParms[13] = new SqlParameter ("@iconbusy", iconBusy);

                            using (SqlConnection conn = new SqlConnection(m_sConnectString))
                            {
                                // The new SubType is the highest SubType among rows with the same
                                // numeric Type, plus one, or 0 when there is none, through
                                // ISNULL(..., -1) + 1. For example, printer rows holding 0, 1 and
                                // 2 give 3. All text types that map to 4 share a single sequence.
                                Int32 newSubType = (Int32) SqlHelper.ExecuteScalar(conn,
                                    CommandType.Text,
                                    "SELECT ISNULL(MAX(SubType), -1) FROM OidToDeviceType WHERE type = @type",
                                    myParms);
                                newSubType++;
                                myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (newSubType));

                                // The insert does not check for an existing Oid, so two info files
                                // with the same identity produce two rows with consecutive
                                // SubTypes.
                                SqlHelper.ExecuteNonQuery (conn, CommandType.Text,
                                    "INSERT INTO OidToDeviceType " +
                                    "(Type, SubType, IconOn, IconBlink, IconOff, IconDisconnected, UidType, UidFamily, UidModel, ModelString, CategoryString, Oid, XmlString, IconBusy) VALUES " +
                                    "(@type, @subtype, @iconon, @iconblink, @iconoff, @icondisc, @uidType, @uidFamily, @uidModel, @modelString, @categoryString, @oid, @xml, @iconbusy)",
                                    myParms);
							}
						}
					}
				}
				catch (SqlException ex)
				{
					// SQL failures log only the message, and other exceptions log the full
					// exception. Both include the file path and let the loop continue.
					Notify.writeEntryToLog ("SqlException adding new entry to OidToDeviceType: " + ex.Message + "\r\n" + infoFile,
						System.Diagnostics.EventLogEntryType.Error);
				}
				catch (Exception ex)
				{
					Notify.writeEntryToLog ("Exception adding new entry to OidToDeviceType: " + ex + " " + ex.Message + "\r\n" + infoFile,
						System.Diagnostics.EventLogEntryType.Error );
				}
			}
		}

        /*
            <component_definitions>
                <component type="string" family="string" model="string" guiModel="string" guiCategory="string" iconOn="string" iconBlink="string" iconOff="string" iconDisconnected="string" iconBusy="string"/>
            </component_definitions>
        */
        private void processIconInventoryFile ()
        {
            // Messages for every component read successfully are gathered into this string and
            // written as one Information entry at the end.
            string logMessage = string.Empty;
            RegistryKey key = Registry.LocalMachine.OpenSubKey ( OidToDeviceType.REGISTRY_KEY_SOFTWARE_STORE, false);
			string rootPath = (string) key.GetValue ("RootPath");
			key.Close ();
			string iconDir = rootPath + "Icons\\";
			// The inventory file sits in the Icons folder itself. Load throws if it is missing or
			// malformed, and with no try in this method the exception reaches the catch in
			// UpdateKnownDevices.
			string inventoryFile = iconDir + "SS_INFO.XML";
            XmlDocument doc = new XmlDocument();

            doc.Load (inventoryFile);

            XmlElement root = doc.DocumentElement;
            // If the root element is missing or has any other name, the whole file is ignored with
            // no log entry.
            if ((root != null) && (root.Name == "component_definitions"))
            {
                // GetElementsByTagName matches "component" elements at any depth below the root,
                // not only its direct children.
                XmlNodeList deviceList = root.GetElementsByTagName ("component");

                foreach (XmlNode device in deviceList)
                {
                    string type = null;
                    string family = null;
                    string model = null;
                    string guiModel = null;
                    string guiCategory = null;
                    string iconOn = null;
                    string iconBlink = null;
                    string iconOff = null;
                    string iconDisc = null;
                    string iconBusy = null;

                    // XML names are case sensitive, so each name made of two words is looked up
                    // in lower case and, failing that, in the documented camel case ("guiModel").
                    XmlAttributeCollection deviceAttrs = device.Attributes;
                    XmlAttribute deviceAttr = deviceAttrs [ "type" ];
                    if (deviceAttr != null)
                    {
                        type = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "family" ];
                    if (deviceAttr != null)
                    {
                        family = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "model" ];
                    if (deviceAttr != null)
                    {
                        model = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "guimodel" ] ?? deviceAttrs [ "guiModel" ];
                    if (deviceAttr != null)
                    {
                        guiModel = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "guicategory" ] ?? deviceAttrs [ "guiCategory" ];
                    if (deviceAttr != null)
                    {
                        guiCategory = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "iconon" ] ?? deviceAttrs [ "iconOn" ];
                    if (deviceAttr != null)
                    {
                        iconOn = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "iconblink" ] ?? deviceAttrs [ "iconBlink" ];
                    if (deviceAttr != null)
                    {
                        iconBlink = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "iconoff" ] ?? deviceAttrs [ "iconOff" ];
                    if (deviceAttr != null)
                    {
                        iconOff = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs [ "icondisconnected" ] ?? deviceAttrs [ "iconDisconnected" ];
                    if (deviceAttr != null)
                    {
                        iconDisc = deviceAttr.Value;
                    }
                    deviceAttr = deviceAttrs["iconbusy"] ?? deviceAttrs["iconBusy"];
                    if (deviceAttr != null)
                    {
                        iconBusy = deviceAttr.Value;
                    }


                    // Every attribute except guiModel is required. A component lacking any of
                    // them, even one icon attribute, is skipped with no log entry, while an
                    // attribute present with an empty value counts as supplied.
                    if ( (type != null) &&
                        (family != null) &&
                        (model != null) &&
                        (guiCategory != null) &&
                        (iconOn != null) &&
                        (iconBlink != null) &&
                        (iconOff != null) &&
                        (iconDisc != null) &&
                        (iconBusy != null))
                    {
                        logMessage += ( "Successfully read component definition.  Type=" +
                            type +
                            ", family=" +
                            family +
                            ", model=" +
                            model +
                            ", guiCategory=" +
                            guiCategory +
                            ", guiModel=" +
                            guiModel +
                            ", iconOn=" +
                            iconOn +
                            ", iconBlink=" +
                            iconBlink +
                            ", iconOff=" +
                            iconOff +
                            ", iconDisconnected=" +
                            iconDisc +
                            ", iconBusy=" +
                            iconBusy +
                            "   \r\n   " );

                        // The display name is derived by the same rule as for info files. A blank
                        // name becomes the model for Computer, Software and Package, type + family
                        // + model for other types, and "" for a wildcard model.
                        if ((guiModel == null) || (guiModel.Trim () == string.Empty))
                        {
                            if (model != "*")
                            {
                                if ((type == "Computer") || (type == "Software") || (type == "Package"))
                                {
                                    guiModel = model;
                                }
                                else
                                {
                                    guiModel = type + family + model;
                                }
                            }
                            else
                            {
                                guiModel = string.Empty;
                            }
                        }
                        // Icon values use the same rule as in processOriginalInfoFiles: a bare,
                        // non-blank file name is placed inside the Icons folder.
                        if ((iconOn.IndexOf ("\\") < 0) && (iconOn.Trim () != string.Empty))
                        {
                            iconOn = iconDir + iconOn;
                        }
                        if ((iconBlink.IndexOf ("\\") < 0) && (iconBlink.Trim () != string.Empty))
                        {
                            iconBlink = iconDir + iconBlink;
                        }
                        if ((iconOff.IndexOf ("\\") < 0) && (iconOff.Trim () != string.Empty))
                        {
                            iconOff = iconDir + iconOff;
                        }
                        if ((iconDisc.IndexOf ("\\") < 0) && (iconDisc.Trim () != string.Empty))
                        {
                            iconDisc = iconDir + iconDisc;
                        }
                        if ((iconBusy.IndexOf("\\") < 0) && (iconBusy.Trim() != string.Empty))
                        {
                            iconBusy = iconDir + iconBusy;
                        }
                        // Rows are matched by the hash of type, family and model. An identity that
                        // an info file already added is updated in place, and any other identity
                        // is inserted.
                        this.updateDatabase (type, family, model, guiModel, guiCategory, iconOn, iconBlink, iconOff, iconDisc, iconBusy);
                    }
                }
            }

            // Nothing is logged when no component was read successfully.
            if (logMessage != string.Empty)
            {
                Notify.writeEntryToLog( logMessage, EventLogEntryType.Information );
            }
        }

        private void updateDatabase (string uidType, string uidFamily, string uidModel, string guimodel, string guicategory, string iconon, string iconblink, string iconoff, string icondisconnected, string iconbusy)
        {
            // The key is built the same way as in processOriginalInfoFiles, which is what lets
            // this method find the rows that step inserted.
            string oid = this.computeHashString (uidType, uidFamily, uidModel);

            SqlParameter[]  myParms = new SqlParameter[13];
            myParms[0] = new SqlParameter ("@uidType", uidType);
            myParms[1] = new SqlParameter ("@uidFamily", uidFamily);
            myParms[2] = new SqlParameter ("@uidModel", uidModel);
            myParms[3] = new SqlParameter ("@modelString", guimodel);
            myParms[4] = new SqlParameter ("@categoryString", guicategory);
            myParms[5] = new SqlParameter ("@iconon", iconon);
            myParms[6] = new SqlParameter ("@iconblink", iconblink);
            myParms[7] = new SqlParameter ("@iconoff", iconoff);
            myParms[8] = new SqlParameter ("@icondisc", icondisconnected);
            myParms[9] = new SqlParameter ("@iconbusy", iconbusy);
            // A row inserted from here carries Type 0 and SubType 0 whatever uidType is, and it
            // has no XmlString.
            myParms[10] = new SqlParameter ("@type", new SqlInt32 (0));
            myParms[11] = new SqlParameter ("@subtype", new SqlInt32 (0));
            myParms[12] = new SqlParameter ("@oid", oid);

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                // Counts every row with this key; more than one exists when several info files
                // shared an identity.
                Int32 count = (Int32) SqlHelper.ExecuteScalar(conn,
                    CommandType.Text,
                    "SELECT COUNT(*) FROM OidToDeviceType WHERE Oid = @oid",
                    myParms);

                if (count <= 0)
                {
                    SqlHelper.ExecuteNonQuery(conn,
                        CommandType.Text,
                        "INSERT INTO OidToDeviceType (Type, SubType, IconOn, IconBlink, IconOff, IconDisconnected, UidType, UidFamily, UidModel, ModelString, CategoryString, Oid, IconBusy) VALUES (@type, @subtype, @iconon, @iconblink, @iconoff, @icondisc, @uidType, @uidFamily, @uidModel, @modelString, @categoryString, @oid, @iconbusy)",
                        myParms);
                }
                else
                {
                    // Only the display and icon columns change, on every row with this key. Type,
                    // SubType, the identity parts and the XmlString from the info file keep their
                    // values.
                    SqlHelper.ExecuteNonQuery (conn, CommandType.Text,
                        "UPDATE OidToDeviceType SET ModelString = @modelString, CategoryString = @categoryString, IconOn = @iconon, IconBlink = @iconblink, IconOff = @iconoff, IconDisconnected = @icondisc, IconBusy = @iconbusy WHERE Oid = @oid",
                        myParms);
                }
            }
        }

        [AutoComplete]
        public string[] GetKnownDevices ()
        {
            // Returns the key of every row in table order. Keys can repeat when rows share an
            // identity, and an empty table gives an empty array, not null.
            string[] keys = null;

            if (!m_bConstructed)
            {
                throw new System.InvalidOperationException ("Object not constructed");
            }

            ArrayList keyAr = new ArrayList ();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlDataReader rdr = SqlHelper.ExecuteReader (conn, CommandType.Text,
                    "SELECT Oid FROM OidToDeviceType");

                while (rdr.Read ())
                {
                    keyAr.Add (rdr.GetString (0));
                }
                rdr.Close ();
            }

            // The ArrayList is copied into a typed array so callers receive string[].
            keys = new string [keyAr.Count];
            for (int i = 0; i < keyAr.Count; i++)
            {
                keys [ i ] = (string) keyAr [ i ];
            }

            keyAr.Clear ();
            keyAr = null;

            return keys;
        }


		/// <summary>
		/// Returns the stored description document for an exact type, family and model, with no
		/// wildcard fallback. It returns null when no row matches or the row has no document.
		/// </summary>
		[AutoComplete]
		public string GetComponentXmlString (string type, string family, string model)
		{
			string s = null;

            if (!m_bConstructed)
            {
                throw new System.InvalidOperationException ("Object not constructed");
            }

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[]  myParms = new SqlParameter[3];
                myParms[0] = new SqlParameter ("@type", type);
                myParms[1] = new SqlParameter ("@family", family);
                myParms[2] = new SqlParameter ("@model", model);

                // "as string" turns a DBNull column into null. Rows inserted by updateDatabase
                // have no XmlString, so identities known only from the inventory file return null,
                // while rows added by processOidData return the device's asset message.
                s = SqlHelper.ExecuteScalar(conn,
                    CommandType.Text,
                    "SELECT XmlString FROM OidToDeviceType WHERE UidType = @type AND UidFamily = @family AND UidModel = @model",
                    myParms) as string;
            }

            return s;
		}

        private string computeHashString (string type, string family, string model)
        {
            // Computes the table key: SHA-1 over the UTF-16 little-endian bytes of type + family +
            // model, written as uppercase hex.
            SHA1 oSHA1 = new SHA1Managed ();

            oSHA1.Initialize();

            UnicodeEncoding encoding = new UnicodeEncoding ();

            // The parts are joined with no separator, so ("Ab", "c", "d") and ("A", "bc", "d")
            // produce the same key.
            string keyValue = type + family + model;
            byte[] keyBytes = encoding.GetBytes ( keyValue );
            byte[] hashBytes = oSHA1.ComputeHash ( keyBytes );
            StringBuilder builder = new StringBuilder ();

            foreach (byte b in hashBytes)
            {
                // "X2" writes each byte as two uppercase hex digits, for example 0x0A as "0A". The
                // 20-byte SHA-1 result therefore yields a 40-character key.
                builder.Append (b.ToString ("X2"));
            }

            return builder.ToString ();
        }

        private int getTypeValue (string uidType)
        {
            int iType = DevTypeOther;

            // Matching is exact and case-sensitive. "printer", "Computer" and a null type all fall
            // to the default and keep DevTypeOther (4).
            switch (uidType)
            {
                default:
                    break;
                case "AccessPoint":
                    iType = OidToDeviceType.DevTypeAccessPoint;
                    break;
                case "Terminal":
                    iType = OidToDeviceType.DevTypeTerminal;
                    break;
                case "Printer":
                    iType = OidToDeviceType.DevTypePrinter;
                    break;
            }

            return iType;
        }

        [AutoComplete]
        public void processOidData (string type, string family, string model, string assetMessage)
        {
            // This check runs outside the try, so an unconstructed object throws to the caller;
            // within UpdateKnownDevices that is the outer catch.
            if (!m_bConstructed)
            {
                throw new System.InvalidOperationException ("Object not constructed");
            }

            SqlDataReader rdr = null;
            // These start as "", so NULL columns in the wildcard row are stored as empty strings
            // rather than NULL.
            string iconOff = "";
            string iconDisc = "";
            string iconBlink = "";
            string iconOn = "";
            string modelString = "";
            string categoryString = "";
            string iconBusy = "";

            try
            {
                // The device's asset message becomes the XmlString of any row inserted for it.
                string xmlString = assetMessage;

                using (SqlConnection cn = new SqlConnection(m_sConnectString))
                {
                    /*
                        Must deal with all possible wildcard combinations,
                        because we can't be sure that software providers have
                        submitted this stuff in the wildcard order.  However the logic
                        is trivial.
                    */
                    int count = 0;

                    SqlParameter[]    myParms = new SqlParameter[3];
                    myParms[0] = new SqlParameter ("@uidType", type);
                    myParms[1] = new SqlParameter ("@uidFamily", family);
                    myParms[2] = new SqlParameter ("@uidModel", model);

                    // If an exact row already exists, nothing is done. Otherwise the wildcard
                    // levels are tried in order: family and model given with model "*", then
                    // family and model both "*", then all three "*". Only the first level that
                    // matches is used. For example, device ("Printer", "F1", "M2") with only a
                    // ("Printer", "*", "*") row copies that row's icons and strings and is stored
                    // under the hash of "PrinterF1M2".
                    count = (int) SqlHelper.ExecuteScalar (cn, CommandType.Text,
                        "SELECT COUNT(*) " +
                        "FROM OidToDeviceType " +
                        "WHERE UidType = @uidType AND UidFamily = @uidFamily AND UidModel = @uidModel",
                        myParms);
                    if (count == 0)
                    {
                        // The same three parameters are reused. This query compares only type and
                        // family and uses a literal "*" for the model.
                        count = (int) SqlHelper.ExecuteScalar (cn, CommandType.Text,
                        "SELECT COUNT(*) " +
                        "FROM OidToDeviceType " +
                        "WHERE UidType = @uidType AND UidFamily = @uidFamily AND UidModel = '*'",
                        myParms);
                        if (count > 0)
                        {
                            //	Fetch icons
                            rdr = SqlHelper.ExecuteReader (cn, CommandType.Text,
                                "SELECT IconOn, IconBlink, IconOff, IconDisconnected, ModelString, CategoryString, IconBusy " +
                                "FROM OidToDeviceType " +
                                "WHERE UidType = @uidType AND UidFamily = @uidFamily AND UidModel = '*'",
                                myParms);

                            // Only the first matching wildcard row is copied. Columns that are
                            // NULL keep their "" defaults.
                            if (rdr.Read())
                            {
                                SqlString nextValue = rdr.GetSqlString(0);
                                if (!nextValue.IsNull)
                                {
                                    iconOn = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(1);
                                if (!nextValue.IsNull)
                                {
                                    iconBlink = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(2);
                                if (!nextValue.IsNull)
                                {
                                    iconOff = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(3);
                                if (!nextValue.IsNull)
                                {
                                    iconDisc = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(4);
                                if (!nextValue.IsNull)
                                {
                                    modelString = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(5);
                                if (!nextValue.IsNull)
                                {
                                    categoryString = nextValue.Value;
                                }

                                nextValue = rdr.GetSqlString(6);
                                if (!nextValue.IsNull)
                                {
                                    iconBusy = nextValue.Value;
                                }
                            }
                            // The reader must be closed before the next command runs, because this
                            // connection carries one open reader at a time.
                            rdr.Close ();

                            // The numeric Type comes from the device's own text type, not from the
                            // wildcard row, so the new row joins the SubType sequence for that
                            // code.
                            int typeValue = getTypeValue (type);

                            string oid = this.computeHashString (type, family, model);

                            myParms = new SqlParameter[14];
                            myParms[0] = new SqlParameter ("@uidType", type);
                            myParms[1] = new SqlParameter ("@uidFamily", family);
                            myParms[2] = new SqlParameter ("@uidModel", model);
                            // The wildcard row's ModelString is used only when it is not blank.
                            // Otherwise the name is derived from the device's real identity by the
                            // same rule as the file steps. Unlike there, a model of "*" gets no
                            // special case.
                            if ( (modelString != null) && (modelString.Trim () != string.Empty) )
                            {
                                myParms[3] = new SqlParameter ("@modelString", modelString);
                            }
                            else
                            {
                                if ( (type == "Computer") ||
                                    (type == "Software") ||
                                    (type == "Package") )
                                {
                                    myParms[3] = new SqlParameter ("@modelString", model);
                                }
                                else
                                {
                                    myParms[3] = new SqlParameter ("@modelString", type + family + model);
                                }
                            }
                            myParms[4] = new SqlParameter ("@categoryString", categoryString);
                            myParms[5] = new SqlParameter ("@iconon", iconOn);
                            myParms[6] = new SqlParameter ("@iconblink", iconBlink);
                            myParms[7] = new SqlParameter ("@iconoff", iconOff);
                            myParms[8] = new SqlParameter ("@icondisc", iconDisc);
                            myParms[9] = new SqlParameter ("@type", typeValue);
                            myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (0));
                            myParms[11] = new SqlParameter ("@oid", oid);
                            myParms[12] = new SqlParameter ("@xml", xmlString);
                            myParms[13] = new SqlParameter ("@iconbusy", iconBusy);

                            // The SubType is computed as in processOriginalInfoFiles: the highest
                            // SubType for this numeric Type plus one, or 0 when the code has no
                            // rows.
                            Int32 newSubType = (Int32) SqlHelper.ExecuteScalar(cn,
                            CommandType.Text,
                            "SELECT ISNULL(MAX(SubType), -1) FROM OidToDeviceType WHERE type = @type",
                            myParms);
                            newSubType++;
                            myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (newSubType));

                            SqlHelper.ExecuteNonQuery (cn, CommandType.Text,
                                "INSERT INTO OidToDeviceType " +
                                "(Type, SubType, IconOn, IconBlink, IconOff, IconDisconnected, UidType, UidFamily, UidModel, ModelString, CategoryString, Oid, XmlString, IconBusy) VALUES " +
                                "(@type, @subtype, @iconon, @iconblink, @iconoff, @icondisc, @uidType, @uidFamily, @uidModel, @modelString, @categoryString, @oid, @xml, @iconbusy)",
                                myParms);
                        }
                        else
                        {
                            // Second fallback: a row for this type with family and model both "*".
                            // The branch body mirrors the one above, except for the WHERE clause.
                            count = (int) SqlHelper.ExecuteScalar (cn, CommandType.Text,
                            "SELECT COUNT(*) FROM OidToDeviceType WHERE UidType = @uidType AND UidFamily = '*' AND UidModel = '*'",
                            myParms);
                            if (count > 0)
                            {
                                //	Fetch icons
                                rdr = SqlHelper.ExecuteReader (cn, CommandType.Text,
                                    "SELECT IconOn, IconBlink, IconOff, IconDisconnected, ModelString, CategoryString, IconBusy " +
                                    "FROM OidToDeviceType " +
                                    "WHERE UidType = @uidType AND UidFamily = '*' AND UidModel = '*'",
                                    myParms);

                                if (rdr.Read())
                                {
                                    SqlString nextValue = rdr.GetSqlString(0);
                                    if (!nextValue.IsNull)
                                    {
                                        iconOn = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(1);
                                    if (!nextValue.IsNull)
                                    {
                                        iconBlink = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(2);
                                    if (!nextValue.IsNull)
                                    {
                                        iconOff = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(3);
                                    if (!nextValue.IsNull)
                                    {
                                        iconDisc = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(4);
                                    if (!nextValue.IsNull)
                                    {
                                        modelString = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(5);
                                    if (!nextValue.IsNull)
                                    {
                                        categoryString = nextValue.Value;
                                    }

                                    nextValue = rdr.GetSqlString(6);
                                    if (!nextValue.IsNull)
                                    {
                                        iconBusy = nextValue.Value;
                                    }
                                }
                                rdr.Close ();

                                int typeValue = getTypeValue (type);

                                string oid = this.computeHashString (type, family, model);

                                myParms = new SqlParameter[14];
                                myParms[0] = new SqlParameter ("@uidType", type);
                                myParms[1] = new SqlParameter ("@uidFamily", family);
                                myParms[2] = new SqlParameter ("@uidModel", model);
                                if ( (modelString != null) && (modelString.Trim () != string.Empty) )
                                {
                                    myParms[3] = new SqlParameter ("@modelString", modelString);
                                }
                                else
                                {
                                    if ( (type == "Computer") ||
                                        (type == "Software") ||
                                        (type == "Package") )
                                    {
                                        myParms[3] = new SqlParameter ("@modelString", model);
                                    }
                                    else
                                    {
                                        myParms[3] = new SqlParameter ("@modelString", type + family + model);
                                    }
                                }
                                myParms[4] = new SqlParameter ("@categoryString", categoryString);
                                myParms[5] = new SqlParameter ("@iconon", iconOn);
                                myParms[6] = new SqlParameter ("@iconblink", iconBlink);
                                myParms[7] = new SqlParameter ("@iconoff", iconOff);
                                myParms[8] = new SqlParameter ("@icondisc", iconDisc);
                                myParms[9] = new SqlParameter ("@type", typeValue);
                                myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (0));
                                myParms[11] = new SqlParameter ("@oid", oid);
                                myParms[12] = new SqlParameter ("@xml", xmlString);
                                myParms[13] = new SqlParameter ("@iconbusy", iconBusy);

                                Int32 newSubType = (Int32) SqlHelper.ExecuteScalar(cn,
                                CommandType.Text,
                                "SELECT ISNULL(MAX(SubType), -1) FROM OidToDeviceType WHERE type = @type",
                                myParms);
                                newSubType++;
                                myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (newSubType));

                                SqlHelper.ExecuteNonQuery (cn, CommandType.Text,
                                    "INSERT INTO OidToDeviceType " +
                                    "(Type, SubType, IconOn, IconBlink, IconOff, IconDisconnected, UidType, UidFamily, UidModel, ModelString, CategoryString, Oid, XmlString, IconBusy) VALUES " +
                                    "(@type, @subtype, @iconon, @iconblink, @iconoff, @icondisc, @uidType, @uidFamily, @uidModel, @modelString, @categoryString, @oid, @xml, @iconbusy)",
                                    myParms);
                            }
                            else
                            {
                                // Last fallback: the all-wildcard row. If it is missing too, the
                                // device gets no row at all.
                                count = (int) SqlHelper.ExecuteScalar (cn, CommandType.Text,
                                    "SELECT COUNT(*) FROM OidToDeviceType WHERE UidType = '*' AND UidFamily = '*' AND UidModel = '*'",
                                    myParms);
                                if (count > 0)
                                {
                                    //	Fetch icons
                                    rdr = SqlHelper.ExecuteReader (cn, CommandType.Text,
                                        "SELECT IconOn, IconBlink, IconOff, IconDisconnected, ModelString, CategoryString, IconBusy " +
                                        "FROM OidToDeviceType " +
                                        "WHERE UidType = '*' AND UidFamily = '*' AND UidModel = '*'",
                                        myParms);

                                    // Copies the first all-wildcard row's icons and strings; NULL
                                    // columns keep their "" defaults.
                                    if (rdr.Read())
                                    {
                                        SqlString nextValue = rdr.GetSqlString(0);
                                        if (!nextValue.IsNull)
                                        {
                                            iconOn = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(1);
                                        if (!nextValue.IsNull)
                                        {
                                            iconBlink = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(2);
                                        if (!nextValue.IsNull)
                                        {
                                            iconOff = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(3);
                                        if (!nextValue.IsNull)
                                        {
                                            iconDisc = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(4);
                                        if (!nextValue.IsNull)
                                        {
                                            modelString = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(5);
                                        if (!nextValue.IsNull)
                                        {
                                            categoryString = nextValue.Value;
                                        }

                                        nextValue = rdr.GetSqlString(6);
                                        if (!nextValue.IsNull)
                                        {
                                            iconBusy = nextValue.Value;
                                        }
                                    }
                                    rdr.Close ();

                                    int typeValue = getTypeValue (type);

                                    // The key is still the hash of the device's real type, family
                                    // and model, not of the "*" pattern that supplied the
                                    // attributes.
                                    string oid = this.computeHashString (type, family, model);

                                    myParms = new SqlParameter[14];
                                    myParms[0] = new SqlParameter ("@uidType", type);
                                    myParms[1] = new SqlParameter ("@uidFamily", family);
                                    myParms[2] = new SqlParameter ("@uidModel", model);
                                    if ( (modelString != null) && (modelString.Trim () != string.Empty) )
                                    {
                                        myParms[3] = new SqlParameter ("@modelString", modelString);
                                    }
                                    else
                                    {
                                        if ( (type == "Computer") ||
                                            (type == "Software") ||
                                            (type == "Package") )
                                        {
                                            myParms[3] = new SqlParameter ("@modelString", model);
                                        }
                                        else
                                        {
                                            myParms[3] = new SqlParameter ("@modelString", type + family + model);
                                        }
                                    }
                                    myParms[4] = new SqlParameter ("@categoryString", categoryString);
                                    myParms[5] = new SqlParameter ("@iconon", iconOn);
                                    myParms[6] = new SqlParameter ("@iconblink", iconBlink);
                                    myParms[7] = new SqlParameter ("@iconoff", iconOff);
                                    myParms[8] = new SqlParameter ("@icondisc", iconDisc);
                                    myParms[9] = new SqlParameter ("@type", typeValue);
                                    myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (0));
                                    myParms[11] = new SqlParameter ("@oid", oid);
                                    myParms[12] = new SqlParameter ("@xml", xmlString);
                                    myParms[13] = new SqlParameter ("@iconbusy", iconBusy);

                                    Int32 newSubType = (Int32) SqlHelper.ExecuteScalar(cn,
                                    CommandType.Text,
                                    "SELECT ISNULL(MAX(SubType), -1) FROM OidToDeviceType WHERE type = @type",
                                    myParms);
                                    // The new row takes the next free SubType for the device's
                                    // numeric Type, exactly as in the two branches above.
                                    newSubType++;
                                    myParms[10] = new SqlParameter ("@subtype", new SqlInt32 (newSubType));

                                    SqlHelper.ExecuteNonQuery (cn, CommandType.Text,
                                        "INSERT INTO OidToDeviceType " +
                                        "(Type, SubType, IconOn, IconBlink, IconOff, IconDisconnected, UidType, UidFamily, UidModel, ModelString, CategoryString, Oid, XmlString, IconBusy) VALUES " +
                                        "(@type, @subtype, @iconon, @iconblink, @iconoff, @icondisc, @uidType, @uidFamily, @uidModel, @modelString, @categoryString, @oid, @xml, @iconbusy)",
                                        myParms);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try is logged with the full exception and not rethrown,
                // so UpdateKnownDevices goes on to the next device.
                Notify.writeEntryToLog( "Exception in OidToDeviceType::processOidData\r\n" + ex,
                    EventLogEntryType.Error );
            }
        }
	}
}
