namespace WelmeRen
{
	using System;
	using System.EnterpriseServices;
	using System.IO;
	using System.Xml;
	using System.Diagnostics;
	using System.Data.SqlClient;
	using System.Data;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using Microsoft.ApplicationBlocks.Data;
    using SmartSystemXmlTool;
    using Microsoft.Win32;
    using Intermec.DeviceManagement.License;
    using System.Text;

	/// <summary>
	/// Manager for tools.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("0C6F0192-0713-49e2-A4C6-DC74ABB04488"),
    EventTrackingEnabled(true),
    SecurityRole("User"),
    SecurityRole("Manager"),
    SecurityRole("Administrator"),
    ComponentAccessControl(true),
    JustInTimeActivation(true),
    ObjectPooling,
	ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;" + "Integrated Security=SSPI;Connect Timeout=60")]
	public class DeviceTypeSpecificTools : ServicedComponent, IDeviceTypeSpecificTools
	{
		#region Private data
		/// <summary>
		/// The component runs under COM+ with JIT activation and object pooling. With AutoComplete,
		/// the object is deactivated when each call returns, so fields hold only what Construct
		/// sets. Every database method needs this string, and it comes from the construction
		/// string, which defaults to the ConstructionEnabled value.
		/// </summary>
		string m_sConnectString;
		bool m_bConstructed;
        /// <summary>
        /// RootPath under this key locates AssetTreeViewer.exe. A trailing backslash is added when
        /// it is missing.
        /// </summary>
        private const string REGISTRY_KEY_SERVER = @"Software\Intermec\SmartSystem\Server";
        /// <summary>
        /// RootPath under this key locates the Tools folder and must end with a backslash.
        /// </summary>
        private const string REGISTRY_KEY_SOFTWARE_STORE = @"Software\Intermec\SmartSystem\Server\Software Store";
        /// <summary>
        /// Both names are handled inside GetToolPathAndCommandLineArguments and appended to every
        /// GetToolsForComponent result, so they shadow any stored tool with the same name.
        /// </summary>
        private const string TOOL_NAME_TREE_VIEWER = "Properties";
        private const string TOOL_NAME_REFRESH = "Refresh";
		#endregion

		#region Construction
		// COM+ Constructor
		/// <summary>
		/// Public constructor.
		/// </summary>
		public DeviceTypeSpecificTools()
		{
		}

		/// <summary>
		/// Initialize object pools.
		/// </summary>
		/// <param name="s"></param>
		protected override void Construct(string s)
		{
			// COM+ calls Construct when the object is created. A pooled object keeps the string
			// and the flag across later activations.
			m_sConnectString = s;
			m_bConstructed = true;
		}
		#endregion

		#region IDeviceTypeSpecificTools Members

		/// <summary>
		/// Returns version
		/// </summary>
		/// <param name="toolName">string containing tool name to look up</param>
		/// <returns>string containing version: empty if not found</returns>
		[AutoComplete(true)]
		public string GetVersion(string toolName)
		{
			// Every lookup here depends on Construct having run to supply the connection string.
			if(!m_bConstructed)
			{
				throw (new InvalidOperationException("Object not constructed"));
			}
			// This is a workaround to deal with a nasty memory leak observed
			// with Interix under .net compact framework 2.0
			System.GC.Collect();
			string returnValue;

			using(SqlConnection cnn = new SqlConnection(m_sConnectString))
			{
				// Get path to tool
				SqlParameter[] param = new SqlParameter[1];
				param[0] = new SqlParameter( "@toolName",toolName);
				object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
					"SELECT Version FROM DeviceTypeSpecificTools "
					+ "WHERE Name = @toolName", param);
				// ExecuteScalar gives null when no row matches and DBNull when the column is NULL.
				// Both come back as an empty string.
				if (val != DBNull.Value && val != null)
				{
					returnValue = (string)val;
				}
				else
				{
					returnValue = "";
				}
			}   //   end  using
			return returnValue;
		}

		/// <summary>
		/// Returns command line template
		/// </summary>
		/// <param name="toolName">string containing tool name to look up</param>
		/// <returns>string containing template: empty if not found</returns>
		[AutoComplete(true)]
		public string GetCommandTemplate(string toolName)
		{
             // Kept as an IDeviceTypeSpecificTools member. Every call logs an error and throws
             // ApplicationException.
             string msg = "GetCommandTemplate should no longer be used. Use GetToolPathAndCommandLineArguments instead.";
            Notify.writeEntryToLog(msg, EventLogEntryType.Error);
            throw new ApplicationException(msg);
		}

        [AutoComplete(true)]
        public string GetToolCommandTemplateForSupportedComponent(string toolName, string componentName, bool isNotSoftwareUpgrade)
        {
            string uidType = null;
            string uidFamily = null;
            string uidModel = null;
            // isNotSoftwareUpgrade picks the UID source: NetworkDevice by queue name, or DragItems
            // by item name. getToolPathForSupportedComponent must get the same flag, so that path
            // and template are looked up against the same UIDs.
            if (isNotSoftwareUpgrade)
            {
                using (NetworkDevice nd = new NetworkDevice())
                {
                    uidType = nd.GetUidTypeByQueueName(componentName);
                    uidFamily = nd.GetUidFamilyByQueueName(componentName);
                    uidModel = nd.GetUidModelByQueueName(componentName);
                }
            }
            else
            {
                using (DragItems di = new DragItems())
                {
                    uidType = di.GetType(componentName);
                    uidFamily = di.GetFamily(componentName);
                    uidModel = di.GetModel(componentName);
                }
            }
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not constructed"));
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[4];
                param[0] = new SqlParameter("@toolName", toolName);
                param[1] = new SqlParameter("@type", uidType);
                param[2] = new SqlParameter("@family", uidFamily);
                param[3] = new SqlParameter("@model", uidModel);
                // ExecuteScalar takes the first row only. When a specific row and a '*' row both
                // match, the query has no ORDER BY to decide which one comes first.
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT CommandTemplate FROM SupportedUserDefinedTools "
                    + "WHERE (Name = @toolName) AND (UidType = @type OR UidType = '*') " +
                    "AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

        /// <summary>
        /// Returns tools suportted by device type
        /// </summary>
        /// <param name="deviceType">int containing device type</param>
        /// <returns>string array of names of tools: empty array if not found</returns>
        [AutoComplete(true)]
        public string[] GetToolsForDeviceType(int deviceType)
        {
           // Kept as an interface member. Every call logs an error and throws.
           string msg = "GetToolsForDeviceType should no longer be used. Use GetToolsByDeviceTypeFamilyModel";
            Notify.writeEntryToLog(msg, EventLogEntryType.Error);
            throw new ApplicationException(msg);
        }

        /// <summary>
        /// Returns tools suportted by device type and model
        /// </summary>
        /// <param name="deviceType">int containing device type</param>
        /// <param name="deviceModel">string containing device model</param>
        /// <returns>string array of names of tools: empty array if not found</returns>
        [AutoComplete(true)]
        public string[] GetToolsForDeviceTypeAndModel(int deviceType, string deviceModel)
        {
            // Kept as an interface member. Every call logs an error and throws.
            string msg = "GetToolsForDeviceTypeAndModel should no longer be used. Use GetToolsByDeviceTypeFamilyModel";
            Notify.writeEntryToLog(msg, EventLogEntryType.Error);
            throw new ApplicationException(msg);
        }

		/// <summary>
		/// Returns tool description
		/// </summary>
		/// <param name="toolName">string containing tool name to look up</param>
		/// <returns>string containing description</returns>
		[AutoComplete(true)]
		public string GetDescription(string toolName)
		{
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			// This is a workaround to deal with a nasty memory leak observed
			// with Interix under .net compact framework 2.0
			System.GC.Collect();
			string returnValue;

			using(SqlConnection cnn = new SqlConnection(m_sConnectString))
			{
				// Get path to tool
				SqlParameter[] param = new SqlParameter[1];
				param[0] = new SqlParameter( "@toolName",toolName);
				object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
					"SELECT Description FROM DeviceTypeSpecificTools "
					+ "WHERE Name = @toolName", param);
				if (val != DBNull.Value && val != null)
				{
					returnValue = (string)val;
				}
				else
				{
					returnValue = "";
				}
			}   //   end  using
			return returnValue;
		}

        /// <summary>
        /// Returns the minimum role required to use the tool
        /// </summary>
        /// <param name="toolName">string containing tool name to look up</param>
        /// <returns>string containing minimumRole</returns>
        private string getMinimumRole(string toolName)
        {
            if (!m_bConstructed)
            {
                throw new InvalidOperationException("Object not constructed");
            }
			// This is a workaround to deal with a nasty memory leak observed
			// with Interix under .net compact framework 2.0
			System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@toolName", toolName);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT MinimumRole FROM DeviceTypeSpecificTools "
                    + "WHERE Name = @toolName", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    // An empty result makes isCallerInMinimumRole refuse the tool.
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

        /// <summary>
        /// Whether the caller is in the tool's minimum role or above, as the tool lists require
        /// </summary>
        /// <param name="toolName">string containing tool name to look up</param>
        private bool isCallerInMinimumRole(string toolName)
        {
            // Roles nest: Administrator satisfies every level, and Manager satisfies Manager and
            // User. Matching is by lowercase prefix, so "Managers" counts as manager. An empty or
            // unrecognised minimum role is refused for every caller, and so is a tool with no row,
            // for which getMinimumRole returns "".
            string minimumRole = getMinimumRole(toolName).ToLower();
            bool isManager = SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator");
            return (minimumRole.StartsWith("user") && (isManager || SecurityCallContext.CurrentCall.IsCallerInRole("User"))) ||
                (minimumRole.StartsWith("manager") && isManager) ||
                (minimumRole.StartsWith("administrator") && SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"));
        }
		/// <summary>
		/// Remove a tool from the registry
		/// </summary>
		/// <param name="name">Name of tool</param>
		[AutoComplete(true)]
		public void RemoveTool(string name)
		{
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			// Removes the tool and all of its supported-component rows. The same parameter array
			// serves both deletes; SqlHelper clears a command's parameters after running it, which
			// lets them be attached to the next command.
			using(SqlConnection cnn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] param = new SqlParameter[1];
				param[0] = new SqlParameter( "@name", name);
				SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
					"DELETE FROM DeviceTypeSpecificTools WHERE Name = @name", param);
				SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
					"DELETE FROM SupportedUserDefinedTools WHERE Name = @name", param);
			}
		}

		/// <summary>
		/// Update version for tool in database
		/// </summary>
		/// <param name="name">tool name</param>
		/// <param name="version">version string</param>
		[AutoComplete(true)]
		public void UpdateVersion(string name, string version)
		{
			// A name with no row changes nothing and raises no error.
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not yet constructed");
			}
			using(SqlConnection cnn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] param = new SqlParameter[2];
				param[0] = new SqlParameter( "@name", name);
				param[1] = new SqlParameter( "@version", version);
				SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
					"UPDATE DeviceTypeSpecificTools SET Version = @version WHERE Name = @name", param);
			}
		}

		/// <summary>
		/// Add a new tool to the database
		/// </summary>
		/// <param name="name">string containing tool name to look up</param>
		/// <param name="description">string containing valid description</param>
		/// <param name="version">version of tool, or empty if it doesn't have one</param>
		/// <param name="minimumRole">string that's a minimum role required to use a tool: User, Manager, Administrator </param>
		/// <param name="notUsed">ignored</param>
		[AutoComplete(true)]
		public void AddTool(string name, string description, string version, string minimumRole, string notUsed)
		{
			// Inserts only the base row. Definition and category are filled in afterwards by
			// UpdateDefinitionXml and UpdateCategory.
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			using(SqlConnection cnn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] param = new SqlParameter[4];
				param[0] = new SqlParameter( "@name", name);
				param[1] = new SqlParameter( "@description", description);
				param[2] = new SqlParameter( "@version", version);
				param[3] = new SqlParameter( "@minimumRole", minimumRole);
				SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
					"INSERT INTO DeviceTypeSpecificTools (Name, Description, Version, MinimumRole)" +
					"VALUES (@name, @description, @version, @minimumRole)", param);
			}
		}

		/// <summary>
		/// Remove and repopulate tools in database
		/// </summary>
		[AutoComplete(true)]
		public void UpdateKnownTools()
		{
            // Rebuilds both tables from disk: they are emptied, then every
            // Tools\<folder>\ss_info*.xml is added. Apart from the construction check, failures
            // are logged, not thrown.
            string logData = String.Empty;
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			try
			{
				// First, remove all the tools from the database
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					// The deletes come before any file is read. A registry or directory error
					// after this point leaves the tables empty, and a crash part-way leaves only
					// the tools read so far.
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
						"DELETE FROM DeviceTypeSpecificTools");
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
						"DELETE FROM SupportedUserDefinedTools");
				}
				// Find SmartSystem root path from registry
				// from this point on, the  /tool folder will be tht/Tools/<toolfolder>
				// next, we will iterate through all *Info*.xml files in <toolfolder>.
				// For each file, we will read the definition, and add it to the DTST table
				// and it's supported components to the SupportedUserDefinedTool table
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SOFTWARE_STORE))
                {
                    string root = (string)reg.GetValue("RootPath");
                    // RootPath is joined with no separator, so it must end with a backslash. For
                    // example "C:\SS\" gives "C:\SS\Tools", while "C:\SS" would give "C:\SSTools".
                    string toolFolder = root + "Tools";
                    {
                        string[] subFolders = Directory.GetDirectories(toolFolder);
                        // iterate thru subfolders
                        foreach (string folder in subFolders)
                        {
                            // Only files directly inside each immediate subfolder of Tools are
                            // read. Files in Tools itself, or in deeper folders, are not.
                            string[] filenames = Directory.GetFiles(folder, "ss_info*.xml", SearchOption.TopDirectoryOnly);
                            // folder exists, continue: Add each file to registry
                            foreach (string filename in filenames)
                            {
                                try
                                {
                                    string toolName;
                                    string description;
                                    string version;
                                    string minimumRole;
                                    string category;
                                    XmlNode supportedComponentsListNode;
                                    if (File.Exists(filename))
                                    {
                                        Parser dstoolParser = new Parser();
                                        dstoolParser.LoadFile(filename);
                                        toolName = dstoolParser.findString("//ToolName");
                                        description = dstoolParser.findString("//Description");
                                        version = dstoolParser.findString("//Version");
                                        minimumRole = dstoolParser.findString("//MinimumRole");
                                        category = dstoolParser.findString("//Category");
                                        if (category == null)
                                        {
                                            category = String.Empty;
                                        }
                                        // ToolName, Description and Version are required. Category
                                        // and MinimumRole are optional.
                                        if (toolName == null || description == null || version == null)
                                        {
                                            Notify.writeEntryToLog("XML file does not meet the specifications for "
                                                + "a device type specific tool XML file: " + filename, EventLogEntryType.Warning);
                                            continue;
                                        }
                                        if (minimumRole == null || minimumRole == String.Empty)
                                        {
                                            // A missing role falls back to the most restrictive
                                            // level.
                                            minimumRole = "Administrator";
                                        }
                                        logData += "\r\nSuccessful tool XML file parse. Toolname: "
                                            + toolName + ", description: " + description +
                                            ", version: " + version + ", minimum role: " + minimumRole + "\r\n";
                                        // AddTool must run first, because UpdateDefinitionXml and
                                        // UpdateCategory only update an existing row by name. With
                                        // no row they change nothing.
                                        AddTool(toolName, description, version, minimumRole,
                                            null);
                                        // read the whole file on an xml document
                                        // update the xml file definition on DB
                                        XmlDocument doc = new XmlDocument();
                                        // With the resolver set to null, Load fetches no external
                                        // DTD or entity that the file refers to.
                                        doc.XmlResolver = null;
                                        doc.Load(filename);
                                        UpdateDefinitionXml(toolName, doc.OuterXml);
                                        UpdateCategory(toolName, category);
                                        // now do supported components
                                        // create a document fragment for the supported components
                                        supportedComponentsListNode = dstoolParser.findNode("//SupportedComponents");
                                        // iterate through the supported component elements, passing over comments
                                        foreach (XmlNode componentNode in supportedComponentsListNode.SelectNodes("*"))
                                        {
                                            // read type,family, model to call the method
                                            // addSupportedComponentEntry
                                            string type = componentNode.Attributes["Type"]?.Value;
                                            string family = componentNode.Attributes["Family"]?.Value;
                                            string model = componentNode.Attributes["Model"]?.Value;
                                            string toolPath = null;
                                            string arguments = null;
                                            XmlDocument componentDoc = new XmlDocument();
                                            // Copying the component into its own document keeps
                                            // //ToolPath and //CmdLineParameters inside this
                                            // component. Run against the original node, // would
                                            // search the whole file and return the first
                                            // component's values for every component.
                                            componentDoc.LoadXml(componentNode.OuterXml);
                                            XmlNode pathNode = componentDoc.SelectSingleNode("//ToolPath");
                                            if (pathNode != null)
                                            {
                                                toolPath = pathNode.InnerText;
                                            }
                                            XmlNode argNode = componentDoc.SelectSingleNode("//CmdLineParameters");
                                            if (argNode != null)
                                            {
                                                arguments = argNode.InnerText;
                                            }
                                            // A component missing any of Type, Family, Model,
                                            // ToolPath or CmdLineParameters is skipped. The tool
                                            // row added above stays, so the tool can exist with no
                                            // supported components.
                                            if (type != null && family != null && model != null && toolPath != null && arguments != null)
                                            {
                                                logData += "Successful supported device read. Type: "
                                                    + type + ", family: " + family + ", model: " + model + "   \r\n   ";
                                                addSupportedComponentEntry(type, family, model, toolName, toolPath, arguments);
                                            }
                                            else
                                            {
                                                Notify.writeEntryToLog("Unsuccessful supported component entry read in tool "
                                                    + "XML file: " + filename, EventLogEntryType.Information);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure skips only the rest of this file. Rows already
                                    // written for it stay.
                                    Notify.writeEntryToLog("Exception parsing tool definition from " +
                                        filename + ": " + e + "\n" + e.Message, EventLogEntryType.Error);
                                }
                            }
                        }
                        // Successful parses are collected into one Information entry, written once
                        // at the end.
                        if (logData != String.Empty)
                        {
                            Notify.writeEntryToLog(logData, EventLogEntryType.Information);
                        }
                    }
                }
			}
			catch (Exception e)
			{
				Notify.writeEntryToLog("Exception in UpdateKnownTools: " + e + "\n" + e.Message,
					EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Return tools supported by a given device type, model, and family
		/// </summary>
		/// <param name="type">string containing UidType</param>
		/// <param name="family">string containing UidFamily</param>
		/// <param name="model">string containing UidModel</param>
		/// <returns>string array containing tools</returns>
		[AutoComplete(true)]
		public string[] GetToolsByDeviceTypeFamilyModel(string type,
			string family, string model)
		{
            // Kept as an interface member. Every call logs an error and throws.
            string msg = "GetToolsForDeviceTypeFamilyModel should no longer be used. Use GetToolsForComponent or GetToolsForSoftwareUpgrade";
            Notify.writeEntryToLog(msg, EventLogEntryType.Error);
            throw new ApplicationException(msg);
		}

        [AutoComplete(true)]
        public string[] GetToolsForComponent(string queueName)
        {
            // Null is returned only after an exception has been logged. An empty or null queue
            // name still gets the two built-in tools.
            string[] retVal = null;
            try
            {
				// make sure the component isn't null or empty
                if ((queueName != null) && (queueName != String.Empty))
				{
					if(!m_bConstructed)
					{
						throw new InvalidOperationException("Object not constructed");
					}

					string uidType = null;
					string uidFamily = null;
					string uidModel = null;
					// get the UID information for the component
					using (NetworkDevice nd = new NetworkDevice())
					{
						uidType = nd.GetUidTypeByQueueName(queueName);
						uidFamily = nd.GetUidFamilyByQueueName(queueName);
						uidModel = nd.GetUidModelByQueueName(queueName);
					}
					List<string> list = new List<string>();
					using(SqlConnection cnn = new SqlConnection(m_sConnectString))
					{
						// Get names of tools for device type, uidFamily, and model
						SqlParameter[] param = new SqlParameter[3];
						param[0] = new SqlParameter( "@type", uidType);
						param[1] = new SqlParameter( "@family", uidFamily);
						param[2] = new SqlParameter( "@model", uidModel);
						// A '*' in a UID column matches any value, and all three columns must
						// match. For example, a row with type X, family '*' and model '*' covers
						// every family and model of type X.
						string sqlString = "SELECT Name FROM SupportedUserDefinedTools "
							+ "WHERE (UidType = @type OR UidType = '*') " +
							"AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')";
						SqlDataReader rdr  = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
						// fill up the tool list
						while(rdr.Read())
						{
							string toolName = rdr.GetString(0);                           
                            // One tool can match several rows, such as an exact-type row and a '*'
                            // row, and Contains keeps the name once. A tool refused by role is
                            // checked again for each further row.
                            if (!(list.Contains(toolName)))
                            {
                                // if tool has category value different than null or empty string, don't list it.
                                if (!doesToolHaveCategory(toolName))
                                {
                                    // check the minimum role
                                    string minimumRole = getMinimumRole(toolName);
                                    // Same nesting as isCallerInMinimumRole. A minimum role
                                    // matching none of the three prefixes keeps the tool out of
                                    // the list.
                                    if (minimumRole.ToLower().StartsWith("user"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                    else if (minimumRole.ToLower().StartsWith("manager"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                    else if (minimumRole.ToLower().StartsWith("administrator"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                }
                            }
						} //   end while loop
						rdr.Close();
					} //    end using statement
					// Always add the tree viewer and refresh tools
					list.Add(TOOL_NAME_REFRESH);
					list.Add(TOOL_NAME_TREE_VIEWER); 
					//Convert array list into a string array
					retVal = list.ToArray();
					// ToArray makes a copy, so clearing the list leaves retVal intact.
					list.Clear();
				}
				else
				{
					// return just the refresh and tree viewer tools
					retVal = new string[] { DeviceTypeSpecificTools.TOOL_NAME_REFRESH, DeviceTypeSpecificTools.TOOL_NAME_TREE_VIEWER };
				}
            }
            catch (XmlException xmle)
            {
                Notify.writeEntryToLog("XMLException in GetToolsForComponent: " + xmle.ToString() + "\r\n" +
                    xmle.StackTrace, EventLogEntryType.Error);
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception in GetToolsForComponent: " + e + " " +
                    e.Message, EventLogEntryType.Error);
            }
            return retVal;
        }

		/// <summary>
		/// Lists uncategorised tools whose definition has FolderSupport directly under the root
		/// element. Which devices in a folder qualify is worked out only at launch, in
		/// getComponentsInFolderForSelectedTool.
		/// </summary>
		[AutoComplete(true)]
		public string[] GetToolsForFolder(int folderId)
		{
			// now the String array[] is return at end of the routine to discard a warning
			string[] listOfTools = new string[0];
			// get all the tools
			string [] toolList = getAllDefinedTools();
			// create an empty list of strings
			List<string> toolsForFolder = new List<string>();
			// iterate on the tool list
			foreach (string tool in toolList)
			{
				// get raw xml
				string toolXml = GetDefinitionXml(tool);
				// load it on an xml document
				XmlDocument xDoc = new XmlDocument();
				xDoc.XmlResolver = null;
				xDoc.LoadXml(toolXml);
				// check if foldeeSupport section exists
				XmlNode folderSupportNode = xDoc.SelectSingleNode("//IntermecTool/FolderSupport");
				// if FolderSupport section exists
				if (folderSupportNode != null)
				{
					// if tool has category value different than null or empty string, don't list it.
                    if (!doesToolHaveCategory(tool))
					{
						// add it to  list 
						toolsForFolder.Add(tool);
					}
				}
			}
			listOfTools = toolsForFolder.ToArray();
			return listOfTools;
		}

        // Counterpart of GetToolsForComponent for Software Upgrade
        [AutoComplete(true)]
        public string[] GetToolsForSoftwareUpgrade(string softwareName)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] retVal = new string[0];
            // Callers below Manager get an empty array, whatever the tools' own minimum roles.
            // Those are applied only after this gate. An empty name or an error also returns an
            // empty array, never null.
            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
            {
                try
                {
                    // make sure the component isn't null or empty
                    if ((softwareName != null) && (softwareName.Length != 0))
                    {
                        if (!m_bConstructed)
                        {
                            throw new InvalidOperationException("Object not constructed");
                        }
                        string uidType = null;
                        string uidFamily = null;
                        string uidModel = null;
                        // get the UID information for the software component
                        using (DragItems di = new DragItems())
                        {
                            uidType = di.GetType(softwareName);
                            uidFamily = di.GetFamily(softwareName);
                            uidModel = di.GetModel(softwareName);
                        }
					
						List<string> list = new List<string>();
						using(SqlConnection cnn = new SqlConnection(m_sConnectString))
						{
							// Get names of tools for device type, uidFamily, and model
							SqlParameter[] param = new SqlParameter[3];
							param[0] = new SqlParameter( "@type", uidType);
							param[1] = new SqlParameter( "@family", uidFamily);
							param[2] = new SqlParameter( "@model", uidModel);
							string sqlString = "SELECT Name FROM SupportedUserDefinedTools "
								+ "WHERE (UidType = @type OR UidType = '*') " +
								"AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')";
							SqlDataReader rdr  = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
							// fill up the tool list
							while(rdr.Read())
							{
								string toolName = rdr.GetString(0);                           
                                if (!(list.Contains(toolName)))
                                {
                                    // if tool has category value different than null or empty string, don't list it.
                                    if (!doesToolHaveCategory(toolName))
                                    {
                                        // check the minimum role
                                        string minimumRole = getMinimumRole(toolName);
                                        if (minimumRole.ToLower().StartsWith("user"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("manager"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("administrator"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                    }
                                }
							} //   end while loop
							rdr.Close();
						} //    end using statement
						//Convert array list into a string array
						retVal = list.ToArray();
						list.Clear();
					}
                }
                catch (XmlException xmle)
                {
                    Notify.writeEntryToLog("XMLException in GetToolsForSoftwareUpgrade: " + xmle.ToString() + "\r\n" +
                        xmle.StackTrace, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Notify.writeEntryToLog("Exception in GetToolsForSoftwareUpgrade: " + e + " " +
                        e.Message, EventLogEntryType.Error);
                }
            }
            return retVal;
        }

		[AutoComplete(true)]
		public string[] GetToolsForLicense(string license)
		{
			// now the String array[] is return at end of the routine to discard a warning
            string[] retVal = new string[0];
			if(SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
				SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
			{
                try 
                {
				// make sure the component isn't null or empty
					if((license != null) && (license.Length != 0))
					{
						if(!m_bConstructed)
						{
							throw new InvalidOperationException("Object not constructed");
						}
						// Rows are matched on UidType "License" alone, so every non-empty license
						// string gets the same list.
						string uidType = "License"; 
						string uidFamily = "*";
						string uidModel = "*";
					
						List<string> list = new List<string>();
						using(SqlConnection cnn = new SqlConnection(m_sConnectString))
						{
							// Get names of tools for license
							SqlParameter[] param = new SqlParameter[3];
							param[0] = new SqlParameter( "@type", uidType);
							param[1] = new SqlParameter( "@family", uidFamily);
							param[2] = new SqlParameter( "@model", uidModel);
							string sqlString = "SELECT DISTINCT(Name) FROM SupportedUserDefinedTools "
								+ "WHERE UidType = @type";
							SqlDataReader rdr  = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
							// fill up the tool list
							while(rdr.Read())
							{
								string toolName = rdr.GetString(0);                          
                                if (!(list.Contains(toolName)))
                                {
                                    // if tool has category value different than null or empty string, don't list it.
                                    if (!doesToolHaveCategory(toolName))
                                    {
                                        // check the minimum role
                                        string minimumRole = getMinimumRole(toolName);
                                        if (minimumRole.ToLower().StartsWith("user"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("manager"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("administrator"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                    }
                                }
							} //   end while loop
							rdr.Close();
						} //    end using statement
						//Convert array list into a string array
						retVal = list.ToArray();
						list.Clear();
					}
				}
                catch (XmlException xmle)
                {
                    Notify.writeEntryToLog("XMLException in GetToolsForLicense: " + xmle.ToString() + "\r\n" +
                        xmle.StackTrace, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Notify.writeEntryToLog("Exception in GetToolsForLicense: " + e + " " +
                        e.Message, EventLogEntryType.Error);
                }
            }
			return retVal;
		}

		/// <summary>
		/// Launch a tool
		/// </summary>
		/// <param name="toolName">tool name</param>
		/// <param name="componentQueueName">queue name for component</param>
		[AutoComplete(true)]
		public void LaunchTool(string toolName, string componentQueueName)
		{
			// Every call throws. Launching goes through the GetToolPathAndCommandLineArguments
			// methods.
			throw new ApplicationException("LaunchTool should not be used.");
		}

		/// <summary>
		/// Return path to tool
		/// </summary>
		/// <param name="toolName">tool name</param>
		/// <returns>path to tool</returns>
		[AutoComplete(true)]
		public string GetPath(string toolName)
		{
            // Kept as an interface member. Every call logs an error and throws.
            string msg = "GetPath should no longer be used. Use GetToolPathAndCommandLineArguments instead.";
            Notify.writeEntryToLog(msg, EventLogEntryType.Error);
            throw new ApplicationException(msg);
		}

        [AutoComplete(true)]
        private string getToolPathForSupportedComponent(string toolName, string supportedComponentName, bool isNotSoftwareDataFile)
        {
            string uidType = null;
            string uidFamily = null;
            string uidModel = null;
            if (isNotSoftwareDataFile) 
            {
                using (NetworkDevice nd = new NetworkDevice())
                {
                    uidType = nd.GetUidTypeByQueueName(supportedComponentName);
                    uidFamily = nd.GetUidFamilyByQueueName(supportedComponentName);
                    uidModel = nd.GetUidModelByQueueName(supportedComponentName);
                }
            }
            else
            {
                using (DragItems di = new DragItems())
                {
                    uidType = di.GetType(supportedComponentName);
                    uidFamily = di.GetFamily(supportedComponentName);
                    uidModel = di.GetModel(supportedComponentName);
                }
            }
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not constructed"));
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[4];
                param[0] = new SqlParameter("@toolName", toolName);
                param[1] = new SqlParameter("@type", uidType);
                param[2] = new SqlParameter("@family", uidFamily);
                param[3] = new SqlParameter("@model", uidModel);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT Path FROM SupportedUserDefinedTools "
                    + "WHERE (Name = @toolName) AND (UidType = @type OR UidType = '*') " +
                    "AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

		private string getToolPathForLicense(string toolName, string license)
        {
            string uidType = "License";
            string uidFamily = "*";
            string uidModel = "*";
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not constructed"));
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[4];
                param[0] = new SqlParameter("@toolName", toolName);
                param[1] = new SqlParameter("@type", uidType);
                param[2] = new SqlParameter("@family", uidFamily);
                param[3] = new SqlParameter("@model", uidModel);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT Path FROM SupportedUserDefinedTools "
                    + "WHERE (Name = @toolName) AND (UidType = @type)", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

		private string getToolCommandTemplateForLicense(string toolName, string license)
        {
            string uidType = "License";
            string uidFamily = "*";
            string uidModel = "*";
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not constructed"));
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[4];
                param[0] = new SqlParameter("@toolName", toolName);
                param[1] = new SqlParameter("@type", uidType);
                param[2] = new SqlParameter("@family", uidFamily);
                param[3] = new SqlParameter("@model", uidModel);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT CommandTemplate FROM SupportedUserDefinedTools "
                    + "WHERE (Name = @toolName) AND (UidType = @type)", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

        /// <summary>
        /// Finds the executable and arguments for launching a tool on one target, which is either a
        /// network device queue name or a drag item. A failure comes back as an empty path with the
        /// reason in commandLineArguments. Refresh and IQueue tools also return an empty path, but
        /// with empty arguments, meaning there is no process for the caller to start.
        /// </summary>
        [AutoComplete(true)]
        public string GetToolPathAndCommandLineArguments(string toolName, string targetName, out string commandLineArguments)
        {
            // the "targetName" should be either of two things
            // a) a queue name indicating a network device component such as KeyLok2, Sound, etc.
            // b) dragItem because it's a drag item

            bool isNotSoftwareDataFile = false;
            try
            {
                Notify.writeEntryToLog("Received request for the command line arguments to launch tool " +
                    toolName + " for component " + targetName, EventLogEntryType.Information);
                string supportedName = null;
                using (NetworkDevice nd = new NetworkDevice())
                {
                    try
                    {
                        // If this call throws, the target is not a network device. The flag is set
                        // only after the call returns, so a throwing lookup leaves it false.
                        supportedName = nd.GetAssetMessageByQueueName(targetName);
                        isNotSoftwareDataFile = true;
                    }
                    catch (Exception)
                    {
                        isNotSoftwareDataFile = false;
                    }
                }
                // A blank asset message is handled like a failed lookup. The flag is reset so that
                // the drag item route is used everywhere below.
                if (supportedName == null || supportedName.Trim() == String.Empty)
                {
                    using (DragItems di = new DragItems())
                    {
                        supportedName = di.GetDefinitionString(targetName);
                        isNotSoftwareDataFile = false;
                    }
                }
                // Properties and Refresh are answered before the role check, so every caller may
                // use them. A stored tool with either name can never be launched through this
                // method.
                if (toolName == DeviceTypeSpecificTools.TOOL_NAME_TREE_VIEWER)
                {
                    string smartSystemPath = String.Empty;
                    // Connect to machine registry
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DeviceTypeSpecificTools.REGISTRY_KEY_SERVER))
                    {
                        smartSystemPath = (string)key.GetValue("RootPath");
                        // Without the separator the file name would join the last folder name:
                        // "C:\SS" has to become "C:\SS\AssetTreeViewer.exe", not
                        // "C:\SSAssetTreeViewer.exe".
                        if (!smartSystemPath.EndsWith("\\"))
                        {
                            smartSystemPath += "\\";
                        }
                    }
                    string treeViewPath = smartSystemPath + "AssetTreeViewer.exe";
                    Notify.writeEntryToLog("Server is providing the path to the tree viewer:\n" + treeViewPath +
                        "\nand these arguments:\n" + targetName, EventLogEntryType.Information);
                    // Quoting keeps a target name with spaces as one argument, so Queue A becomes
                    // "Queue A".
                    commandLineArguments = "\"" + targetName + "\"";
                    return treeViewPath;
                }
                if (toolName == DeviceTypeSpecificTools.TOOL_NAME_REFRESH)
                {
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        // Refresh only triggers a status update. The empty path tells the caller
                        // not to start a process.
                        nd.UpdateDeviceStatusByQueueName(targetName, true);
                    }
                    commandLineArguments = "";
                    return "";
                }
                // Only stored tools reach this check. A tool with no row gets an empty minimum
                // role and is refused.
                if (!isCallerInMinimumRole(toolName))
                {
                    commandLineArguments = "Error: User does not have permission to use " + toolName + ".";
                    return String.Empty;
                }
                // The flag picks three things together: the UID source for both lookups, the
                // %DeviceName% step and the expansion method. All three must keep following the
                // same value.
                string path = getToolPathForSupportedComponent(toolName, targetName, isNotSoftwareDataFile);
                string template = GetToolCommandTemplateForSupportedComponent(toolName, targetName, isNotSoftwareDataFile);
                // for non network device component, find the name then replace the name
                // to "%device name%" macro on the commanLine template
                if (isNotSoftwareDataFile)
                {
                    // %DeviceName% is replaced before expansion and only for network devices. The
                    // match is case-sensitive, so %devicename% is left as it is.
                    string deviceName = null;
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        try
                        {
                            // A failed name lookup substitutes an empty name instead of failing
                            // the launch.
                            deviceName = nd.GetNameByQueueName(targetName);
                        }
                        catch { }
                    }
                    if (deviceName == null)
                    {
                        deviceName = String.Empty;
                    }
                    template = template.Replace("%DeviceName%", deviceName);
                }
                string arguments = null;
                Notify.writeEntryToLog("Expanding xml over command template.\nXML:" + supportedName +
                    "\nCommand template:" + template, EventLogEntryType.Information);
                Parser p = new Parser(supportedName);
                // Network device asset messages use expandOverSimpleXml, and drag item definitions
                // use expandOverRawXml.
                if (isNotSoftwareDataFile)
                {
                    p.expandOverSimpleXml(template);
                }
                else
                {
                    p.expandOverRawXml(template);
                }
                arguments = p.GetExpandedString();
                Notify.writeEntryToLog("Calling Parser.expand() on " + template + " for this asset message " +
                    supportedName + " gave us this these command line arguments: "
                    + arguments, EventLogEntryType.Information);
                // need to determine is the tool path is "IQueue"
                // if so, the arguments need to be written into the appropriate queue
                // and no command line needs to be passed in return
                if (path == "IQueue")
                {
                    using (Notify nt = new Notify())
                    {
                        nt.OnRequestForIQueueWrite(arguments, targetName, null);
                    }
                    commandLineArguments = "";
                    return "";
                }
                Notify.writeEntryToLog("Returning tool path:\n" + path + "\nwith command arguments:\n" +
                    arguments, EventLogEntryType.Information);
                commandLineArguments = arguments;
                return path;
            }
            catch (Exception e)
            {
                // As on the other failure returns, the path is empty and the reason goes into
                // commandLineArguments.
                Notify.writeEntryToLog("Exception returning the path for: " + toolName + "\n and the" +
                    " required arguments for component: " + targetName + "\n" + e + "\n" + e.Message, EventLogEntryType.Error);
                commandLineArguments = "Exception returning the path for: " + toolName + "\n and the" +
                    " required arguments for component: " + targetName;
                return String.Empty;
            }
        }

        /// <summary>
        /// Builds one launch covering every eligible device in a folder. A single device is handed
        /// to the single-target route. Several devices need enough ss.autodeploy licenses and are
        /// written to a DeviceList file passed with /path. Errors come back as an empty path with
        /// an "Error:" message in commandLine.
        /// </summary>
        [AutoComplete(true)]
        public string GetToolPathAndCommandLineArgumentsForFolder(string toolName, int folderId, out string commandLine)
        {
            Notify.writeEntryToLog(toolName + " requested to be launched for folder " + folderId, EventLogEntryType.Information);
            string path = String.Empty;
            commandLine = String.Empty;
            try
            {
                // The role is checked first, so a refused caller triggers no definition parse,
                // device lookup or license query.
                if (!isCallerInMinimumRole(toolName))
                {
                    commandLine = "Error: User does not have permission to use " + toolName + ".";
                    return String.Empty;
                }
                string toolXmlDefinition = GetDefinitionXml(toolName);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(toolXmlDefinition);
                XmlNode folderSupportNode = xmlDoc.SelectSingleNode("//FolderSupport");
                if (folderSupportNode != null)
                {
                    // we need to get the path to the exe
                    // and the command line launch xml bit for each of the components/assets in the devicelist.
                    XmlNode exePathNode = xmlDoc.SelectSingleNode("//FolderSupport/ToolPath");
                    path = exePathNode.InnerText;
                    // Only the first Device element under FolderSupport/DeviceList is used, as the
                    // template repeated for every device.
                    XmlNode deviceExpandTemplateNode = xmlDoc.SelectSingleNode("//FolderSupport/DeviceList/Device");
                    // Without a Device template, none of the steps below run, and the tool path is
                    // returned with an empty command line.
                    if (deviceExpandTemplateNode != null)
                    {
                        // look through the devices in the folder that are eligable to have the selected tool launched 
                        // for, and create a completed device launch template for each of them
                        StringBuilder completedLaunchXml = new StringBuilder("<DeviceList>");
                        string[] components = getComponentsInFolderForSelectedTool(toolName, folderId);
                        if (components != null && components.Length > 0)
                        {
                            int deviceCount = components.Length;
                            // it is faster to handle 1 selected component doing the launch for folder special route through the code
                            // compared to the launch component route because the tool launch component requires a soap remoting call
                            // for each component to determine the tool launcher path and command line arguments, where as the 
                            // folder based route determines this from a single sql call
                            if (deviceCount == 1)
                            {
                                Notify.writeEntryToLog("Only one target component, " + components[0] + ", in the selected folder.  " +
                                    "Treating this as a tool launch for a single device.", EventLogEntryType.Information);
                                // The single-target route does its own role check and skips the
                                // license count entirely.
                                return GetToolPathAndCommandLineArguments(toolName, components[0], out commandLine);
                            }

                            // Find out how many devices support licenses the console has
                            int deviceSupportCount = 0;
                            try
                            {
                                LMApi lmApi = new LMApi();
                                DateTime versionToFind = Licenses.getDateBasedVersion();
                                // MMdd pads the month and day, so there are always four digits
                                // after the year's dot, even for single-digit months and days.
                                deviceSupportCount = lmApi.GetLicenseCount("ss.autodeploy", versionToFind.ToString("yyyy.MMdd"));
                            }
                            catch (Exception e)
                            {
                                // Any failure to read the count stops the launch rather than
                                // assuming a count.
                                string msg = "Error: could not retrieve license count.\r\n" + e;
                                Notify.writeEntryToLog(msg, EventLogEntryType.Error);
                                commandLine = msg;
                                return String.Empty;
                            }

                            if (deviceSupportCount <= 0)
                            {
                                string msg = "Error: No ss.autodeploy license is available. Please load an ss.autodeploy activation certificate by" +
                                    " right clicking on the License Manager component, selecting License Server Summary, and then choosing " +
                                    "Load Activation Certificate from the File menu.";
                                Notify.writeEntryToLog(msg, EventLogEntryType.Error);
                                commandLine = msg;
                                return String.Empty;
                            }
                            // The license count caps the folder size: with 5 licenses, a folder of
                            // 5 eligible devices launches and a folder of 6 is refused.
                            if (deviceSupportCount < deviceCount)
                            {
                                string msg = "Error: The ss.autodeploy feature only supports launching a tool on a " +
                                    "folder with " + deviceSupportCount +
                                    " components, and your target folder contains " + deviceCount + " components.  You may load additional " +
                                    "ss.autodeploy licenses by right clicking on the License Manager component, selecting" +
                                    " License Server Summary, and then choosing Load Activation Certificate from the File menu.";
                                Notify.writeEntryToLog(msg, EventLogEntryType.Error);
                                commandLine = msg;
                                return String.Empty;
                            }
                            foreach (string component in components)
                            {
                                string rawXml = null;
                                using (NetworkDevice nd = new NetworkDevice())
                                {
                                    // Each device is expanded from its own asset message against
                                    // the same template, and the results are joined in folder
                                    // order.
                                    rawXml = nd.GetAssetMessageByQueueName(component);
                                }
                                Parser p = new Parser(rawXml);
                                string deviceExpandTemplate = deviceExpandTemplateNode.OuterXml;
                                p.expandOverSimpleXml(deviceExpandTemplate);
                                string componentLaunchXml = p.GetExpandedString();
                                completedLaunchXml.Append(componentLaunchXml);
                            }
                            completedLaunchXml.Append("</DeviceList>");
                            // Now write it to a temp file instead of leaving it on the command line
                            // the tool gets when launched to avoid command line length limitations, and to avoid
                            // having all the packaged tools on the world have to handle the whole command line to file logic
                            // when component tools already handle command line files
                            string tempFileName = Path.GetTempFileName();
                            XmlDocument tempXmlDoc = new XmlDocument();
                            // Parsing the joined fragments again makes malformed expanded XML fail
                            // here, before the file is written. The catch below reports it.
                            tempXmlDoc.LoadXml(completedLaunchXml.ToString());
                            FileInfo xmlFileInfo = new FileInfo(tempFileName);
                            System.IO.FileStream fs = xmlFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                            System.IO.StreamWriter sw = new StreamWriter(fs);
                            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
                            xmlWriter.Formatting = Formatting.Indented;
                            xmlWriter.Indentation = 4;
                            tempXmlDoc.Save(xmlWriter);
                            xmlWriter.Close();
                            // The file name is quoted, so a temp path with spaces stays one
                            // argument.
                            commandLine = "/path \"" + tempFileName + "\"";
                        }
                        else
                        {
                            // no devices in the folder are eligable for having the selected script launched on them
                            commandLine = "Error: there are no suitable devices in the target folder.";
                            path = String.Empty;
                            return path;   // no devices to launch the tool on
                        }
                    }
                }
                else
                {
                    // no folder support in the definition xml
                    commandLine = "Error: folder support section not found in tool definition for " + toolName;
                    path = String.Empty;
                    return path;  // no devices to launch the tool on
                }
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Error launching tool for folder\r\n" + e, EventLogEntryType.Error);
                commandLine = "Error: " + e.GetType() + " when launching tool for folder.";
                path = String.Empty;
                return path;
            }
            // Reached after the launch file is written, or when FolderSupport has no Device
            // template.
            Notify.writeEntryToLog("Tool launch for folder.\r\nExecutable " + path + "\r\nCommand line: " +
                commandLine, EventLogEntryType.Information);
            return path;
        }

        /// <summary>
        /// Path and template come from the tool's row with UidType "License". The license value
        /// only fills %license%. With no such row, both come back empty without an error.
        /// </summary>
        [AutoComplete(true)]
        public string GetToolPathAndCommandLineArgumentsForLicense(string toolName, string license, out string commandLine)
        {
            // the "targetName" is the path of the tool to launch for the license
            string targetName = null;
            commandLine = String.Empty;
            try
            {
                Notify.writeEntryToLog("Received request for the command line arguments to launch tool " +
                    toolName + " for license " + license, EventLogEntryType.Information);
                if (!isCallerInMinimumRole(toolName))
                {
                    commandLine = "Error: User does not have permission to use " + toolName + ".";
                    return String.Empty;
                }
                targetName = getToolPathForLicense(toolName, license);
                string template = getToolCommandTemplateForLicense(toolName, license);
                // The replacement is case-sensitive. For example, template "-l %license%" with
                // license ABC gives "-l ABC".
                commandLine = template.Replace("%license%", license);
                Notify.writeEntryToLog("Returning tool path:\n" + targetName + "\nwith command arguments:\n" +
                    commandLine, EventLogEntryType.Information);
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception returning the path for: " + toolName + "\n and the" +
                    " required arguments for license: " + license + "\n" + e + "\n" + e.Message, EventLogEntryType.Error);
                commandLine = "Error: " + e.GetType() + " returning the path for " + toolName + "\n and the" +
                    " required arguments for license " + license;
                return String.Empty;
            }
            return targetName;
        }

        /// <summary>
        /// Stores the raw definition XML. The tool's row must already exist, so this follows
        /// AddTool.
        /// </summary>
        [AutoComplete(true)]
        public void UpdateDefinitionXml(string toolName, string definitionXml)
        {
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not yet constructed"));
            }
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[2];
                param[0] = new SqlParameter("@name", toolName);
                param[1] = new SqlParameter("@definition", definitionXml);
                SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
                    "UPDATE DeviceTypeSpecificTools SET DefinitionString = @definition WHERE Name = @name", param);
            }
        }

        [AutoComplete(true)]
        public string GetDefinitionXml(string toolName)
        {
            // Returns "" for no row or a NULL definition, the same rule as the other lookups.
            string returnValue = null;
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not constructed"));
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@toolName", toolName);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT DefinitionString FROM DeviceTypeSpecificTools "
                    + "WHERE Name = @toolName", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }
        #endregion
        #region IFolderExplore Members

        /// <summary>
        /// A non-empty category hides the tool from the plain lists, so it shows only through the
        /// category methods. The row must already exist.
        /// </summary>
        public void UpdateCategory(string toolName, string category)
        {
            if (!m_bConstructed)
            {
                throw (new InvalidOperationException("Object not yet constructed"));
            }
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[2];
                param[0] = new SqlParameter("@name", toolName);
                param[1] = new SqlParameter("@category", category);
                SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
                    "UPDATE DeviceTypeSpecificTools SET Category = @category WHERE Name = @name", param);
            }
        }

        /// <summary>
        /// Return categories supported on Console Version 3.0
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public string[] GetCategoriesForFolder(int folderId)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] listOfCateg = new string[0];
            // Tools with an empty Category are left out, so only real categories are listed.
            List<string> list = new List<string>();
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                string sqlString =
                    "SELECT DISTINCT(Category) FROM DeviceTypeSpecificTools";
                SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString);
                while (rdr.Read())
                {
                    string category = rdr.GetString(0);
                    if (category != null && category != string.Empty && !(list.Contains(category)))
                    {
                        list.Add(category);
                    }
                }
                rdr.Close();
            }
            listOfCateg = list.ToArray();
            return listOfCateg;
        }

        /// <summary>
        /// Return the list of tools supported in given folder for the given category
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public string[] GetToolsForFolderAndCategory(int folderId, string category)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] listOfTools = new string[0];
            // get all the tools
            string[] toolList = getAllDefinedTools();
            // create an empty list of strings
            List<string> toolsForFolder = new List<string>();
            // iterate on the tool list
            foreach (string tool in toolList)
            {
                // get raw xml
                string toolXml = GetDefinitionXml(tool);
                // load it on an xml document
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(toolXml);
                // check if foldeeSupport section exists
                XmlNode folderSupportNode = xDoc.SelectSingleNode("//IntermecTool/FolderSupport");
                // if FolderSupport section exists
                if (folderSupportNode != null)
                {
                    // Same exact, case-sensitive category match. Passing "" lists the
                    // uncategorised folder tools.
                    string toolCategory = getCategory(tool);
                    // if the category is equals to the tool category, add it to list
                    if (category == toolCategory)
                    {
                        // add it to  list 
                        toolsForFolder.Add(tool);
                    }
                }
            }
            listOfTools = toolsForFolder.ToArray();
            return listOfTools;
        }

        public string[] GetCategoriesForComponent(string queueName)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] listOfCateg = new string[0];
            // get all the device tools table categories
            List<string> list = new List<string>();
            // Same category list and rules as GetCategoriesForFolder.
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                string sqlString =
                    "SELECT DISTINCT(Category) FROM DeviceTypeSpecificTools";
                SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString);
                while (rdr.Read())
                {
                    string category = rdr.GetString(0);
                    if (category != null && category != string.Empty && !(list.Contains(category)))
                    {
                        list.Add(category);
                    }
                }
                rdr.Close();
            }
            listOfCateg = list.ToArray();
            return listOfCateg;
        }

        /// <summary>
        /// Return the list of tools for the given category
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public string[] GetToolsForComponentAndCategory(string queueName, string category)
        {
            // Unlike GetToolsForComponent, an empty queue name returns null here, and no built-in
            // tools are added.
            string[] retVal = null;
            try
            {
                // make sure the component isn't null or empty
                if ((queueName != null) && (queueName != String.Empty))
                {
                    if (!m_bConstructed)
                    {
                        throw new InvalidOperationException("Object not constructed");
                    }

                    string uidType = null;
                    string uidFamily = null;
                    string uidModel = null;
                    // get the UID information for the component
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        uidType = nd.GetUidTypeByQueueName(queueName);
                        uidFamily = nd.GetUidFamilyByQueueName(queueName);
                        uidModel = nd.GetUidModelByQueueName(queueName);
                    }
                    List<string> list = new List<string>();
                    using (SqlConnection cnn = new SqlConnection(m_sConnectString))
                    {
                        // Get names of tools for device type, uidFamily, and model
                        SqlParameter[] param = new SqlParameter[3];
                        param[0] = new SqlParameter("@type", uidType);
                        param[1] = new SqlParameter("@family", uidFamily);
                        param[2] = new SqlParameter("@model", uidModel);
                        string sqlString = "SELECT Name FROM SupportedUserDefinedTools "
                            + "WHERE (UidType = @type OR UidType = '*') " +
                            "AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')";
                        SqlDataReader rdr  = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
                        // fill up the tool list
                        while(rdr.Read())
						{
							string toolName = rdr.GetString(0);                           
                            if (!(list.Contains(toolName)))
                            {
                                // The match is exact and case-sensitive. An empty category selects
                                // the uncategorised tools, because getCategory turns a missing
                                // category into "".
                                string toolCategory = getCategory(toolName);
                                if (category == toolCategory)
                                {
                                    // check the minimum role
                                    string minimumRole = getMinimumRole(toolName);
                                    if (minimumRole.ToLower().StartsWith("user"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                    else if (minimumRole.ToLower().StartsWith("manager"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                            SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                    else if (minimumRole.ToLower().StartsWith("administrator"))
                                    {
                                        if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                        {
                                            list.Add(toolName);
                                        }
                                    }
                                }
                             }
                        } //   end while loop
                        rdr.Close();
                    } //    end using statement
                    //Convert array list into a string array
                    retVal = list.ToArray();
                    list.Clear();
                }
            }
            catch (XmlException xmle)
            {
                Notify.writeEntryToLog("XMLException in GetToolsForComponentAndCategory: " + xmle.ToString() + "\r\n" +
                    xmle.StackTrace, EventLogEntryType.Error);
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception in GetToolsForComponentAndCategory: " + e + " " +
                    e.Message, EventLogEntryType.Error);
            }
            return retVal;
        }

        /// <summary>
        /// Return the list of categories available to see the list of tools related for the available categories
        /// </summary>
        /// <param name="softwareName"></param>
        /// <returns></returns>
        public string[] GetCategoriesForSoftware(string softwareName)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] listOfCateg = new string[0];
            // get all the device tools table categories
            List<string> list = new List<string>();
            // Same category list and rules as GetCategoriesForFolder.
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                string sqlString =
                    "SELECT DISTINCT(Category) FROM DeviceTypeSpecificTools";
                SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString);
                while (rdr.Read())
                {
                    string category = rdr.GetString(0);
                    if (category != null && category != string.Empty && !(list.Contains(category)))
                    {
                        list.Add(category);
                    }
                }
                rdr.Close();
            }
            listOfCateg = list.ToArray();
            return listOfCateg;
        }

        /// <summary>
        /// Return the list of tools for the given category
        /// </summary>
        /// <param name="softwareName"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public string[] GetToolsForSoftwareAndCategory(string softwareName, string category)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] retVal = new string[0];
            // Same Manager or Administrator gate as GetToolsForSoftwareUpgrade, and the same
            // empty-array result.
            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
            {
                try
                {
                    // make sure the component isn't null or empty
                    if ((softwareName != null) && (softwareName.Length != 0))
                    {
                        if (!m_bConstructed)
                        {
                            throw new InvalidOperationException("Object not constructed");
                        }
                        string uidType = null;
                        string uidFamily = null;
                        string uidModel = null;
                        // get the UID information for the software component
                        using (DragItems di = new DragItems())
                        {
                            uidType = di.GetType(softwareName);
                            uidFamily = di.GetFamily(softwareName);
                            uidModel = di.GetModel(softwareName);
                        }

                        List<string> list = new List<string>();
                        using (SqlConnection cnn = new SqlConnection(m_sConnectString))
                        {
                            // Get names of tools for device type, uidFamily, and model
                            SqlParameter[] param = new SqlParameter[3];
                            param[0] = new SqlParameter("@type", uidType);
                            param[1] = new SqlParameter("@family", uidFamily);
                            param[2] = new SqlParameter("@model", uidModel);
                            string sqlString = "SELECT Name FROM SupportedUserDefinedTools "
                                + "WHERE (UidType = @type OR UidType = '*') " +
                                "AND (UidFamily = @family OR UidFamily = '*') AND (UidModel = @model OR UidModel = '*')";
                            SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
                            // fill up the tool list
                            while (rdr.Read())
                            {
                                string toolName = rdr.GetString(0);
                                if (!(list.Contains(toolName)))
                                {
                                    string toolCategory = getCategory(toolName);
                                    if (category == toolCategory)
                                    { 
                                        string minimumRole = getMinimumRole(toolName);
                                        if (minimumRole.ToLower().StartsWith("user"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("manager"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("administrator"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                    }
                                }
                            } //   end while loop
                            rdr.Close();
                        } //    end using statement
                        //Convert array list into a string array
                        retVal = list.ToArray();
                        list.Clear();
                    }
                }
                catch (XmlException xmle)
                {
                    Notify.writeEntryToLog("XMLException in GetToolsForSoftwareAndCategory: " + xmle.ToString() + "\r\n" +
                        xmle.StackTrace, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Notify.writeEntryToLog("Exception in GetToolsForSoftwareAndCategory: " + e + " " +
                        e.Message, EventLogEntryType.Error);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Return the list of categories available to see the list of tools related for the available categories
        /// </summary>
        /// <param name="licenseName"></param>
        /// <returns></returns>
        public string[] GetCategoriesForLicense(string licenseName)
        {
            string[] retVal = null;
            List<string> list = new List<string>();
            // Same category list and rules as GetCategoriesForFolder.
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                string sqlString =
                    "SELECT DISTINCT(Category) FROM DeviceTypeSpecificTools";
                SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString);
                while (rdr.Read())
                {
                    string category = rdr.GetString(0);
                    if (category != null && category != string.Empty && !(list.Contains(category)))
                    {
                        list.Add(category);
                    }
                }
                rdr.Close();
            }
            retVal = list.ToArray();
            return retVal;
        }

        /// <summary>
        /// Return the list of tools for the given category
        /// </summary>
        /// <param name="licenseName"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public string[] GetToolsForLicenseAndCategory(string licenseName, string category)
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] retVal = new string[0];
            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
            {
                try
                {
                    // make sure the component isn't null or empty
                    if ((licenseName != null) && (licenseName.Length != 0))
                    {
                        if (!m_bConstructed)
                        {
                            throw new InvalidOperationException("Object not constructed");
                        }
                        // License rows are matched on type alone, as in GetToolsForLicense.
                        string uidType = "License";
                        string uidFamily = "*";
                        string uidModel = "*";

                        List<string> list = new List<string>();
                        using (SqlConnection cnn = new SqlConnection(m_sConnectString))
                        {
                            // Get names of tools for license
                            SqlParameter[] param = new SqlParameter[3];
                            param[0] = new SqlParameter("@type", uidType);
                            param[1] = new SqlParameter("@family", uidFamily);
                            param[2] = new SqlParameter("@model", uidModel);
                            string sqlString = "SELECT DISTINCT(Name) FROM SupportedUserDefinedTools "
                                + "WHERE UidType = @type";
                            SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString, param);
                            // fill up the tool list
                            while (rdr.Read())
                            {
                                string toolName = rdr.GetString(0);
                                if (!(list.Contains(toolName)))
                                {
                                    string toolCategory = getCategory(toolName);
                                    if (category == toolCategory)
                                    {
                                        string minimumRole = getMinimumRole(toolName);
                                        if (minimumRole.ToLower().StartsWith("user"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("User") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("manager"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
                                                SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                        else if (minimumRole.ToLower().StartsWith("administrator"))
                                        {
                                            if (SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
                                            {
                                                list.Add(toolName);
                                            }
                                        }
                                    }
                                }
                            } //   end while loop
                            rdr.Close();
                        } //    end using statement
                        //Convert array list into a string array
                        retVal = list.ToArray();
                        list.Clear();
                    }
                }
                catch (XmlException xmle)
                {
                    Notify.writeEntryToLog("XMLException in GetToolsForLicenseAndCategory: " + xmle.ToString() + "\r\n" +
                        xmle.StackTrace, EventLogEntryType.Error);
                }
                catch (Exception e)
                {
                    Notify.writeEntryToLog("Exception in GetToolsForLicenseAndCategory: " + e + " " +
                        e.Message, EventLogEntryType.Error);
                }
            }
            return retVal;
        }

        #endregion

        #region Private methods

        /// <summary>
		/// Adds a supported component entry to the database
		/// </summary>
		/// <param name="type">string representing UidType</param>
		/// <param name="family">string representing UidFamily</param>
		/// <param name="model">string representing UidModel</param>
		/// <param name="toolName">string containing name of tool-must correspond to existing tool in registry</param>
		/// <param name="toolPath">string containing path to tool-use %ToolDir% macro to represent where device tools are installed</param>
		/// <param name="arguments">string containing command line template</param>
		private void addSupportedComponentEntry(string type, string family, string model,
			string toolName, string toolPath, string arguments)
		{
			// Errors are logged, not thrown, so one bad component row does not stop
			// UpdateKnownTools.
			try
			{
				if(!m_bConstructed)
				{
					throw new InvalidOperationException("Object not constructed");
				}
				using(SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					// Insert this row into the db
					SqlParameter[] param = new SqlParameter[6];
					param[0] = new SqlParameter("@type",type);

					param[1] = new SqlParameter("@family", family);
					param[2] = new SqlParameter("@model", model);
					param[3] = new SqlParameter("@toolName", toolName);
					param[4] = new SqlParameter("@path", toolPath);
					param[5] = new SqlParameter("@args", arguments);
            
					SqlHelper.ExecuteNonQuery(cnn, CommandType.Text,
						"INSERT INTO SupportedUserDefinedTools (UidType, UidFamily, UidModel, Name, Path, "
						+ "CommandTemplate) VALUES (@type, @family, @model, @toolName, " +
						"@path, @args)", param);
				}
			}
			catch (XmlException xmle)
			{
				Notify.writeEntryToLog("XMLException in addSupportedToolEntry: " + xmle.ToString() + "\r\n" +
					xmle.StackTrace, EventLogEntryType.Error);
			}
			catch (Exception e)
			{
				Notify.writeEntryToLog("Exception in addSupportedToolEntry: " + e + " " +
					e.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Determines which devices of the folder support the selected folder tool
		/// </summary>
		/// <param name="toolName"></param>
		/// <param name="folderId"></param>
		/// <returns></returns>
		private string[] getComponentsInFolderForSelectedTool(string toolName, int folderId)
		{
			// Returns the folder's devices, in folder order, that have at least one row for this
			// tool matching their UIDs, '*' rows included.
			List<string> list = new List<string>();
			string[] selectedFolderDevices = null;
			// get the devices for the requested folder
			using (Lan lan = new Lan())
			{
				selectedFolderDevices = lan.GetDeviceList(folderId);
			}
			// check each device in the queue that was fetched to see if it is eligible to have the requested tool launched on it from-
			// sql to tell if the tool is supported by the platform based on the uid's from xml of the network device
			foreach (string component in selectedFolderDevices)
			{
				string uidType = null;
				string uidFamily = null;
				string uidModel = null;
				// get the uid's for the network device
				using (NetworkDevice nd = new NetworkDevice())
				{
					uidType = nd.GetUidTypeByQueueName(component);
					uidFamily = nd.GetUidFamilyByQueueName(component);
					uidModel = nd.GetUidModelByQueueName(component);
				}
				using (SqlConnection cnn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] param = new SqlParameter[4];
					param[0] = new SqlParameter("@type", uidType);
					param[1] = new SqlParameter("@family", uidFamily);
					param[2] = new SqlParameter("@model", uidModel);
					param[3] = new SqlParameter("@tool", toolName);
					// Get names of tools for device type, uidFamily, and model
					string sqlString = "SELECT COUNT(*) FROM SupportedUserDefinedTools "
						+ "WHERE (Name = @tool) AND (UidType = @type OR UidType = '*') AND (UidFamily = @family OR UidFamily = '*') "
						+ "AND (UidModel = @model OR UidModel = '*')";
					// COUNT(*) comes back as a SQL int, which unboxes straight to int.
					int count = (int)SqlHelper.ExecuteScalar(cnn, CommandType.Text, sqlString, param);
					// if this component supported the tool, record that in our list of eligible devices
					if (count > 0)
					{
                        // but make sure not to add duplicate entries, especially because this related to launching the autodeploy
                        // in uPlanner (primary tool) or the console operations area (non-primary tool)
                        if (list.Contains(component) == false)
                        {
                            list.Add(component);
                        }
					}
				}
			}
			// return the list of eligible devices for the tool to be launched on
			return list.ToArray();
		}

        /// <summary>
        /// Return a list of all the rows for devicetypespecifictools
        /// This method will be used when dealing with category treatment.
        /// </summary>
        /// <returns></returns>
        private string[] getAllDefinedTools()
        {
            // now the String array[] is return at end of the routine to discard a warning
            string[] arrayOfTools = null;
            // Every tool name in DeviceTypeSpecificTools, each listed once.
            List<string> list = new List<string>();
            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                string sqlString =
                    "SELECT DISTINCT(Name) FROM DeviceTypeSpecificTools";
                SqlDataReader rdr = SqlHelper.ExecuteReader(cnn, CommandType.Text, sqlString);
                while (rdr.Read())
                {
                    string toolName = rdr.GetString(0);
                    if (toolName != null && !(list.Contains(toolName)))
                    {
                        list.Add(toolName);
                    }
                }
                rdr.Close();
            }
            // convert the list to an array
            arrayOfTools = list.ToArray();
            list.Clear();
            // return the names of tools
            return arrayOfTools;
        }

        /// <summary>
        /// Returns the category of the given tool
        /// </summary>
        /// <param name="toolName">string containing tool name to look up</param>
        /// <returns>string containing category: empty if not found</returns>
        private string getCategory(string toolName)
        {
            if (!m_bConstructed)
            {
                throw new InvalidOperationException("Object not constructed");
            }
            // This is a workaround to deal with a nasty memory leak observed
            // with Interix under .net compact framework 2.0
            System.GC.Collect();
            string returnValue;

            using (SqlConnection cnn = new SqlConnection(m_sConnectString))
            {
                // Get path to tool
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@toolName", toolName);
                object val = SqlHelper.ExecuteScalar(cnn, CommandType.Text,
                    "SELECT Category FROM DeviceTypeSpecificTools "
                    + "WHERE Name = @toolName", param);
                if (val != DBNull.Value && val != null)
                {
                    returnValue = (string)val;
                }
                else
                {
                    returnValue = "";
                }
            }   //   end  using
            return returnValue;
        }

        /// <summary>
        /// Return a bool determining if tool was categorised
        /// </summary>
        /// <param name="toolName"></param>
        /// <returns></returns>
        private bool doesToolHaveCategory(string toolName)
        {
            // A tool with no row or an empty category counts as uncategorised and appears in the
            // plain lists.
            string category = getCategory(toolName);
            if (category != null && category != String.Empty)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return a bool determining if tool is supported in a folder context
        /// check FolderSupport on xml definition
        /// </summary>
        /// <param name="toolName"></param>
        /// <returns></returns>
        private bool doesToolHaveFolderSupport(string toolName)
        {
            // get raw xml
            string toolXml = GetDefinitionXml(toolName);
            // load it on an xml document
            XmlDocument xDoc = new XmlDocument();
            // FolderSupport must sit directly under the root element, the same path
            // GetToolsForFolder checks.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(toolXml);
            // check if foldeeSupport section exists
            XmlNode folderSupportNode = xDoc.SelectSingleNode("//IntermecTool/FolderSupport");
            if (folderSupportNode != null)
            {
                return true;
            }
            return false;
        }

        #endregion
	}
}
