/*
 * A pooled Enterprise Services component that keeps a catalog of installable software items in two
 * SQL tables and answers questions about them. DragItems holds one row per item and
 * ComponentsSupportedByDataFiles holds one row per supported type, family and model, where '*' in
 * a column matches any value. UpdateKnownDragItems rebuilds both tables from the ss_info.xml
 * descriptors found under a store folder named in the registry. ExecuteToolOnItem and
 * ExecuteDropOnFolder turn a drop into an upgrade: they match target devices to catalog rows, find
 * the upgrader client, fill in a message template from its definition XML, and then either raise a
 * queue-write request or return arguments for a filter tool. Construct must run first, because
 * most methods refuse to work until it has stored the connection string.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.EnterpriseServices;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text;
using SmartSystemXmlTool;
using Microsoft.Win32;
using Microsoft.ApplicationBlocks.Data;
using Intermec.DeviceManagement.License;
using System.Collections.Generic;
using System.Threading;

namespace WelmeRen
{
	/// <summary>
	/// Just-in-time activation and pooling mean one instance serves many callers in turn, between
	/// 10 and 100 at a time, and COM+ calls Construct with the construction string after creating
	/// each one. The string below is the default that reaches Construct. Role-based access is
	/// enabled for three roles. Several methods make their own finer checks through
	/// SecurityCallContext.
	/// </summary>
	[JustInTimeActivation(true)]
	[EventTrackingEnabled]
	[ComponentAccessControl(true)]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	[ClassInterface(ClassInterfaceType.None)]
	[ObjectPooling(Enabled=true, MinPoolSize=10, MaxPoolSize=100)]
    [ConstructionEnabled(Default = "Server=(local)\\Intermec" +
			";Database=SystemMonitor" +
            ";Integrated Security=SSPI" +
            ";Connect Timeout=60")]

	/// <summary>
	/// Summary description for DragItems.
	/// </summary>
	public class DragItems : ServicedComponent, IDragItems
	{
		#region Constants
		/// <summary>
		/// Registry path under HKEY_LOCAL_MACHINE for the server's own settings.
		/// </summary>
		private const string REGISTRY_KEY_SERVER = @"Software\Intermec\SmartSystem\Server";
		/// <summary>
		/// Registry path under HKEY_LOCAL_MACHINE whose RootPath value gives the store root. The
		/// code appends "Software" and "Icons\" to it with no separator, so a RootPath of
		/// "D:\Store\" gives "D:\Store\Software". A root without a trailing backslash would give
		/// "D:\StoreSoftware".
		/// </summary>
		private const string REGISTRY_KEY_SOFTWARE_STORE = @"Software\Intermec\SmartSystem\Server\Software Store";
		#endregion
		#region Construct
        /// <summary>
        /// Set only by Construct. While it is false, most public methods throw
        /// InvalidOperationException before they touch the database. Pooled instances keep the
        /// value from one activation to the next.
        /// </summary>
        private bool m_bConstructed = false;

        /// <summary>
        /// Connection string from the COM+ construction string. Each database call opens a fresh
        /// SqlConnection with it and disposes it inside a using block, so no connection is held
        /// between calls.
        /// </summary>
        private string m_sConnectString = null;

        /// <summary>
        /// Constructor for Configured Services
        /// </summary>
        public DragItems()
        {
        }

        /// <summary>
        /// runs after constructor
        /// </summary>
        protected override void Construct(string s)
        {
            // The string is stored before the flag is set, so any method that sees m_bConstructed
            // true also has a connection string.
            m_sConnectString = s;
            m_bConstructed = true;
        }
        #endregion
        #region GetModel
		/// <summary>
		/// Gets a drag item's model, if one exists.
		/// </summary>
		/// <exception cref="InvalidOperationException">when object is not constructed</exception>
		/// <returns>The model of the drag item in question or an empty string</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public string GetModel(string itemName)
		{
			// Guard shared by the lookup methods: an instance that Construct has not run on fails
			// at once instead of opening a connection with a null string.
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            // The connection lives only for this one scalar query and is disposed when the using
            // block ends.
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                // ExecuteScalar returns the first column of the first row. A name with no row
                // gives null. If several rows share the name, whichever row comes back first is
                // used. A stored NULL comes back as DBNull, which the string cast does not accept.
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT UidModel FROM DragItems WHERE Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region GetType
		/// <summary>
		/// Gets a drag item's type, if one exists.
		/// </summary>
		/// <exception cref="InvalidOperationException">when object is not constructed</exception>
		/// <returns>The type of the drag item in question or an empty string</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public string GetType(string itemName)
		{
			// Overload of object.GetType taking a string, so GetType() with no argument still
			// returns the runtime type. IsBackupItem calls this overload.
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                // Reads UidType for the named item. Missing items give null, and IsBackupItem
                // treats null as not a backup.
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT UidType FROM DragItems WHERE Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region GetFamily
		/// <summary>
		/// Gets a drag item's family, if one exists.
		/// </summary>
		/// <exception cref="InvalidOperationException">when object is not constructed</exception>
		/// <returns>The family of the drag item in question or an empty string</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public string GetFamily(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                // Reads UidFamily. RenameDragItem compares this value to "Backup" to choose its
                // backup-specific path.
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT UidFamily FROM DragItems WHERE Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region GetDefinitionString
		/// <summary>
		/// Gets a drag item's definition string, if one exists.
		/// </summary>
		/// <exception cref="InvalidOperationException">when object is not constructed</exception>
		/// <returns>The definition string of the drag item in question or an empty string</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public string GetDefinitionString(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                // Reads the whole descriptor XML that UpdateKnownDragItems stored in the
                // DefinitionString column.
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT DefinitionString FROM DragItems WHERE Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region ExecuteToolOnItem
        /// <summary>
        /// Uses the indicated tool to perform an upgrade on the indicated device.
        /// </summary>
        /// <param name="softwareName">The name of the software to use for the upgrade.</param>
        /// <param name="concatenatedQueueNameToUpgrade">The concatenated queue name of the device to upgrade.</param>
        /// <returns>Empty if everything is OK, or an error message if something went badly.</returns>
		[AutoComplete]
        public string ExecuteToolOnItem(string softwareName, string concatenatedQueueNameToUpgrade)
        {
            // This guard sits outside the try below, so an unconstructed instance throws to the
            // caller instead of returning an error string.
            if(!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

            string retVal = null;
            string dropTool = null;
            string upgraderDefinitionXml = null;
            string upgraderConcatenatedQueueName = null;
            string action = null;
            string type = null;
            string family = null;
            string model = null;
            // -1 marks that no state has been read yet. When the lookup throws, the catch returns
            // before the state test, so -1 never reaches it.
            int state = -1;
            string reason = null;
            string uniqueIdString = null;

            // Any exception in the whole sequence, including XML parse and file errors, lands in
            // the catch at the end. There it becomes an error string that names the drop tool, the
            // target and the software.
            try //To get upgradee info
            {
                using (NetworkDevice nd = new NetworkDevice())
                {
                    type = nd.GetUidTypeByQueueName(concatenatedQueueNameToUpgrade);
                    family = nd.GetUidFamilyByQueueName(concatenatedQueueNameToUpgrade);
                    model = nd.GetUidModelByQueueName(concatenatedQueueNameToUpgrade);
                    state = nd.GetStateByQueueName(concatenatedQueueNameToUpgrade);
                    reason = nd.GetReasonByQueueName(concatenatedQueueNameToUpgrade);
                    // The target's unique ID comes back as raw bytes and is decoded as ASCII for
                    // the /uniqueId argument. Bytes above 0x7F decode as '?'.
                    byte[] uniqueIdArray = nd.GetUniqueIdByQueueName(concatenatedQueueNameToUpgrade);
                    uniqueIdString = Encoding.ASCII.GetString(uniqueIdArray);
                }

                // Only busy and disconnected block the target; every other state, including -1,
                // goes on.
                if (state == (int)State.Busy || state == (int)DeviceState.DISCONNECTED)
                {
                    // Each message ends with the last reason text reported for the target, so the
                    // caller sees why it is blocked.
                    if (state == (int)State.Busy)
                    {
                        retVal = "Error: The target component is currently busy and cannot be upgraded.\nThe target component reports this reason:\n" + reason;
                    }
                    else if (state == (int)DeviceState.DISCONNECTED)
                    {
                        retVal = "Error: The target component is currently disconnected and cannot be upgraded.\nThe target component last reported this reason:\n" + reason;
                    }
                    // The refusal is written to the event log as an error and also returned as the
                    // result. No exception reaches the caller.
                    Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                    return retVal;
                }

                // Logged before the catalog lookups, so the log records the request even when a
                // later step rejects it.
                Notify.writeEntryToLog("Server requested to upgrade " + concatenatedQueueNameToUpgrade + " with " + softwareName, System.Diagnostics.EventLogEntryType.Information);

                // GetDropToolQueueNameByTFM catches its own errors and returns null. A null tool
                // name then makes the next call return null without querying, so the caller gets
                // the "has not been discovered" message with empty parentheses.
                dropTool = this.GetDropToolQueueNameByTFM(softwareName, type, family, model);
                // Turns the client name stored in the catalog into the full queue name under which
                // the upgrader is registered in NetworkDevices.
                upgraderConcatenatedQueueName = this.getUpgraderConcatenatedQueueNameFromClientName(dropTool);
                if (upgraderConcatenatedQueueName == null)
                {
                    retVal = "Error: the required upgrade component (" + dropTool + ") has not been discovered.  SmartSystem Console cannot request it to upgrade " + concatenatedQueueNameToUpgrade + " with " + softwareName;
                    Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                    return retVal;
                }
                else //Continue with looking for the component definition
                {
                    //Get component info for upgrade server
                    string upgraderType = null;
                    string upgraderFamily = null;
                    string upgraderModel = null;
                    string upgraderReason = null;
                    int upgraderState = -1;
                    string assetMessage = null;

                    // The upgrader's identity and state come from its own queue name.
                    // assetMessage, though, belongs to the target device, because the template is
                    // later expanded against the target's data.
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        upgraderType = nd.GetUidTypeByQueueName(upgraderConcatenatedQueueName);
                        upgraderFamily = nd.GetUidFamilyByQueueName(upgraderConcatenatedQueueName);
                        upgraderModel = nd.GetUidModelByQueueName(upgraderConcatenatedQueueName);
                        upgraderState = nd.GetStateByQueueName(upgraderConcatenatedQueueName);
                        upgraderReason = nd.GetReasonByQueueName(upgraderConcatenatedQueueName);
                        assetMessage = nd.GetAssetMessageByQueueName(concatenatedQueueNameToUpgrade);
                    }

                    // A queue name found but no type recorded for it is treated the same as an
                    // upgrader that was never discovered.
                    if (upgraderType == null)
                    {
                        retVal = "Error: the required upgrade component (" + dropTool + ") has not been discovered.  SmartSystem Console cannot request it to upgrade " + concatenatedQueueNameToUpgrade + " with " + softwareName;
                        Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                        return retVal;
                    }

                    using (OidToDeviceType deviceXML = new OidToDeviceType())
                    {
                        // Looks up the upgrader's definition XML by its type, family and model. A
                        // null result means no definition is installed for that combination.
                        upgraderDefinitionXml = deviceXML.GetComponentXmlString(upgraderType, upgraderFamily, upgraderModel);
                    }
                    if (upgraderDefinitionXml == null)
                    {
                        retVal = "Error: the component info XML file for the required upgrade component (" + upgraderConcatenatedQueueName + ") has not been installed.  SmartSystems Console cannot request an upgrade of " + concatenatedQueueNameToUpgrade + " with " + softwareName;
                        Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                        return retVal;
                    }

                    // Only On lets the request through. ExecuteDropOnFolder logs any other
                    // state as "not On".
                    if(upgraderState != (int)State.On)
                    {
                        if(upgraderState == (int)State.Busy)
                            retVal = "Error: The upgrade component is currently busy and unable to perform the requested upgrade.\nThe upgrade component reports this reason:\n" + upgraderReason;
                        else if(upgraderState == (int)DeviceState.DISCONNECTED)
                            retVal = "Error: The upgrade component is currently disconnected and unable to perform the requested upgrade.\nThe upgrade component last reported this reason:\n" + upgraderReason;
                        else
                            retVal = "Error: The upgrade component is currently unable to perform the requested upgrade.\nThe upgrade component reports this reason:\n" + upgraderReason;

                        Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                        return retVal;
                    }
                    else// Process the component's definition for this particular upgrade
                    {
                        // Request an upgrade
                        string messageName = this.GetMessageNameByTFM(softwareName, type, family, model);
                        // GetPathByTFM returns the content directory of the matching
                        // supported-component row, or the item's own Path when that row has none.
                        string backupPath = this.GetPathByTFM(softwareName, type, family, model);
                        XmlDocument upgraderXml = new XmlDocument();
                        upgraderXml.LoadXml(upgraderDefinitionXml);
                        // Matches every Message element anywhere in the upgrader definition whose
                        // Name attribute equals the catalog's message name.
                        string messageXPath = "//Message[@Name='" + messageName + "']";
                        XmlNodeList messageList = upgraderXml.SelectNodes(messageXPath);
                        XmlNode chosenMessage = null;
                        bool groupMessageAvailable = false;
                        // Later matches overwrite earlier ones, so the last message that is not
                        // group-only wins. For example, with three messages of the same name (no
                        // attribute, GroupApplicable="false", GroupApplicable="TRUE"), the second
                        // is chosen and groupMessageAvailable becomes true. Other values such as
                        // "yes" count as neither.
                        foreach (XmlNode currNode in messageList)
                        {
                            XmlAttribute groupApplicableAtt = currNode.Attributes["GroupApplicable"];
                            if (groupApplicableAtt == null)
                            {
                                chosenMessage = currNode;
                            }
                            else
                            {
                                string gaValue = groupApplicableAtt.Value;
                                if (gaValue.ToLower() == "false")
                                {
                                    chosenMessage = currNode;
                                }
                                else if (gaValue.ToLower() == "true")
                                {
                                    groupMessageAvailable = true;
                                }
                            }
                        }
                        // No single-device candidate was found. The message tells a group-only
                        // definition apart from a name that does not appear at all.
                        if (chosenMessage == null)
                        {
                            if (groupMessageAvailable)
                            {
                                retVal = "Error: The component definition file for " + upgraderConcatenatedQueueName + " only contains a Group Applicable message matching message name " + messageName + ".  For single upgrades, a message that is not Group Applicable is required.";
                            }
                            else
                            {
                                retVal = "Error: No suitable message matching " + messageName + " was found in the component definition file of " + upgraderConcatenatedQueueName;
                            }
                            Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                            return retVal;
                        }
                        try
                        {
                            // A missing Action attribute makes the indexer return null, and
                            // reading Value then throws. The throw is caught, so action stays null
                            // and later appears as nothing after "/action" or as a null action in
                            // the write request.
                            action = chosenMessage.Attributes["Action"].Value;
                        }
                        catch (Exception)
                        {
                            //Ignore, because action is a non-mandatory attribute
                        }

                        // InnerXml is the markup inside the Message element, without the Message
                        // tag itself. An element with no children gives an empty string.
                        string unExpandedXml = chosenMessage.InnerXml;
                        if (unExpandedXml == null || unExpandedXml == String.Empty)
                        {
                            retVal = "Error: " + messageName + " was found within the component definition XML string for " + upgraderConcatenatedQueueName + ", but its contents were empty.";
                            Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                            return retVal;
                        }
                        else //Process unexpanded message
                        {
                            StringBuilder upgraderMessage = new StringBuilder(unExpandedXml);
                            // Placeholders are replaced before the parser expansion, and every
                            // occurrence is replaced. A null replacement value removes the
                            // placeholder text.
                            upgraderMessage.Replace("%ContentDirectory%", backupPath);
                            upgraderMessage.Replace("%GuiFileName%", softwareName);
                            // The parser is loaded with the target's asset message, and the filled
                            // template is expanded against it. Any status other than NoError stops
                            // the request before anything is sent.
                            Parser SmartSystemParse = new Parser();
                            SmartSystemParse.LoadXML(assetMessage);				// assetMessage = current XML file

                            if (SmartSystemParse.expandOverSimpleXml(upgraderMessage.ToString()) != Parser.StatusValue.NoError)
                            {
                                retVal = "Could not successfully expand:\n" + upgraderMessage.ToString();
                                Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                                return retVal;
                            }
                            else
                            {
                                // From here the variable holds the expanded message text, not the
                                // template.
                                unExpandedXml = SmartSystemParse.GetExpandedString();

                                //Send the IQ message
                                string toolPath = getFilterPathForMessage(upgraderDefinitionXml, messageName);
                                if (toolPath != null && toolPath != String.Empty)
                                {
                                    // GetTempFileName creates an empty file and returns its path.
                                    // The file is reopened with FileMode.Create, so it is
                                    // overwritten, and it is left in place for the tool to read.
                                    string tempFile = Path.GetTempFileName();
                                    XmlDocument backupMsgDoc = new XmlDocument();
                                    backupMsgDoc.LoadXml(unExpandedXml);
                                    FileInfo tempFileInfo = new FileInfo(tempFile);
                                    FileStream writeStream = tempFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                                    StreamWriter streamWriter = new StreamWriter(writeStream);
                                    // Closing the XmlTextWriter also closes the StreamWriter and
                                    // FileStream beneath it, which flushes the indented message to
                                    // disk before the path is handed out.
                                    XmlTextWriter myXmlTextWriter = new XmlTextWriter(streamWriter);
                                    myXmlTextWriter.Formatting = Formatting.Indented;
                                    myXmlTextWriter.Indentation = 4;
                                    backupMsgDoc.Save(myXmlTextWriter);
                                    myXmlTextWriter.Close();
                                    // Example: tool T, temp file F, action A, client D and ID U
                                    // give "\"T\" /path\"F\" /actionA /clientD /uniqueIdU". No
                                    // process is started here; the string is the method's result.
                                    string toolLaunchArgs = "\"" + toolPath + "\" /path\"" + tempFile + "\" /action" + action + " /client" + dropTool + " /uniqueId" + uniqueIdString;
                                    Notify.writeEntryToLog("Launching tool for backup request:\r\n" + toolLaunchArgs, EventLogEntryType.Information);
                                    return toolLaunchArgs;
                                }
                                else
                                {
                                    // A Notify instance raises the request to write the expanded
                                    // message into the upgrader's queue together with the action.
                                    using (Notify n = new Notify())
                                    {
                                        n.OnRequestForIQueueWrite(unExpandedXml, upgraderConcatenatedQueueName, action);
                                    }

                                    // The success report is returned as the result and also logged
                                    // as information.
                                    retVal = "SmartSystem Server sent " + upgraderConcatenatedQueueName + " the following IQueue message:\n" + unExpandedXml;
                                    Notify.writeEntryToLog(retVal, EventLogEntryType.Information);
                                }// Done parsing message
                            }//Done with msg XML file expand successfully
                        }//Done processing unexpanded message
                    }//Done processing component definition
                }//Found clientname and component definition
            }//getting upgradee information
            catch (Exception e)
            {
                // e is concatenated through ToString, so the returned text includes the exception
                // type, message and stack trace.
                retVal = "Error: Exception while requesting " + dropTool + " to update " + concatenatedQueueNameToUpgrade + " with " + softwareName + "\n" + e;
                Notify.writeEntryToLog(retVal, EventLogEntryType.Error);
                return retVal;
            }// Done with Exception

            return retVal;
        }//Done with function

        #endregion

        #region GetDragItemsForFolder
		/// <summary>
		/// Gets an array of all drag items that can be dropped on the given folder 
		/// </summary>
		/// <param name="folderID">Folder of server starts at 0</param>
        /// <role name="Manager"/>
        /// <role name="Administrator"/>
		/// <returns>
		/// Returns an array of all drag items that can be dropped on the given folder 
		/// </returns>
		[SecurityRole("Manager"),SecurityRole("Administrator")]
		[AutoComplete]
		public string[] GetDragItemsForFolder(int folderID)
		{
			// The empty array is what callers get when no data file matches or when the query
			// throws.
			string[] returnValue = new string[0];

            // Outside the try, so an unconstructed instance throws instead of returning an empty
            // array.
            if(!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

			try //Guarantee that no exceptions are exposed to higher levels
			{
				ArrayList retVal = new ArrayList();
			
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    // Lists the data files that support at least one device in the folder. Each of
                    // the three fields matches when it is equal or when the data file row holds
                    // '*'. The device table rows are filtered by LanID.
                    String sql = "SELECT DISTINCT(d.DataFileName) " +
                                 "FROM ComponentsSupportedByDataFiles d, NetworkDevices n " +
                                 "WHERE (d.UidType = n.UidType OR d.UidType = '*') " +
                                 "AND (d.UidFamily = n.UidFamily OR d.UidFamily = '*') " +
                                 "AND (d.UidModel = n.UidModel OR d.UidModel = '*') " +
                                 "AND (n.LanID = @folderID)";


                    SqlParameter[] param = new SqlParameter[1];
                    // A negative folder ID selects the hidden-folder query, which lists every data
                    // file whatever devices exist. The parameter is still built, with value 1 -
                    // folderID.
                    if (folderID < 0)
                    {
                        param[0] = new SqlParameter("@folderid", 1 - folderID);

                        // display all items for hidden folders
                        sql = "SELECT DISTINCT(cd.DataFileName) FROM ComponentsSupportedByDataFiles cd";
                    }
                    else
                    {
                        param[0] = new SqlParameter("@folderid", folderID);
                    }
                    SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, 
                        sql, param);
                    // Names are also deduplicated in memory, so the returned array keeps the order
                    // in which the reader produced them.
                    while (reader.Read())
                    {
                        string dataFileName = reader.GetString(0);
                        if (!retVal.Contains(dataFileName))
                        {
                            retVal.Add(dataFileName);
                        }
                    }
                    // The reader is closed before the connection is disposed.
                    reader.Close();
                }

				// The ArrayList is copied into a typed array. With zero matches the empty array
				// from the start is kept.
				if(retVal.Count > 0)
				{
					returnValue = new string[retVal.Count];
					for(int i = 0; i < retVal.Count; ++i)
					{
						returnValue[i] = (string)retVal[i];
					}
				}
				retVal.Clear();
				retVal = null;

			}
			catch(Exception e)
			{
				// The error is logged, and the method still returns normally with whatever array
				// was built, which is the empty one when the failure came before the copy.
				Notify.writeEntryToLog(e + " getting drag items for folder " + folderID + ": " + e.Message , EventLogEntryType.Error);
			}

			string saveToFile = string.Empty;
			foreach(string sfile in returnValue)
			{
				saveToFile += sfile + " ";
			}                       

			return returnValue;
		} // GetDragItemsForFolder
		#endregion
		#region GetDescription
		/// <summary>
		/// Gets a drag item's description, if one exists
		/// </summary>
		/// <exception cref="InvalidOperationException">when object is not constructed</exception>
		/// <returns>The description of the drag item in question</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public string GetDescription(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");
			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                // No row gives null. A row with a NULL description comes back as DBNull, which the
                // string cast does not accept.
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                            "SELECT d.Description FROM DragItems d WHERE d.Name = @itemname", param);
            }
            return retVal;
		}
		#endregion
		#region GetDeviceType
		/// <summary>
		/// Obsolete; a drag item's device type is no longer available.
		/// </summary>
		/// <exception cref="ApplicationException">always</exception>
		/// <returns>Never returns</returns>
		/// <param name="itemName">The name of the item in question.</param> 
		[AutoComplete]
		public int GetDeviceType(string itemName)
		{
			// this is obsolete, I just need to replace references to it
			string error = "GetDeviceType is no longer needed and should not be used.";
			// Every call logs and throws ApplicationException, so callers get no value from this
			// method.
			Notify.writeEntryToLog(error, EventLogEntryType.Error);
			throw new ApplicationException(error);
		}
		#endregion
		#region IsDropAllowed
		/// <summary>
		/// Determines if a drag item can be dropped on a certain network device/computer item  
		/// </summary>
        /// <role name="Manager"/>
        /// <role name="Administrator"/>
		/// <param name="dragItemName">
		/// Name of the drag item in question
		/// </param>
		/// <param name="dropQueueName">
		/// Name of the queue of the drop item in question
		/// </param>
		/// <returns>
		/// Returns true if the drag item can be dropped on that computer item, returns 
		/// false otherwise.
		/// </returns>
		[AutoComplete]
		public bool IsDropAllowed(string dragItemName, string dropQueueName)
		{
			// Stays false for callers outside the Manager and Administrator roles and whenever the
			// lookup or query throws.
			bool retVal = false;

			// Role membership comes from the COM+ call context of the current caller, on top of
			// the class-level role settings.
			if( SecurityCallContext.CurrentCall.IsCallerInRole("Manager") ||
				SecurityCallContext.CurrentCall.IsCallerInRole("Administrator") )
			{
				try //Guarantee that there will be no exceptions over the remote boundary
				{
					string type, family, model;
					// The drop target's type, family and model are read by queue name and then
					// matched against the data file's supported-component rows.
					using(NetworkDevice nd = new NetworkDevice())
					{
						type = nd.GetUidTypeByQueueName(dropQueueName);
						family = nd.GetUidFamilyByQueueName(dropQueueName);
						model = nd.GetUidModelByQueueName(dropQueueName);
					}

                    using (SqlConnection conn = new SqlConnection(m_sConnectString))
                    {
                        SqlParameter[] param = new SqlParameter[4];
                        param[0] = new SqlParameter("@dragItemName", dragItemName);
                        param[1] = new SqlParameter("@type", type);
                        param[2] = new SqlParameter("@family", family);
                        param[3] = new SqlParameter("@model", model);
                        String sql = "SELECT COUNT(*) " + 
                                     "FROM ComponentsSupportedByDataFiles " +
                                     "WHERE (DataFileName = @dragItemName) " +
                                     "AND (UidType = @type OR UidType = '*') " +
                                     "AND (UidFamily = @family OR UidFamily = '*') " +
                                     "AND (UidModel = @model OR UidModel = '*')";
                        // COUNT(*) comes back as a boxed int, so the direct cast holds. Any
                        // matching row, exact or wildcard, allows the drop.
                        int iResult = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                            sql, param);
                        if (iResult > 0)
                        {
                            retVal = true;
                            Notify.writeEntryToLog(dragItemName + " has permission to drop on " + dropQueueName, System.Diagnostics.EventLogEntryType.Information);
                        }
                       
                    }
				}
				catch(Exception e)
				{
					// Errors are logged and swallowed, and the method answers false.
					Notify.writeEntryToLog("Exception determining if " + dragItemName + " can be dropped on " + dropQueueName + "\n" + e + "\n" + e.Message, System.Diagnostics.EventLogEntryType.Error);
				}
			}

			return retVal;
		}
		#endregion

		#region UpdateKnownDragItems
		/// <summary>
		/// Rebuilds the whole catalog from disk. It empties both tables, reads each store
		/// subfolder's ss_info.xml, inserts one item row and its supported-component rows, and
		/// raises per-folder add notifications. At the end it sends a final list of every item that
		/// was fully processed.
		/// </summary>
		[AutoComplete]
		public void UpdateKnownDragItems()
		{
            // Checked before the try, so an unconstructed instance throws and neither table is
            // emptied.
            if(!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

			try //Guarantee no exceptions are exposed to higher levels
			{
				// Collects a text report of every successful parse. It is logged once at the end,
				// and only if it is non-empty.
				string retVal = string.Empty;

				// Both tables are emptied before the scan, so the catalog holds only what this run
				// adds. If the run stops early, the tables keep whatever was inserted up to that
				// point.
				using(SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					// delete contents of DragItems and ComponentsSupportedByDataFiles
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "DELETE FROM DragItems");
					SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "DELETE FROM ComponentsSupportedByDataFiles");
				}
				// notify if no dragItems
				using(Notify n = new Notify())
				{
					// Subscribers first receive an empty list, matching the cleared tables. The
					// complete list follows at the end of the scan.
					n.OnDragItemsUpdated(new string[0]);
				}

				// Parse software files over whole software store
				RegistryKey softwareStore = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SOFTWARE_STORE, false); // throws if unable
				// A missing key leaves softwareStore null, so this call throws. The outer catch
				// logs it and the run ends with both tables empty.
				string rootPath = (string)softwareStore.GetValue("RootPath"); // throws if unable
				softwareStore.Close();
				// For a RootPath of "D:\Store\" the items are read from "D:\Store\Software".
				string dataPath = rootPath + "Software";

				List<string> dragItemNames = new List<string>();

				// Only the direct subfolders are scanned, and each is expected to hold its own
				// descriptor. Deeper folders are not visited.
				String[] directories = Directory.GetDirectories(dataPath);
				foreach(String aDirectory in directories)
				{
					// Each folder has its own try, so a bad descriptor is logged and the scan
					// moves on to the next folder.
					try // To read the XML file
					{
						// Look for data xml file to determine if this is a data file
                        string xmlFilePath = aDirectory + @"\ss_info.xml";
						// A folder without ss_info.xml is skipped without any log entry.
						if(File.Exists(xmlFilePath))
						{
							Parser parse = new Parser();
							// findString results are treated as null when an element is absent,
							// which the completeness check below relies on.
							parse.LoadFile(xmlFilePath);
	
							// Final values
							string dataUpgradeName = parse.findString("//GuiFileName");
							string description = parse.findString("//GuiDescription");
							string version = parse.findString("//GuiFileVersion");
							string dataDirectory = parse.findString("//ContentDirectory");
							// ContentDirectory is optional. Mapping null to empty lets a
							// descriptor without it pass the completeness check.
							if(dataDirectory == null)
							{
								dataDirectory = string.Empty;
							}
							string iconPath = parse.findString("//FileIcon");
							string softwareType = parse.findString("//Type");
							string softwareFamily = parse.findString("//Family");
							string softwareModel = parse.findString("//Model");
                            // The full descriptor text is stored with the item. RenameDragItem
                            // later transforms this stored copy rather than re-reading the file.
                            string definitionString = parse.GetXmlString();

                            // If any required element is missing, a warning is logged and this
                            // folder is skipped before any row is written for it.
                            if (dataUpgradeName == null || description == null || version == null || dataDirectory == null ||
                                iconPath == null || softwareType == null || softwareFamily == null || softwareModel == null)
                            {
                                Notify.writeEntryToLog("XML file does not meet the specifications for a SmartSystem software upgrade XML file: " + xmlFilePath, System.Diagnostics.EventLogEntryType.Warning);
                                continue;
                            }

							string iconDir = rootPath + "Icons\\";
							// A non-blank icon name with no backslash is taken as relative to the
							// Icons folder. "disk.ico" becomes RootPath + "Icons\disk.ico", while
							// "sub\disk.ico" and blank names are kept as they are.
							if(iconPath.IndexOf("\\") < 0 && iconPath.Trim() != string.Empty)	// full path not specified
							{
								iconPath = iconDir + iconPath;
							}

							// One report entry per item; supported-component entries are added
							// after it.
							retVal += "Successful software data XML file parse. Software upgrade name: " + dataUpgradeName +
									"\ndescription: " + description + "\nversion: " + version + "\ndata path: " +
									dataDirectory + "\nicon: " + iconPath + "\r\n";

							// The item row is inserted before its supported-component rows, so a
							// failure in the component loop leaves the item row in place.
							addDataUpgradeToDatabase(dataUpgradeName, description, version, dataDirectory, iconPath, 
									softwareType, softwareFamily, softwareModel, definitionString, xmlFilePath );

							// Supported components write
							XmlNode supComponents = parse.findNode("//SupportedComponents");
							// "*" selects only child elements, so comments and text between
							// components are skipped. A descriptor without SupportedComponents
							// makes this throw after the item row exists. The folder is then
							// logged and left out of the final list.
							foreach(System.Xml.XmlNode upgradeableComponent in supComponents.SelectNodes("*"))
							{
								// A missing Type, Family or Model attribute reads as null, and the
								// check below passes over that component; comments are not read.
								string type = upgradeableComponent.Attributes["Type"]?.Value;
								string family = upgradeableComponent.Attributes["Family"]?.Value;
								string model = upgradeableComponent.Attributes["Model"]?.Value;

								string dropTool = null;
								string messageName = null;
								string contentDirectory = null;

								// Each component is copied into a document of its own so that the
								// "//" queries below search only that component. Run on the
								// original node, "//" would search the whole descriptor from its
								// root.
								XmlDocument componentDoc = new XmlDocument();
								componentDoc.LoadXml(upgradeableComponent.OuterXml);

								XmlNode dropToolNode = componentDoc.SelectSingleNode("//DropToolIQId");
								if(dropToolNode != null)
								{
									dropTool = dropToolNode.InnerText;
								}

								XmlNode messageNameNode = componentDoc.SelectSingleNode("//MessageName");
								if(messageNameNode != null)
								{
									messageName = messageNameNode.InnerText;
								}

								// A missing ContentDirectory is stored as empty. GetPathByTFM and
								// processUpgradeForGroup then fall back to the item's own Path.
								XmlNode contentDirNode = componentDoc.SelectSingleNode("//ContentDirectory");
								if(contentDirNode != null)
								{
									contentDirectory = contentDirNode.InnerText;
								}
								else
								{
									contentDirectory = string.Empty;
								}


								// Entries lacking an attribute, DropToolIQId or MessageName are
								// rejected here.
								if(type != null && family != null && model != null && dropTool != null && messageName != null)
								{
									// Only complete components are reported and inserted.
									// Incomplete ones get a warning and the next component is
									// read.
									retVal += "Successful supported device read. Type: " + type + "\nfamily: " + family + "\nmodel: " + 
										model + "\nDropToolIQId: " + dropTool + "\nMessageName: " + messageName +
										"\nContent directory: " + contentDirectory + "\r\n";

									addSupportedComponentEntry(type, family, model, dataUpgradeName, 
															   dropTool, messageName, contentDirectory);
								}
								else
								{
									Notify.writeEntryToLog("Unsuccessful supported component read in data upgrade XML file: " + xmlFilePath, EventLogEntryType.Warning);
								}
                            }

                            //Notify device manager that there is a new upgrade message for each device it applies to
                            ArrayList devicesThisAppliesTo = new ArrayList();
                            // After the rows are written, the same wildcard join as in
                            // GetDragItemsForFolder finds every folder (LanID) that holds a device
                            // this item now supports.
                            using (SqlConnection conn = new SqlConnection(m_sConnectString))
                            {
                                SqlParameter[] param = new SqlParameter[1];
                                param[0] = new SqlParameter("@dataFileName", dataUpgradeName);
                                SqlDataReader readLanID = SqlHelper.ExecuteReader(conn, CommandType.Text,
                                    "SELECT DISTINCT(n.LanID) FROM ComponentsSupportedByDataFiles d, NetworkDevices n WHERE (d.UidType = n.UidType OR d.UidType = '*') AND (d.UidFamily = n.UidFamily OR d.UidFamily = '*') AND (d.UidModel = n.UidModel OR d.UidModel = '*') AND (d.DataFileName = @dataFileName)", param);
                                while (readLanID.Read())
                                {
                                    devicesThisAppliesTo.Add(readLanID.GetInt32(0));
                                }
                                readLanID.Close();
                                readLanID = null;
                            }//Close the connection
                            // One add notification goes out per folder. Each call also passes
                            // whether the item is a backup, which IsBackupItem works out with
                            // three more lookups.
                            if (devicesThisAppliesTo.Count != 0)
                            {
                                using (Notify fireNewDragItemEvent = new Notify())
                                {
                                    for (int nextDevice = 0; nextDevice < devicesThisAppliesTo.Count; nextDevice++)
                                    {
                                        int lanID = (int)devicesThisAppliesTo[nextDevice];
                                        fireNewDragItemEvent.OnDragItemAdded(lanID, dataUpgradeName, description, iconPath, IsBackupItem(dataUpgradeName));
                                    }
                                }
                            }
                            else //This is a cheap hack to get the new drag item to be known from the root folder even when it doesn't apply to any devices yet
                            {
                                using (Notify fireNewDragItemEvent = new Notify())
                                {
                                    // -1 is passed as the LAN ID when no device matches yet.
                                    fireNewDragItemEvent.OnDragItemAdded(-1, dataUpgradeName, description, iconPath, IsBackupItem(dataUpgradeName));
                                }
                            }

                            //Last Action
                            dragItemNames.Add(dataUpgradeName); // screwy code to get around not knowing the data upgrade name until late in the process
						}
					} // To read the XML file
					catch(Exception e)
					{
						// The folder's error is logged with the full exception. Rows already
						// inserted for that folder stay, but its name is left out of the final
						// list.
						Notify.writeEntryToLog("Exception while looking for SmartSystem software definition in " + aDirectory + "\n" + e + "\n" + e.Message, EventLogEntryType.Error);
					} // End exception handler
				} // Done checking each directory under the Software folder

                using (Notify notify = new Notify())
                {
                    // The final list holds only items whose processing reached the last step
                    // without an exception.
                    notify.OnDragItemsUpdated(dragItemNames.ToArray());
                }

				// The report is logged only if at least one item was parsed.
				if(retVal != string.Empty)
				{
					Notify.writeEntryToLog(retVal, System.Diagnostics.EventLogEntryType.Information);
				}

			}
			catch(Exception e)
			{
				// A failure outside the per-folder handling, such as a missing registry value or
				// store folder, is logged here and the method returns normally.
				Notify.writeEntryToLog("Exception in UpdateKnownDragItems: " + e + "\n" + e.Message, EventLogEntryType.Error);
			}
		} // Done with UpdateKnownDragItems
		#endregion

		#region GetPath
		/// <summary>
		/// Returns the item's data folder as stored at catalog time, which DeleteDragItem deletes
		/// and the upgrade paths use as a fallback content directory.
		/// </summary>
		[AutoComplete]
		public string GetPath(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT d.Path FROM DragItems d WHERE d.Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region GetVersion
		/// <summary>
		/// Returns the version text taken from the descriptor's GuiFileVersion element.
		/// </summary>
		[AutoComplete]
		public string GetVersion(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT d.Version FROM DragItems d WHERE d.Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
		#region GetIconPath
		/// <summary>
		/// Returns the icon path after the Icons-folder expansion applied during the catalog
		/// rebuild.
		/// </summary>
		[AutoComplete]
		public string GetIconPath(string itemName)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");

			string retVal;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemname", itemName);
                retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                    "SELECT d.IconPath FROM DragItems d WHERE d.Name = @itemname", param);
            }
			return retVal;
		}
		#endregion
        #region GetDropToolQueueName
		[AutoComplete]
		public string GetDropToolQueueName(string itemName)
		{
            // Every call throws ApplicationException. The tool is now looked up by target type,
            // family and model instead.
            throw new ApplicationException("GetDropToolQueueName should no longer be used.  Instead get this information with GetDropToolQueueNameByTFM.");
		}
		#endregion
        #region GetDropToolQueueNameByTFM
        /// <summary>
        /// Returns the DropToolQueueName, a client name, of the first row for this item that
        /// matches the target, with '*' as a wildcard. When both exact and wildcard rows match, the
        /// query does not fix which row comes first.
        /// </summary>
        [AutoComplete]
        public string GetDropToolQueueNameByTFM(string itemName, string targetType, string targetFamily, string targetModel)
        {
            string retVal = null;

            try //Guarantee no exceptions exposed over remoting boundary
            {
                // The guard sits inside the try, so an unconstructed instance logs an error and
                // returns null instead of throwing.
                if (!m_bConstructed)
                    throw new System.InvalidOperationException("Object not constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] param = new SqlParameter[4];
                    param[0] = new SqlParameter("@itemname", itemName);
                    param[1] = new SqlParameter("@type", targetType);
                    param[2] = new SqlParameter("@family", targetFamily);
                    param[3] = new SqlParameter("@model", targetModel);
                    String sql = "SELECT DropToolQueueName " +
                                 "FROM ComponentsSupportedByDataFiles " +
                                 "WHERE (DataFileName = @itemname) " +
                                 "AND (UidType = @type OR UidType = '*') " +
                                 "AND (UidFamily = @family OR UidFamily = '*') " +
                                 "AND (UidModel = @model OR UidModel = '*')";
                    retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                        sql, param);
                }
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception in GetDropToolQueueNameByTFM:\n" + e, EventLogEntryType.Error);
            }
            // Null covers three cases: no matching row, an unconstructed instance, and a failed
            // query.
            return retVal;
        }
		#endregion
        #region GetMessageName
		[AutoComplete]
		public string GetMessageName(string itemName)
		{
			// Obsolete
			throw new ApplicationException("GetMessageName should no longer be used.  Use GetMessageNameByTFM instead.");
		}
        #endregion
        #region GetMessageNameByTFM
        /// <summary>
        /// Returns the MessageName of the first matching supported-component row. The name selects
        /// a Message element in the upgrader's definition XML.
        /// </summary>
        [AutoComplete]
        public string GetMessageNameByTFM(string itemName, string type, string family, string model)
        {
            string retVal = null;
            // Unlike GetDropToolQueueNameByTFM, this guard is outside the try, so an unconstructed
            // instance throws to the caller.
            if (!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

            try //Guarantee no exceptions exposed over remoting boundary
            {
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] param = new SqlParameter[4];
                    param[0] = new SqlParameter("@itemname", itemName);
                    param[1] = new SqlParameter("@type", type);
                    param[2] = new SqlParameter("@family", family);
                    param[3] = new SqlParameter("@model", model);
                    String sql = "SELECT MessageName " +
                                 "FROM ComponentsSupportedByDataFiles " +
                                 "WHERE (DataFileName = @itemname) " +
                                 "AND (UidType = @type OR UidType = '*') " +
                                 "AND (UidFamily = @family OR UidFamily = '*') " +
                                 "AND (UidModel = @model OR UidModel = '*')";
                    retVal = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, sql, param);
                }
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception in GetMessageNameByTFM:\n" + e, EventLogEntryType.Error);
            }
            return retVal;
        }
		#endregion
		#region DeleteDragItem
		/// <summary>
		/// Deletes an item's files, then its catalog rows, then announces the deletion. File errors
		/// only produce a warning, so the rows are removed even when the folders cannot be.
		/// </summary>
		[AutoComplete]
		public void DeleteDragItem(string itemName)
		{
			// Managers and Administrators may delete. Other callers get ApplicationException
			// before anything is touched.
			if(!SecurityCallContext.CurrentCall.IsCallerInRole("Manager") &&
				!SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
			{
				throw new ApplicationException("Error: User does not have permission to delete software.");
			}
			// first, attempt to delete the files directly
			try
			{
				// An unknown item gives a null path, and Directory.Delete then throws. The catch
				// logs a warning and the record deletion below still runs. An unconstructed
				// instance throws here too, is logged, and then fails at the guard further down.
				string path = GetPath(itemName);
				// Recursive, so the item's whole folder and everything in it are removed.
				Directory.Delete(path, true);

                // delete backup path from ComponentsSupportedByDataFiles if needed
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    // finds all BackupPaths for backup data item
                    SqlParameter[] param = new SqlParameter[1];
                    param[0] = new SqlParameter("@dataFileName", itemName);
                    // Supported-component rows may name their own content folders. Each distinct
                    // non-blank one is deleted too.
                    String sql = "SELECT DISTINCT(Path) FROM ComponentsSupportedByDataFiles WHERE DataFileName = @dataFileName";
                    SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, param);
                    while (reader.Read())
                    {
                        string backupPath = reader.GetString(0);
                        if (backupPath != null && backupPath.Trim() != string.Empty)
                        {
                            // A content folder that cannot be deleted is skipped silently so the
                            // remaining ones are still tried.
                            try
                            {
                                Directory.Delete(backupPath, true);
                            }
                            catch (Exception)
                            {
                                // It's no good, get rid of it
                            }
                        }
                    }
                    reader.Close();

                }
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception deleting the files for software " + itemName + "\n" + e, EventLogEntryType.Warning);
            }

            // always delete records! So they won't show up on next restart anyway
            if (!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[1];
                param[0] = new SqlParameter("@itemName", itemName);
                // The item row and all its supported-component rows are deleted by name as two
                // separate statements, not in one transaction.
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, 
                    "DELETE FROM DragItems WHERE Name = @itemName", param);
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, 
                    "DELETE FROM ComponentsSupportedByDataFiles WHERE DataFileName = @itemName", param);
            }
            using (Notify n = new Notify())
            {
                // Subscribers are told only after both deletes have run without throwing.
                n.OnDragItemDeleted(itemName);
            }
		}
		#endregion
		#region IsBackupItem
		/// <summary>
		/// Backup items are those whose type is "package" and family is "backup", compared without
		/// regard to case. The model must exist but its value is not checked. For example,
		/// "Package"/"Backup"/"X" is a backup, and an unknown name gives three nulls and false.
		/// </summary>
		[AutoComplete]
		public bool IsBackupItem(string itemName)
		{
            string type = GetType(itemName);
            string family = GetFamily(itemName);
            string model = GetModel(itemName);
            if (type != null && family != null && model != null && type.ToLower() == "package" && family.ToLower() == "backup")
            {
                return true;
            }
            return false;
		}
		#endregion
		#region GetSoftwareCompatibleWithThisComponentTFM
        [AutoComplete]
        public string[] GetSoftwareCompatibleWithThisComponentTFM(string type, string family, string model)
        {
            // Lists the data files whose supported rows match the given type, family and model,
            // with '*' as a wildcard per field. There is no constructed check; the connection
            // string is used as it stands.
            List<string> fileNameList = new List<string>();

                // DISTINCT already removes duplicates. The order of the names comes from SQL
                // Server and is not fixed by the query.
                using (SqlConnection sqlConn = new SqlConnection(m_sConnectString))
                {
                    List<SqlParameter> parameters = new List<SqlParameter>();
                    parameters.Add(new SqlParameter("@type", type));
                    parameters.Add(new SqlParameter("@family", family));
                    parameters.Add(new SqlParameter("@model", model));
                    SqlParameter[] paramArray = parameters.ToArray();
                    String sql = "SELECT DISTINCT(DataFileName) " +
                                 "FROM ComponentsSupportedByDataFiles " +
                                 "WHERE (UidType = @type OR UidType = '*') " +
                                 "AND (UidFamily = @family OR UidFamily = '*') " +
                                 "AND (UidModel = @model OR UidModel = '*')";
                    SqlDataReader reader = SqlHelper.ExecuteReader(sqlConn, CommandType.Text, sql, paramArray);
                    while (reader.Read())
                    {
                        fileNameList.Add(reader.GetString(0));
                    }
                    reader.Close();
                    reader = null;
                }                

            string[] returnValue = fileNameList.ToArray();
            return returnValue;
        }//done with function
		#endregion

		#region Helpers
		#region addDataUpgradeToDatabase
		/// <summary>
		/// Inserts one DragItems row from parsed descriptor values. The Path column receives the
		/// content directory, and XmlFilePath records where the descriptor lives so that renames
		/// can rewrite it.
		/// </summary>
		private void addDataUpgradeToDatabase(string dataUpgradeName, string description, string version, 
			string dataDirectory, string iconPath, string softwareType, string softwareFamily, string softwareModel,
            string definitionString, string xmlFilePath)
		{
			// Preventing exceptions from propigating through correctly because of configured objects in
			// pools and the such
			if(dataDirectory == null )
			{
				// The Path value is never null, so a missing ContentDirectory is stored as an
				// empty string.
				dataDirectory = string.Empty;
			}

			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[10];
                param[0] = new SqlParameter("@name", dataUpgradeName);
                param[1] = new SqlParameter("@description", description);
                param[2] = new SqlParameter("@version", version);
                param[3] = new SqlParameter("@dataDir", dataDirectory);
                param[4] = new SqlParameter("@iconPath", iconPath);
                param[5] = new SqlParameter("@type", softwareType);
                param[6] = new SqlParameter("@family", softwareFamily);
                param[7] = new SqlParameter("@model", softwareModel);
                param[8] = new SqlParameter("@definitionString", definitionString);
                param[9] = new SqlParameter("@xmlFilePath", xmlFilePath);
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO DragItems "
                    + "(Name, Description, Version, Path, IconPath, UidType, UidFamily, UidModel, DefinitionString, XmlFilePath)"
                    + "VALUES (@name, @description, @version, @dataDir, @iconPath, @type, @family, @model, @definitionString, @xmlFilePath)", param);
            }

		}//addDataUpgradeToDatabase
		#endregion
		#region addSupportedComponentEntry
		/// <summary>
		/// Inserts one ComponentsSupportedByDataFiles row. The drop tool's client name goes into
		/// the DropToolQueueName column and the content directory into Path.
		/// </summary>
		private void addSupportedComponentEntry(string type, string family, string model, string dataUpgradeName, 
			string dropToolClientName, string messageName, string contentDirectory)
		{
			if(!m_bConstructed)
				throw new System.InvalidOperationException("Object not constructed");
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[7];
                param[0] = new SqlParameter("@name", dataUpgradeName);
                param[1] = new SqlParameter("@type", type);
                param[2] = new SqlParameter("@family", family);
                param[3] = new SqlParameter("@model", model);
                param[4] = new SqlParameter("@dropToolClientName", dropToolClientName);
                param[5] = new SqlParameter("@messageName", messageName);
                param[6] = new SqlParameter("@contentDirectory", contentDirectory);
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO ComponentsSupportedByDataFiles "
                    + "(DataFileName, UidType, UidFamily, UidModel, DropToolQueueName, MessageName, Path)"
                    + "VALUES (@name, @type, @family, @model, @dropToolClientName, @messageName, @contentDirectory)", param);
            }
		}//addSupportedComponentEntry

		#endregion

        #endregion

        #region RenameDragItem
        /// <summary>
        /// Renames an item everywhere it is recorded. Backups move their folder through
        /// renameBackup. Other items get their descriptor file rewritten with the new GuiFileName,
        /// and both tables are updated in one transaction that restores the old file if it fails.
        /// </summary>
        [AutoComplete]
        public void RenameDragItem(string oldName, string newName)
        {
            // Enforce Administrator Only
            if (!SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
            {
                throw new ApplicationException("Error: User does not have permission to rename software.");
            }

            //disallow renaming AutoDeploy bundles
            if (String.Compare(GetModel(oldName), "autodeployconfig", true) == 0)
            {
                throw new ApplicationException("Error: AutoDeploy bundles may not be renamed.");
            }

            // Compared case-sensitively here, so only a family of exactly "Backup" takes the
            // folder-moving route, while IsBackupItem ignores case.
            if (GetFamily(oldName) == "Backup")
            {
                renameBackup(oldName, newName);
                return;
            }

            // open definition XML file and fill in name fields with new name
            string xslString =
               "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">\r\n                <xsl:output method=\"xml\" omit-xml-declaration=\"no\" indent=\"yes\" encoding=\"utf-8\"/>\r\n" +

                "\t\t\t\t<xsl:template match=\"GuiFileName\">\r\n" +
                "\t\t\t\t\t<xsl:element name=\"GuiFileName\">\r\n" +
                "\t\t\t\t\t\t<xsl:text>" + System.Security.SecurityElement.Escape(newName) + "</xsl:text>\r\n" +
                "\t\t\t\t\t</xsl:element>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +

                "\t\t\t\t<xsl:template match=\"@*|node()\">\r\n" +
                "\t\t\t\t  <xsl:copy>\r\n" +
                "\t\t\t\t    <xsl:apply-templates select=\"@*|node()\"/>\r\n" +
                "\t\t\t\t  </xsl:copy>\r\n" +
                "\t\t\t\t</xsl:template>\r\n" +
                "\t\t\t  </xsl:stylesheet>";

            if (!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[2];
                param[0] = new SqlParameter("@oldName", oldName);
                param[1] = new SqlParameter("@newName", newName);
                // Reads the stored descriptor and its file path. No row raises
                // FileNotFoundException carrying the old name.
                SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, "SELECT DefinitionString, XmlFilePath FROM DragItems WHERE Name = @oldName", param);
                if (!reader.Read())
                {
                    throw new System.IO.FileNotFoundException("Software item not found.", oldName);
                }
                String xmlString = reader.GetString(0);
                String xmlFilePath = reader.GetString(1);
                // The reader must be closed before the transaction and updates below can run on
                // the same connection.
                reader.Close();

                // create and apply XSLT transform
                XslCompiledTransform myXslTransform = new XslCompiledTransform();
                StringReader xslReader = new StringReader(xslString);
                // The stylesheet is an identity copy plus one template that replaces the content
                // of every GuiFileName element. SecurityElement.Escape turns characters such as &
                // and < into entities, so a name like "A&B" stays well-formed XML inside xsl:text.
                myXslTransform.Load(new XPathDocument(xslReader));
                StringReader stringReader = new StringReader(xmlString);
                XmlTextReader reader2 = new XmlTextReader(stringReader);
                // With no resolver, external DTDs and entities referenced by the stored XML are
                // not fetched while it is read.
                reader2.XmlResolver = null;

                StringBuilder sb = new StringBuilder("");
                StringWriter stringWriter = new StringWriter(sb);
                XmlTextWriter myWriter = new XmlTextWriter(stringWriter);
                myWriter.Formatting = Formatting.Indented;
                // The renamed descriptor is written into sb. The same text later goes into both
                // the file and the DefinitionString column.
                myXslTransform.Transform(reader2, myWriter);

                //backup XML file
                File.Move(xmlFilePath, xmlFilePath + ".save");
                // The file is first moved to ".save", which fails if that name already exists. The
                // transformed text is then written under the original name, so a failed update can
                // move the old file back.
                using (StreamWriter fileWriter = new StreamWriter(xmlFilePath))
                {
                    fileWriter.Write(sb.ToString());
                }
                // Both table updates run in one transaction, so the item and its component rows
                // change names together or not at all.
                SqlTransaction tran = conn.BeginTransaction();
                try
                {
                    // update oldName to newName in database
                    SqlParameter[] param2 = new SqlParameter[3];
                    // One parameter array serves both updates. The second statement uses only
                    // @oldName and @newName.
                    param2[0] = new SqlParameter("@oldName", oldName);
                    param2[1] = new SqlParameter("@newName", newName);
                    param2[2] = new SqlParameter("@newXml", sb.ToString());
                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE DragItems "
                        + "SET Name=@newName, DefinitionString=@newXml "
                        + "WHERE Name=@oldName", param2);
                    SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE ComponentsSupportedByDataFiles "
                        + "SET DataFileName=@newName "
                        + "WHERE DataFileName=@oldName", param2);

                    tran.Commit();
                }
                catch (Exception e)
                {
                    try
                    {
                        Notify.writeEntryToLog("Exception in renameDragItem:\n" + e, EventLogEntryType.Error);
                        // Rollback failures are logged but not thrown, so the file restore below
                        // is still attempted.
                        tran.Rollback();
                    }
                    catch (SqlException e1)
                    {
                        Notify.writeEntryToLog("Exception rolling back transaction in renameDragItem:\n" + e1, EventLogEntryType.Error);
                    }

                    //attempt to restore original XML file, logging any failure
                    try
                    {
                        // The new file is deleted before .save is moved back, because File.Move
                        // fails when the destination already exists.
                        File.Delete(xmlFilePath);
                        File.Move(xmlFilePath + ".save", xmlFilePath);
                    }
                    catch (Exception e2)
                    {
                        Notify.writeEntryToLog("Exception restoring original XML file\n" + e2, EventLogEntryType.Error);
                    }

                    // Rethrowing keeps the original exception. The rename notification is never
                    // sent for a failed rename.
                    throw;
                }
                //db transaction succeeded; delete save file
                File.Delete(xmlFilePath + ".save");
            }

            // Subscribers hear of the rename only after the commit and the removal of the .save
            // file.
            using (Notify n = new Notify())
            {
                n.OnDragItemRenamed(oldName, newName);
            }
        }
        #endregion

        #region DoesDirectoryExistForNewDragItemName
        /// <summary>
        /// Returns:
        /// true if:
        /// a) the registry for Software Store file path cannot be read
        /// b) Software store file path/software/newDragItemName exists
        /// false if:
        ///  a) newDragItemName is already valid (does not need to change)
        ///  b) Both the registry and directory read without errors and do not exist
        /// </summary>
        /// <param name="newDragItemName"></param>
        /// <returns></returns>
        [AutoComplete]
        public bool DoesDirectoryExistForNewDragItemName(string newDragItemName)
        {
            // True means the name cannot be used, whether because the folder exists, the name
            // escapes the store, or anything threw. False means the registry read worked and no
            // folder of that name exists.
            try
            {
                string softwareDirectory = string.Empty;
                using (RegistryKey softwareStore = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SOFTWARE_STORE, false)) // throws if unable
                {
                    string rootPath = (string)softwareStore.GetValue("RootPath"); // throws if unable
                    // For a RootPath of "D:\Store\" and a name of "New", this checks
                    // "D:\Store\Software\New".
                    softwareDirectory = rootPath + @"Software\" + newDragItemName;
                    // A name that resolves outside the Software folder is reported as taken.
                    // "..\x" resolves to "D:\Store\x", and an empty name resolves to the Software
                    // folder itself, so both return true.
                    if (!isInsideFolder(rootPath + "Software", softwareDirectory))
                    {
                        return true;
                    }
                }
                return System.IO.Directory.Exists(softwareDirectory);
            }
            catch (Exception)
            {
                // Any failure, such as a missing registry key or a name with characters that paths
                // do not allow, is reported as taken.
                return true;
            }
        }

        /// <summary>
        /// True only when candidate resolves to something strictly below baseFolder. Relative parts
        /// such as ".." are resolved first, and case is ignored.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string candidate)
        {
            // The trailing separator is forced on so that a sibling with the same prefix does not
            // match. With a base of "D:\Store\Software\", "D:\Store\SoftwareX" fails while
            // "D:\Store\Software\X" passes.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullCandidate = Path.GetFullPath(candidate);
            // The length test rejects the base folder itself, whose full path equals fullBase, or
            // is one character shorter once its trailing separator is gone.
            return fullCandidate.Length > fullBase.Length &&
                fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
        #region renameBackup
        /// <summary>
        /// Moves the backup's folder to the new name and rewrites the paths recorded for it. Every
        /// failure, including the store check, is logged as a warning and rethrown, so
        /// RenameDragItem fails with it.
        /// </summary>
        private void renameBackup(string oldName, string newName)
        {
            // Renaming to the same name does nothing: no file work, no database change and no
            // notification.
            if (oldName == newName) return;

            // I don't expect that this will fail, but I'll do a try/catch just in case
            try
            {
                // get SoftwareStore Root Path
                RegistryKey softwareStore = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_SOFTWARE_STORE, false);
                // The store root is read the same way UpdateKnownDragItems reads it. A missing key
                // makes GetValue throw, and the catch at the end logs and rethrows.
                string rootPath = (string)softwareStore.GetValue("RootPath");
                softwareStore.Close();


                // do expensive file work
                // Copy old folder to new Folder, delete old Folder, and change XML file as needed.

                string oldFolderName = rootPath + @"Software\" + oldName;
                // For a RootPath of "D:\Store\", renaming "Bk1" to "Bk2" moves
                // "D:\Store\Software\Bk1" to "D:\Store\Software\Bk2".
                string newFolderName = rootPath + @"Software\" + newName;
                if (!isInsideFolder(rootPath + "Software", oldFolderName) ||
                    !isInsideFolder(rootPath + "Software", newFolderName))
                {
                    throw new ApplicationException("Error: Software name must refer to a folder within the software store.");
                }
                // Set Directory.Move to use a cleared path
                if (Directory.Exists(newFolderName))
                {
                    // Directory.Delete without the recursive flag removes only an empty folder. A
                    // non-empty folder at the new name makes it throw, which stops the rename
                    // before anything has moved.
                    Directory.Delete(newFolderName);
                }
                // Now, Directory.Move should work
                Directory.Move(oldFolderName, newFolderName);
                // The folder has moved by now, so the descriptor is read from the new location.
                // The path is set again after the database read.
                string xmlFilePath = newFolderName + @"\ss_info.xml";

                // open definition XML file and fill in name fields with new name
                string xslString =
                    // Allows us to keep the original format
                    "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">\r\n                <xsl:output method=\"xml\" omit-xml-declaration=\"no\" indent=\"yes\" encoding=\"utf-8\"/>\r\n" +

                    // Tells .NET where to find name/content directory values and what to change them to
                    "\t\t\t\t<xsl:template match=\"GuiFileName\">\r\n" +
                    "\t\t\t\t\t<xsl:element name=\"GuiFileName\">\r\n" +
                    "\t\t\t\t\t\t<xsl:text>" + System.Security.SecurityElement.Escape(newName) + "</xsl:text>\r\n" +
                    "\t\t\t\t\t</xsl:element>\r\n" +
                    "\t\t\t\t</xsl:template>\r\n" +
                    "\t\t\t\t<xsl:template match=\"ContentDirectory\">\r\n" +
                    "\t\t\t\t\t<xsl:element name=\"ContentDirectory\">\r\n" +
                    "\t\t\t\t\t\t<xsl:text>" + System.Security.SecurityElement.Escape(newFolderName) + "</xsl:text>\r\n" +
                    "\t\t\t\t\t</xsl:element>\r\n" +
                    "\t\t\t\t</xsl:template>\r\n" +

                    // Copies everything else unchanged
                    "\t\t\t\t<xsl:template match=\"@*|node()\">\r\n" +
                    "\t\t\t\t  <xsl:copy>\r\n" +
                    "\t\t\t\t    <xsl:apply-templates select=\"@*|node()\"/>\r\n" +
                    "\t\t\t\t  </xsl:copy>\r\n" +
                    "\t\t\t\t</xsl:template>\r\n" +
                    "\t\t\t  </xsl:stylesheet>";

                // open definition XML file and fill in name fields with new name
                if (!m_bConstructed)
                    throw new System.InvalidOperationException("Object not constructed");
                // Like RenameDragItem, but this stylesheet also rewrites ContentDirectory to the
                // new folder, and the update below also changes Path and XmlFilePath.
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] param = new SqlParameter[2];
                    param[0] = new SqlParameter("@oldName", oldName);
                    param[1] = new SqlParameter("@newName", newName);
                    SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, "SELECT DefinitionString, XmlFilePath FROM DragItems WHERE Name = @oldName", param);
                    if (!reader.Read())
                    {
                        throw new System.IO.FileNotFoundException("Software item not found.", oldName);
                    }
                    String xmlString = reader.GetString(0);
                    xmlFilePath = reader.GetString(1);
                    reader.Close();
                    // The stored XmlFilePath still points into the old folder, so it is replaced
                    // with the descriptor's path in the moved folder.
                    xmlFilePath = newFolderName + @"\ss_info.xml";

                    // create and apply XSLT transform
                    XslCompiledTransform myXslTransform = new XslCompiledTransform();
                    StringReader xslReader = new StringReader(xslString);
                    // The stylesheet replaces both GuiFileName and ContentDirectory and copies
                    // every other node unchanged.
                    myXslTransform.Load(new XPathDocument(xslReader));
                    StringReader stringReader = new StringReader(xmlString);
                    XmlTextReader reader2 = new XmlTextReader(stringReader);
                    reader2.XmlResolver = null;

                    StringBuilder sb = new StringBuilder("");
                    StringWriter stringWriter = new StringWriter(sb);
                    XmlTextWriter myWriter = new XmlTextWriter(stringWriter);
                    myWriter.Formatting = Formatting.Indented;
                    myXslTransform.Transform(reader2, myWriter);

                    //backup XML file
                    File.Move(xmlFilePath, xmlFilePath + ".save");
                    // Same .save step as RenameDragItem, applied inside the moved folder.
                    using (StreamWriter fileWriter = new StreamWriter(xmlFilePath))
                    {
                        fileWriter.Write(sb.ToString());
                    }
                    // Read backup XML file, and make changes
                    DirectoryInfo Dir = new DirectoryInfo(newFolderName);
                    // Other XML files at the top level of the moved folder are rewritten with a
                    // plain text replace. Any occurrence of the old name changes, including one
                    // inside a longer word, so renaming "Bk1" to "Bk2" also turns "Bk10" into
                    // "Bk20".
                    FileInfo[] XmlFiles = Dir.GetFiles("*.xml");
                    foreach (FileInfo aFile in XmlFiles)
                    {
                        // The descriptor was already rewritten by the transform, and the lowercase
                        // comparison keeps it out of the text replace whatever its case.
                        if (aFile.Name.ToLower() != "ss_info.xml")
                        {
                            StreamReader backupXml = aFile.OpenText();
                            StringBuilder backupXmlContents = new StringBuilder(backupXml.ReadToEnd());
                            backupXml.Close();

                            if (backupXmlContents.ToString().Contains(oldName))
                            {
                                backupXmlContents.Replace(oldName, newName);
                                // Creates or Moves Backup XML File
                                using (StreamWriter writer = new StreamWriter(aFile.FullName, false))
                                {
                                    writer.Write(backupXmlContents.ToString());
                                }
                            }
                            //Else, we don't care about this XML file 
                        }
                    }//Done finding backup XML files
                    // Done editing backup XML file, and renaming software directory (Won't always be rename, but we just moved it)

                    SqlTransaction tran = conn.BeginTransaction();
                    // The transaction updates the item's name, descriptor text, descriptor path
                    // and folder path, then renames its component rows.
                    try
                    {
                        // update oldName to newName in database
                        SqlParameter[] param2 = new SqlParameter[5];
                        param2[0] = new SqlParameter("@oldName", oldName);
                        param2[1] = new SqlParameter("@newName", newName);
                        param2[2] = new SqlParameter("@newXml", sb.ToString());
                        // The new descriptor path and folder are computed again from
                        // newFolderName, matching what the files now hold.
                        param2[3] = new SqlParameter("@newXmlPath", newFolderName + @"\ss_info.xml");
                        param2[4] = new SqlParameter("@newPath", newFolderName);
                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE DragItems "
                            + "SET Name=@newName, DefinitionString=@newXml, "
                            + "XmlFilePath=@newXmlPath, Path=@newPath "
                            + "WHERE Name=@oldName", param2);
                        SqlHelper.ExecuteNonQuery(tran, CommandType.Text, "UPDATE ComponentsSupportedByDataFiles "
                            + "SET DataFileName=@newName "
                            + "WHERE DataFileName=@oldName", param2);

                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Notify.writeEntryToLog("Exception in renameDragItem:\n" + e, EventLogEntryType.Error);
                            tran.Rollback();
                        }
                        catch (SqlException e1)
                        {
                            Notify.writeEntryToLog("Exception rolling back transaction in renameDragItem:\n" + e1, EventLogEntryType.Error);
                        }

                        //attempt to restore original XML file and folder, logging any failure
                        try
                        {
                            // The restore moves the descriptor back first and then moves the
                            // folder back to its old name. A failure is logged, and the original
                            // exception is still rethrown.
                            File.Delete(xmlFilePath);
                            File.Move(xmlFilePath + ".save", xmlFilePath);
                            Directory.Move(newFolderName, oldFolderName);
                        }
                        catch (Exception e2)
                        {
                            Notify.writeEntryToLog("Exception restoring original XML file\n" + e2, EventLogEntryType.Error);
                        }

                        throw;
                    }
                    //db transaction succeeded; delete save file
                    File.Delete(xmlFilePath + ".save");

                } // scope of conn

                // The notification is sent only after a committed rename.
                using (Notify n = new Notify())
                {
                    n.OnDragItemRenamed(oldName, newName);
                }
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception while renaming backup software from " + oldName + " to " + newName + "\r\n" + e, EventLogEntryType.Warning);
                throw;
            }
        }//done with renaming backups
        #endregion

        #region IsDropAllowedOnFolder
        #region iddofregions
        /// <summary>
        /// Determines if a drag item can be dropped on at least one component in a folder
        /// </summary>
        /// <param name="dragItemName"></param>
        /// <param name="folder"></param>
        /// <returns></returns>
        [AutoComplete()]
        public bool IsDropAllowedOnFolder(string dragItemName, int folder)
        {
            // Callers outside the two roles get false, not an exception. An unconstructed instance
            // throws.
            if (SecurityCallContext.CurrentCall.IsCallerInRole("Manager") || SecurityCallContext.CurrentCall.IsCallerInRole("Administrator"))
            {
                if (!m_bConstructed)
                    throw new System.InvalidOperationException("Object not constructed");

                string[] componentArray = null;
                using (Lan l = new Lan())
                {
                    componentArray = l.GetDeviceList(folder);
                }
                foreach (string targetQueueName in componentArray)
                {
                    // Returns at the first component the item supports.
                    // IsComponentSupportedByDragItem already excludes service components.
                    if (IsComponentSupportedByDragItem(targetQueueName, dragItemName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the folder's components that are not services and that the item supports. Busy
        /// and disconnected components are counted too; only the later target list leaves them out.
        /// </summary>
        private int countCompatibleComponents(string dragItemName, int folder)
        {
            int numComponents = 0;
            if (!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

            string[] componentArray = null;
            using (Lan l = new Lan())
            {
                componentArray = l.GetDeviceList(folder);
            }
            foreach (string targetQueueName in componentArray)
            {
                bool isSSService = false;
                NetworkDevice nd = new NetworkDevice();
                // The try/finally disposes the NetworkDevice just as a using block would.
                try { isSSService = nd.isComponentASmartSystemsService(targetQueueName); }
                finally { nd.Dispose(); }

                if (!isSSService && IsComponentSupportedByDragItem(targetQueueName, dragItemName))
                {
                    numComponents++;
                }
            }
            return numComponents;
        }//Done with helper

        // HELPERS
        private bool IsComponentSupportedByDragItem(string componentQueueName, string dragItemName)
        {
            // True when the component is not a service and at least one supported-component row
            // matches its type, family and model, exact or '*'.
            string type = null;
            string family = null;
            string model = null;
            bool isSSService = false;
            using (NetworkDevice nd = new NetworkDevice())
            {
                type = nd.GetUidTypeByQueueName(componentQueueName);
                family = nd.GetUidFamilyByQueueName(componentQueueName);
                model = nd.GetUidModelByQueueName(componentQueueName);
                isSSService = nd.isComponentASmartSystemsService(componentQueueName);
            }

            // Service components are never reported as supported, so the count query runs only for
            // the others.
            if (!isSSService)
            {
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] param = new SqlParameter[4];
                    param[0] = new SqlParameter("@dragItemName", dragItemName);
                    param[1] = new SqlParameter("@type", type);
                    param[2] = new SqlParameter("@family", family);
                    param[3] = new SqlParameter("@model", model);
                    String sql = "SELECT COUNT(*) " +
                                 "FROM ComponentsSupportedByDataFiles " +
                                 "WHERE (DataFileName = @dragItemName) " +
                                 "AND (UidType = @type OR UidType = '*') " +
                                 "AND (UidFamily = @family OR UidFamily = '*') " +
                                 "AND (UidModel = @model OR UidModel = '*')";
                    // COUNT(*) comes back as a boxed int, so the direct cast holds.
                    int iResult = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text,
                        sql, param);
                    if (iResult > 0)
                    {
                        return true;
                    }

                }
            }
            return false;
        }//done with helper

        #endregion
        #endregion

        #region ExecuteDragOnFolder
        /// <summary>
        /// Attempts to perform the upgrade using SmartSystems ServerEdition.
        /// </summary>
        /// <param name="softwareName">The name of the software.</param>
        /// <param name="folder">The ID of the folder to upgrade.</param>
        /// <returns>Empty String or tool launch arguments if the request was made, otherwise returns an explanation of the failure.</returns>
        [AutoComplete]
        public string ExecuteDropOnFolder(string softwareName, int folder)
        {
            // Stays empty when a request was sent. The phase-three checks below fill it with the
            // first stage that failed.
            string explanation = string.Empty;
            try
            {
                Notify.writeEntryToLog("ExecuteDropOnFolder called with software " + softwareName + " and folder " + folder, EventLogEntryType.Information);
                // Inside the try, so an unconstructed instance returns an error string instead of
                // throwing.
                if (!m_bConstructed)
                    throw new System.InvalidOperationException("Object not constructed");

                //Make sure the number of components to be upgraded is 1 or greater
                int numTargetComponents = countCompatibleComponents(softwareName, folder);
                // With exactly one supported component in the folder, the request goes through
                // ExecuteToolOnItem, the single-item path, and the license check below is skipped.
                if (numTargetComponents == 1)
                {
                    //Find out the concatenated queue name of the single target component
                    string[] targetComponents = null;
                    // The folder is read again. The last component found to be supported becomes
                    // the target; with a count of one it is the only one.
                    using (Lan l = new Lan())
                    {
                        targetComponents = l.GetDeviceList(folder);
                    }
                    string concatenatedQueueNameToUpgrade = null;
                    foreach (string targetQName in targetComponents)
                    {
                        if (IsComponentSupportedByDragItem(targetQName, softwareName))
                        {
                            concatenatedQueueNameToUpgrade = targetQName;
                        }
                    }
                    // If the folder changed between the count and this scan and no target is
                    // found, control falls through to the licensed folder path.
                    if (concatenatedQueueNameToUpgrade != null)
                    {
                        //Use the single upgrade method
                        Notify.writeEntryToLog("There is only one component in the folder to be upgraded.  This will be treated as a drop on a single component.", System.Diagnostics.EventLogEntryType.Information);
                        return this.ExecuteToolOnItem(softwareName, concatenatedQueueNameToUpgrade);
                    }
                }


                //Phase One - Make sure that we have enough upgrade licenses for this upgrade
                int cAvailable = 0;
                // The license count is asked for with a date-based version formatted as a
                // four-digit year, a dot, then two-digit month and day. Any failure here returns
                // an error string at once.
                try
                {
                    LMApi ss20LMApi = new LMApi();
                    DateTime ideaOfTodaysDate = Licenses.getDateBasedVersion();
                    cAvailable = ss20LMApi.GetLicenseCount("ss.autodeploy", ideaOfTodaysDate.ToString("yyyy.MMdd"));
                }
                catch (Exception e)
                {
                    explanation = "Error: could not retrieve license count." + "\r\n" + e;
                    Notify.writeEntryToLog(explanation, EventLogEntryType.Error);
                    return explanation;
                }

                //No ss.autodeploy license is available
                if (cAvailable <= 0)
                {
                    // Zero or negative counts block every folder upgrade, whatever the number of
                    // targets.
                    explanation = "Error: No ss.autodeploy license is available. " +
                        "Please load an ss.autodeploy activation certificate by right clicking " +
                        "on the License Manager component, selecting License Server Summary, and " +
                        "then choosing Load Activation Certificate from the File menu.";
                    Notify.writeEntryToLog(explanation, EventLogEntryType.Error);
                    return explanation;
                }

                // Else, continue with logic
                Notify.writeEntryToLog("License count: " + cAvailable + ".  Number of components to upgrade: " + numTargetComponents, EventLogEntryType.Information);
                // The count covers every supported component in the folder, whichever upgrader
                // handles it. With 12 targets and 10 licenses the request is refused and both
                // numbers appear in the message.
                if (numTargetComponents > cAvailable)
                {
                    explanation = "Error: The ss.autodeploy feature only supports upgrading " + cAvailable +
                        " components, and you requested an upgrade of " + numTargetComponents + " components." + "  You may load additional " +
                        @"ss.autodeploy licenses by right clicking on the License Manager component, selecting License Server Summary, and then choosing Load Activation Certificate from the File menu.";
                    Notify.writeEntryToLog(explanation, EventLogEntryType.Error);
                    return explanation;
                }

                //Phase Two - Find a good upgrade server that supports this software.
                bool foundUpgradeServerConnected = false;
                // Each flag records that at least one upgrader reached that stage. Phase three
                // reports the first stage no upgrader reached.
                bool foundUpgradeServerOn = false;
                bool foundUsableDefinitionFile = false;
                bool foundTargetComponents = false;
                bool upgradeMessageFound = false;
                bool upgradeRequestSent = false;

                //Get the list of upgrade servers
                ArrayList concatenatedQueueNameUpgraderList = new ArrayList();
                // Collects the distinct drop tool client names listed for this software. Each
                // client may upgrade a different subset of the folder's components.
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] param = new SqlParameter[1];
                    param[0] = new SqlParameter("@dataFileName", softwareName);
                    String sql = "SELECT DISTINCT(DropToolQueueName) FROM ComponentsSupportedByDataFiles WHERE DataFileName = @dataFileName";
                    SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, param);
                    while (reader.Read())
                    {
                        string concatenatedQueueNameOfNextUpgradClient = reader.GetString(0);
                        if (!concatenatedQueueNameUpgraderList.Contains(concatenatedQueueNameOfNextUpgradClient))
                        {
                            concatenatedQueueNameUpgraderList.Add(concatenatedQueueNameOfNextUpgradClient);
                        }
                    }
                    reader.Close();
                }

                foreach (string nextUpgrader in concatenatedQueueNameUpgraderList)
                {
                    string upgraderType = null;
                    string upgraderFamily = null;
                    string upgraderModel = null;
                    // A client name with no queue in NetworkDevices leaves
                    // foundUpgradeServerConnected false for this upgrader, and the loop goes on to
                    // the next one.
                    string upgraderConcatenatedQueueName = this.getUpgraderConcatenatedQueueNameFromClientName(nextUpgrader);
                    if (upgraderConcatenatedQueueName != null)
                    {
                        foundUpgradeServerConnected = true;
                        int upgraderStateInt = -1;
                        using (NetworkDevice nd = new NetworkDevice())
                        {
                            upgraderStateInt = nd.GetStateByQueueName(upgraderConcatenatedQueueName);
                            upgraderType = nd.GetUidTypeByQueueName(upgraderConcatenatedQueueName);
                            upgraderFamily = nd.GetUidFamilyByQueueName(upgraderConcatenatedQueueName);
                            upgraderModel = nd.GetUidModelByQueueName(upgraderConcatenatedQueueName);
                        }
                        // Only upgraders in the On state are used. Any other state is logged and
                        // skipped.
                        if (upgraderStateInt == (int)State.On)
                        {
                            foundUpgradeServerOn = true;

                            //Get upgrader XML definition file
                            string upgraderDefinitionXml = null;
                            // The definition XML is chosen by the upgrader's own type, family and
                            // model.
                            using (OidToDeviceType deviceXML = new OidToDeviceType())
                            {
                                upgraderDefinitionXml = deviceXML.GetComponentXmlString(upgraderType, upgraderFamily, upgraderModel);
                            }//done with deviceXML
                            if (upgraderDefinitionXml != null)
                            {
                                foundUsableDefinitionFile = true;

                                //Get list of devices to this for this upgrader to handle
                                ArrayList upgradeeConcatenatedQueueNames = getCompatibleComponentsForSoftwareAndUpgradeClient(folder, softwareName, nextUpgrader);
                                // Only components that are neither busy, disconnected nor
                                // services, and that this particular upgrader is listed for, are
                                // included.
                                if (upgradeeConcatenatedQueueNames.Count >= 1)
                                {
                                    foundTargetComponents = true;

                                    //Get message name for first device from upgrader definition file
                                    string firstCompType = null;
                                    // The message name is worked out from the first target alone
                                    // and is then used for every target this upgrader handles.
                                    string firstCompFamily = null;
                                    string firstCompModel = null;
                                    using (NetworkDevice nd = new NetworkDevice())
                                    {
                                        firstCompType = nd.GetUidTypeByQueueName((string)upgradeeConcatenatedQueueNames[0]);
                                        firstCompFamily = nd.GetUidFamilyByQueueName((string)upgradeeConcatenatedQueueNames[0]);
                                        firstCompModel = nd.GetUidModelByQueueName((string)upgradeeConcatenatedQueueNames[0]);
                                    }
                                    string messageName = this.GetMessageNameByTFM(softwareName, firstCompType, firstCompFamily, firstCompModel);
                                    if (messageName != null)
                                    {
                                        upgradeMessageFound = true;
                                        // Two or more targets use the group message form. Exactly
                                        // one uses the single-device form, and either helper may
                                        // return tool arguments.
                                        if (upgradeeConcatenatedQueueNames.Count > 1) //Handle as group
                                        {
                                            string response = this.processUpgradeForGroup(upgraderConcatenatedQueueName, upgraderDefinitionXml,
                                                upgradeeConcatenatedQueueNames, messageName, softwareName);
                                            // Empty means the request was sent, null that it failed
                                            // inside the helper; both cases move on to the next
                                            // upgrader. Only tool arguments end the loop early.
                                            if (response == null || response == String.Empty)
                                            {
                                                //Continue with the next upgrader
                                                upgradeRequestSent |= (response != null);
                                            }
                                            else
                                            {
                                                return response;
                                            }
                                        }
                                        else  //Handle as single
                                        {
                                            string concatenatedQueueNameOfUpgradee = (string)upgradeeConcatenatedQueueNames[0];
                                            string response = this.processUpgradeForSingleComponent(upgraderConcatenatedQueueName,
                                                upgraderDefinitionXml, concatenatedQueueNameOfUpgradee, messageName, softwareName);
                                            // Same rule as the group branch: empty or null goes on
                                            // to the next upgrader, and tool arguments are
                                            // returned at once.
                                            if (response == null || response == String.Empty)
                                            {
                                                //Continue with the next upgrader
                                                upgradeRequestSent |= (response != null);
                                            }
                                            else
                                            {
                                                return response;
                                            }
                                        }//Done handling single
                                    }
                                    else //Couldn't get message name for this type of device
                                    {
                                        Notify.writeEntryToLog("No message name could be found for " + softwareName + ", " + firstCompType + ", " + firstCompFamily + ", " + firstCompModel, EventLogEntryType.Warning);
                                    }
                                }
                                else //No target computers in this folder, don't attempt to look for a component file for this upgrade
                                {
                                    Notify.writeEntryToLog("No target devices in folder " + folder + " use upgrader " + upgraderConcatenatedQueueName, EventLogEntryType.Information);
                                }
                            }
                            else
                            {
                                Notify.writeEntryToLog("Upgrader " + upgraderConcatenatedQueueName + "'s xml definition file was not available.", EventLogEntryType.Warning);
                            }
                        }//done handling each upgrade state
                        else //Upgrader is not On
                        {
                            Notify.writeEntryToLog("Upgrader " + upgraderConcatenatedQueueName + " is not On", EventLogEntryType.Warning);
                        }
                    }//done handling case where upgrader is connected
                    else //Upgrader is not connected
                    {
                        Notify.writeEntryToLog("Upgrader " + nextUpgrader + " has not been discovered.", EventLogEntryType.Warning);
                    }
                } //done with each drop tool that could handle this upgrade

                //Phase Three (Fail) - Explain why we couldn't do the upgrade
                if (!foundUpgradeServerConnected)
                {
                    // Checked in pipeline order, so only the first missing stage is reported. If
                    // every flag is true, a request was sent and the empty explanation signals
                    // success. An empty upgrader list stops at this first message.
                    explanation = explanation + "Error: No upgrade servers appropriate for this upgrade have been discovered.  ";
                }
                else if (!foundUpgradeServerOn)
                {
                    explanation = explanation + "Error: The upgrade server(s) required for this upgrade is currently not on.  ";
                }
                else if (!foundUsableDefinitionFile)
                {
                    explanation = explanation + "Error: The definitions files for the upgrade server(s) needed for this upgrade were not found.  ";
                }
                else if (!foundTargetComponents)
                {
                    explanation = explanation + "Error: No valid target components could be found in the target folder.  Either the components in the folder are not compatible with the selected software, or all valid target components are either Busy or Offline.  ";
                }
                else if (!upgradeMessageFound)
                {
                    explanation = explanation + "Error: No upgrade message names that are compatible with the components in the target folder could be found in the definition file for the selected software.  ";
                }
                else if (!upgradeRequestSent)
                {
                    explanation = explanation + "Error: The upgrade message could not be expanded over the target components, so no upgrade request was sent.  ";
                }
            }
            catch (Exception e)
            {
                // The returned text starts with the exception type and also carries the full
                // exception with its stack trace.
                explanation = "Error: " + e.GetType() + " while attempting to upgrade folder " + folder + " with " + softwareName + "\n" + e;
                Notify.writeEntryToLog(explanation, EventLogEntryType.Error);
            }
            return explanation;
        }//done with ExecuteDropOnFolder

        #region executefolderhelpers
        /// <summary>
        /// Finds the first queue name in NetworkDevices whose client name is the given one, e.g.
        /// client "Up1" matches queue "Up1..." but not "Up10...". A null client name gives null
        /// without a query.
        /// </summary>
        private string getUpgraderConcatenatedQueueNameFromClientName(string upgraderClientName)
        {
            // Stays null when the client name is null or when no queue has a matching client part.
            string retVal = null;
            if (upgraderClientName != null)
            {
                ArrayList concatenatedQueueList = new ArrayList();
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    // Every queue name in NetworkDevices is read into memory, with duplicates
                    // removed, before any name is compared.
                    String sql = "SELECT QueueName FROM NetworkDevices";
                    SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql);
                    while (reader.Read())
                    {
                        string queueName = reader.GetString(0);
                        if (!concatenatedQueueList.Contains(queueName))
                        {
                            concatenatedQueueList.Add(queueName);
                        }
                    }
                    reader.Close();
                }
                // One NetworkDevice serves the whole loop and is disposed after it.
                using (NetworkDevice nd = new NetworkDevice())
                for (int i = 0; i < concatenatedQueueList.Count; i++)
                {
                    string nextConcatenatedQueueName = (string)concatenatedQueueList[i];
                    // StartsWith with no comparison argument uses the current culture and is
                    // case-sensitive. The client name's stored length tells it from a longer one.
                    if (nextConcatenatedQueueName.StartsWith(upgraderClientName) &&
                        nd.GetClientNameFromQueueName(nextConcatenatedQueueName) == upgraderClientName)
                    {
                        // The first queue in reader order that matches wins, and the scan stops
                        // there.
                        retVal = nextConcatenatedQueueName;
                        break;
                    }
                }
                concatenatedQueueList.Clear();
                concatenatedQueueList = null;
            }
            return retVal;
        }


        /// <summary>
        /// Returns an ArrayList of the queue names of the components in the folder that are neither busy
        /// nor offline and that the upgrade client can upgrade with the software.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="softwareName"></param>
        /// <param name="upgraderComponentClientName"></param>
        /// <returns></returns>
        private ArrayList getCompatibleComponentsForSoftwareAndUpgradeClient(int folder, string softwareName, string upgraderComponentClientName)
        {
            // The queue names are returned in the folder's device-list order.
            ArrayList retVal = new ArrayList();
            string[] componentArray = null;
            using (Lan l = new Lan())
            {
                componentArray = l.GetDeviceList(folder);
            }
            foreach (string targetQueueName in componentArray)
            {
                int state = -1;
                bool isSSService = false;
                using (NetworkDevice nd = new NetworkDevice())
                {
                    // State and service status are read together so that excluded components skip
                    // the type lookup and query entirely.
                    state = nd.GetStateByQueueName(targetQueueName);
                    isSSService = nd.isComponentASmartSystemsService(targetQueueName);
                }

                // Service components and components in the Busy or DISCONNECTED state are left out
                // of the upgrade.
                if (!isSSService && state != (int)State.Busy && state != (int)DeviceState.DISCONNECTED)
                {
                    string type = null;
                    string family = null;
                    string model = null;
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        type = nd.GetUidTypeByQueueName(targetQueueName);
                        family = nd.GetUidFamilyByQueueName(targetQueueName);
                        model = nd.GetUidModelByQueueName(targetQueueName);
                    }
                    using (SqlConnection conn = new SqlConnection(m_sConnectString))
                    {
                        SqlParameter[] param = new SqlParameter[5];
                        param[0] = new SqlParameter("@dragItemName", softwareName);
                        param[1] = new SqlParameter("@type", type);
                        param[2] = new SqlParameter("@family", family);
                        param[3] = new SqlParameter("@model", model);
                        // The extra DropToolQueueName condition limits the result to rows that
                        // name this upgrader's client, so each upgrader gets only its own targets.
                        param[4] = new SqlParameter("@upgraderClientName", upgraderComponentClientName);
                        String sql = "SELECT COUNT(*) " +
                                     "FROM ComponentsSupportedByDataFiles " +
                                     "WHERE (DataFileName = @dragItemName) " +
                                     "AND (DropToolQueueName = @upgraderClientName) " +
                                     "AND (UidType = @type OR UidType = '*') " +
                                     "AND (UidFamily = @family OR UidFamily = '*') " +
                                     "AND (UidModel = @model OR UidModel = '*')";
                        int iResult = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, sql, param);
                        // A component is added once even if several rows match it.
                        if (iResult > 0 && !retVal.Contains(targetQueueName))
                        {
                            retVal.Add(targetQueueName);
                        }
                    }//Done with connection
                }//Done with not SS service
            }// Done with foeach device in folder
            return retVal;
        }//Done with function

        /// <summary>
        /// Attempts to use the drag target component to upgrade a single component with this software
        /// </summary>
        /// <param name="upgraderConcatenatedQueueName"></param>
        /// <param name="upgraderDefinitionXml"></param>
        /// <param name="componentToUpgrade"></param>
        /// <param name="messageName"></param>
        /// <param name="softwareName"></param>
        /// <returns>Tool launch arguments if the message uses a filter tool, an empty string if the request was sent, null otherwise.</returns>
        private string processUpgradeForSingleComponent(string upgraderConcatenatedQueueName, string upgraderDefinitionXml, string componentToUpgrade, string messageName, string softwareName)
        {
            // Null is returned for every failure: missing message, empty template, or failed
            // expansion. Callers read null as "not sent".
            string retVal = null;
            string action = null;
            //Get upgrade message from upgrader definition file
            SmartSystemXmlTool.Parser upgraderDefinitionParser = new Parser(upgraderDefinitionXml);
            // Takes the first Message with this name, whatever its GroupApplicable attribute.
            string messageXPath = "//Message[@Name='" + messageName + "']";
            XmlNode upgradeMessageXml = upgraderDefinitionParser.findNode(messageXPath);
            if (upgradeMessageXml != null)
            {
                try
                {
                    // A missing Action attribute throws here and is ignored, leaving action null.
                    action = upgradeMessageXml.Attributes["Action"].Value;
                }
                catch (Exception)
                {
                    //Ignore, because action is a non-mandatory attribute
                }
                string unExpandedXml = upgradeMessageXml.InnerXml;
                if (unExpandedXml != null && unExpandedXml != String.Empty)
                {
                    //Expand client and asset message over upgrade message for single device
                    string deviceListType = null;
                    // The target's asset message and its type, family and model drive the
                    // placeholder filling. The upgrader's client name is read for the /client
                    // argument.
                    string deviceListFamily = null;
                    string deviceListModel = null;
                    string compAssetMessage = null;
                    string clientName = null;
                    using (NetworkDevice nd = new NetworkDevice())
                    {
                        compAssetMessage = nd.GetAssetMessageByQueueName(componentToUpgrade);
                        deviceListType = nd.GetUidTypeByQueueName(componentToUpgrade);
                        deviceListFamily = nd.GetUidFamilyByQueueName(componentToUpgrade);
                        deviceListModel = nd.GetUidModelByQueueName(componentToUpgrade);
                        clientName = nd.GetClientNameFromQueueName(upgraderConcatenatedQueueName);
                    }//Done with nd
                    // Process the XML, replacing default parameters as needed
                    string backupPath = this.GetPathByTFM(softwareName, deviceListType, deviceListFamily, deviceListModel);
                    // Five placeholders are replaced throughout the template. A null value, such
                    // as a missing model, removes the placeholder text.
                    StringBuilder sb = new StringBuilder(unExpandedXml);
                    sb.Replace("%ContentDirectory%", backupPath);
                    sb.Replace("%GuiFileName%", softwareName);
                    sb.Replace("%DeviceListType%", deviceListType);
                    sb.Replace("%DeviceListFamily%", deviceListFamily);
                    sb.Replace("%DeviceListModel%", deviceListModel);
                    // Finished processing
                    unExpandedXml = sb.ToString();

                    // Same expansion as in ExecuteToolOnItem: the template is expanded against the
                    // target's asset message.
                    Parser SmartSystemParse = new Parser();
                    SmartSystemParse.LoadXML(compAssetMessage);				// assetMessage = current XML file

                    if (SmartSystemParse.expandOverSimpleXml(unExpandedXml) == Parser.StatusValue.NoError)
                    {
                        unExpandedXml = SmartSystemParse.GetExpandedString();
                        //Send the IQ message
                        string toolPath = getFilterPathForMessage(upgraderDefinitionXml, messageName);
                        // A Filter attribute sends the message through a temporary file and
                        // returned launch arguments instead of the queue.
                        if (toolPath != null && toolPath != String.Empty)
                        {
                            string tempFile = Path.GetTempFileName();
                            XmlDocument backupMsgDoc = new XmlDocument();
                            backupMsgDoc.LoadXml(unExpandedXml);

                            FileInfo tempFileInfo = new FileInfo(tempFile);
                            FileStream writeStream = tempFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                            StreamWriter streamWriter = new StreamWriter(writeStream);
                            XmlTextWriter myXmlTextWriter = new XmlTextWriter(streamWriter);
                            myXmlTextWriter.Formatting = Formatting.Indented;
                            myXmlTextWriter.Indentation = 4;
                            backupMsgDoc.Save(myXmlTextWriter);
                            myXmlTextWriter.Close();
                            // Unlike ExecuteToolOnItem, the arguments end with " /folder" instead
                            // of a unique ID, and /client carries the upgrader's client name.
                            string toolLaunchArgs = "\"" + toolPath + "\" /path\"" + tempFile + "\" /action" + action + " /client" + clientName + " /folder";
                            Notify.writeEntryToLog("Launching tool for backup request:\r\n" + toolLaunchArgs, EventLogEntryType.Information);
                            return toolLaunchArgs;
                        }
                        else
                        {

                            using (Notify n = new Notify())
                            {
                                Notify.writeEntryToLog("Sending upgrade request for one device to " + upgraderConcatenatedQueueName + ".\nAction: " + action + "\nMessage:\n" + unExpandedXml, EventLogEntryType.Information);
                                n.OnRequestForIQueueWrite(unExpandedXml, upgraderConcatenatedQueueName, action);
                            }
                            // An empty string tells ExecuteDropOnFolder that the request was sent,
                            // so it sets upgradeRequestSent.
                            retVal = String.Empty;
                        }
                    }
                    else
                    {
                        // A failed expansion is only a warning. retVal stays null, so
                        // ExecuteDropOnFolder moves on to the next upgrader.
                        Notify.writeEntryToLog("Parser expansion failed over message " + messageName + "\nMessage:\n" + unExpandedXml + "\nComponent asset message:\n" + compAssetMessage, EventLogEntryType.Warning);
                    }
                }//Found message
                else
                {
                    // The same warning covers a template that was found but is empty.
                    Notify.writeEntryToLog("The message template for " + messageName + " could not be found.  ", EventLogEntryType.Warning);
                }//did not find message
            }//Done with each drag tool concatenated queue name for dragging
            else
            {
                Notify.writeEntryToLog("The message template for " + messageName + " could not be found.  ", EventLogEntryType.Warning);
            }//Done with no upgrade message found for any downloader definition file
            return retVal;
        }

        private string getFilterPathForMessage(string upgraderXml, string messageName)
        {
            // Returns an empty string when the message or its Filter attribute is missing, and
            // callers treat empty the same as null. Each call parses the definition XML again and
            // takes the first Message with the given name.
            string filterVal = string.Empty;
            XmlDocument upgraderDoc = new XmlDocument();
            upgraderDoc.LoadXml(upgraderXml);
            XmlNode messageNode = upgraderDoc.SelectSingleNode("//Message[@Name='" + messageName + "']");
            if (messageNode != null)
            {
                XmlAttribute filterAttribute = messageNode.Attributes["Filter"];
                if (filterAttribute != null)
                {
                    filterVal = filterAttribute.Value;
                }
            }
            return filterVal;
        }

        /// <summary>
        /// Attempts to use the drag target component to upgrade a group of components with this software
        /// </summary>
        /// <param name="upgraderConcatenatedQueueName"></param>
        /// <param name="upgraderDefinitionXml"></param>
        /// <param name="componentsToUpgrade"></param>
        /// <param name="messageName"></param>
        /// <param name="softwareName"></param>
        /// <returns>Tool launch arguments if the message uses a filter tool, an empty string if the request was sent, null otherwise.</returns>
        private string processUpgradeForGroup(string upgraderConcatenatedQueueName, string upgraderDefinitionXml, ArrayList componentsToUpgrade, string messageName, string softwareName)
        {
            // Null unless a message was sent to the queue. Tool arguments are returned directly.
            string retVal = null;
            string action = null;
            //Get upgrade message from upgrader definition file
            SmartSystemXmlTool.Parser upgraderDefinitionParser = new Parser(upgraderDefinitionXml);
            // Only a message whose GroupApplicable attribute is exactly "true", in lowercase,
            // matches here. The single-device path in ExecuteToolOnItem compares that attribute
            // without regard to case.
            string messageXPath = "//Message[@Name='" + messageName + "' and @GroupApplicable='true']";
            XmlNode upgradeMessageXml = upgraderDefinitionParser.findNode(messageXPath);
            if (upgradeMessageXml != null)
            {
                try
                {
                    action = upgradeMessageXml.Attributes["Action"].Value;
                }
                catch (Exception)
                {
                    //Ignore, because action is a non-mandatory attribute
                }
                string unExpandedXml = upgradeMessageXml.InnerXml;
                if (unExpandedXml != null && unExpandedXml != String.Empty)
                {
                    //Update filename replacement strings
                    StringBuilder sbUpgradeMessage = new StringBuilder(unExpandedXml);
                    // Only the file name is filled in across the whole message. The directory and
                    // type, family and model placeholders differ per row and are filled in each
                    // DeviceList copy below.
                    sbUpgradeMessage.Replace("%GuiFileName%", softwareName);
                    unExpandedXml = sbUpgradeMessage.ToString();

                    //Expand client asset message over "Device" group/section. Open the document and parse for the Device section.
                    XmlDocument upgradeMessageDocument = new XmlDocument();
                    // LoadXml needs exactly one root element, so a template whose inner XML has
                    // several top-level elements throws. ExecuteDropOnFolder's catch turns that
                    // into an error string.
                    upgradeMessageDocument.LoadXml(unExpandedXml);
                    bool atLeastOnDeviceExpanded = false;
                    // The first DeviceList group anywhere in the message is the template that gets
                    // repeated. A message without one expands nothing and returns null.
                    XmlNode deviceListGroup = upgradeMessageDocument.SelectSingleNode("//Group[@Name='DeviceList']");
                    //Break apart the code to insert a XML document chunk at the end starting here
                    if (deviceListGroup != null)
                    {
                        // The template group is removed from the message and kept as text. Filled
                        // copies are later appended to the same parent, after its remaining
                        // children. For example, [Header, DeviceList, Footer] becomes [Header,
                        // Footer, DeviceList, DeviceList].
                        XmlNode parentOfDeviceListSection = deviceListGroup.ParentNode;
                        parentOfDeviceListSection.RemoveChild(deviceListGroup);
                        string deviceListGroupXml = deviceListGroup.OuterXml;
                        ArrayList compatibleComponentTFMList = new ArrayList();
                        using (SqlConnection conn = new SqlConnection(m_sConnectString))
                        {
                            SqlParameter[] param = new SqlParameter[1];
                            param[0] = new SqlParameter("@dataFileName", softwareName);
                            // Reads every supported-component row for the software, including its
                            // content folder, so that each type, family and model can produce its
                            // own DeviceList.
                            String sql = "SELECT UidType, UidFamily, UidModel, Path FROM ComponentsSupportedByDataFiles WHERE DataFileName = @dataFileName";
                            SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, param);
                            while (reader.Read())
                            {
                                object[] values = new object[4];
                                reader.GetValues(values);
                                ArrayList valuesAsArrayList = new ArrayList(values);
                                compatibleComponentTFMList.Add(valuesAsArrayList);
                            }
                            reader.Close();
                        }
                        //Done getting list of possible TFM combinations this software can upgrade
                        // A device matched by several rows goes into the DeviceList of the first only.
                        ArrayList placedDevices = new ArrayList();
                        // Rows are visited in reader order. Together with the placedDevices check,
                        // this order decides which DeviceList a device that matches several rows
                        // ends up in.
                        foreach (ArrayList nextTFMandContentDir in compatibleComponentTFMList)
                        {
                            string type = (string)nextTFMandContentDir[0];
                            string family = (string)nextTFMandContentDir[1];
                            string model = (string)nextTFMandContentDir[2];
                            string contentDirectory = (string)nextTFMandContentDir[3];
                            //Get list of devices to upgrade with this TFM
                            ArrayList targetDevicesForThisTFM = new ArrayList();
                            // The device's type, family and model are fetched again for each row,
                            // so a group of n devices and r rows makes n×r lookups.
                            foreach (string targetComponentQueueName in componentsToUpgrade)
                            {
                                string compType = null;
                                string compFamily = null;
                                string compModel = null;
                                using (NetworkDevice nd = new NetworkDevice())
                                {
                                    compType = nd.GetUidTypeByQueueName(targetComponentQueueName);
                                    compFamily = nd.GetUidFamilyByQueueName(targetComponentQueueName);
                                    compModel = nd.GetUidModelByQueueName(targetComponentQueueName);
                                }
                                // Matching uses exact C# string equality or a '*' in the row,
                                // field by field.
                                bool componentTypePatternMatch =
                                    (compType == type || type == "*");
                                bool componentFamilyPatternMatch =
                                    (compFamily == family || family == "*");
                                bool componentModelPatternMatch =
                                    (compModel == model || model == "*");
                                if (componentTypePatternMatch && componentFamilyPatternMatch && componentModelPatternMatch && !placedDevices.Contains(targetComponentQueueName))
                                {
                                    targetDevicesForThisTFM.Add(targetComponentQueueName);
                                    placedDevices.Add(targetComponentQueueName);
                                }

                            }
                            if (targetDevicesForThisTFM.Count > 0)
                            {
                                // A row without a content folder falls back to the item's own
                                // Path.
                                if (contentDirectory == null || contentDirectory == String.Empty)
                                {
                                    contentDirectory = this.GetPath(softwareName);
                                }
                                // Each row gets a fresh copy of the DeviceList text with its own
                                // folder and type, family and model filled in.
                                StringBuilder sb = new StringBuilder(deviceListGroupXml);
                                //Create a Group Applicable message for each model type
                                sb.Replace("%ContentDirectory%", contentDirectory);
                                sb.Replace("%DeviceListType%", type);
                                sb.Replace("%DeviceListFamily%", family);
                                sb.Replace("%DeviceListModel%", model);
                                unExpandedXml = sb.ToString();

                                //Create XML chunk
                                XmlDocument upgradeMessageDocument2 = new XmlDocument();
                                // The filled copy is parsed into a document of its own, whose root
                                // is the DeviceList group.
                                upgradeMessageDocument2.LoadXml(unExpandedXml);
                                XmlNode deviceListTemplate = upgradeMessageDocument2.SelectSingleNode("//Group[@Name='DeviceList']");
                                bool atLeastOneDeviceForThisTFM = false;
                                // "//" searches from that document's root, so this finds the first
                                // Device group inside the copy.
                                XmlNode groupApplicableMessage = deviceListTemplate.SelectSingleNode("//Group[@Name='Device']");
                                if (groupApplicableMessage != null)
                                {
                                    // RemoveChild requires the Device group to be a direct child
                                    // of DeviceList and throws ArgumentException otherwise. Its
                                    // text becomes the per-device template.
                                    deviceListTemplate.RemoveChild(groupApplicableMessage);
                                    string groupApplicableMessageXml = groupApplicableMessage.OuterXml;

                                    // The Device template is expanded separately against each
                                    // target's asset message. Targets that fail expansion are
                                    // logged and left out.
                                    foreach (string targetComponentQueueName in targetDevicesForThisTFM)
                                    {
                                        string targetComponentAssetMessage = null;
                                        using (NetworkDevice nd = new NetworkDevice())
                                        {
                                            targetComponentAssetMessage = nd.GetAssetMessageByQueueName(targetComponentQueueName);
                                        }
                                        SmartSystemXmlTool.Parser parser = new Parser();
                                        parser.LoadXML(targetComponentAssetMessage);
                                        if (parser.expandOverSimpleXml(groupApplicableMessageXml) == Parser.StatusValue.NoError)
                                        {
                                            string expandedApplicableDeviceMessageXml = parser.GetExpandedString();
                                            // Setting InnerXml on a holder element parses the
                                            // expanded text into nodes owned by the same document.
                                            // AppendChild then moves the Device group out of the
                                            // holder into the template.
                                            XmlNode appendThis = upgradeMessageDocument2.CreateElement("Holder");
                                            appendThis.InnerXml = expandedApplicableDeviceMessageXml; //Contains pure XML, not XML text
                                            
                                            XmlNode appendThisNode = appendThis.SelectSingleNode("//Group[@Name='Device']");
                                            deviceListTemplate.AppendChild(appendThisNode);

                                            if (!atLeastOneDeviceForThisTFM)
                                                atLeastOneDeviceForThisTFM = true;
                                        }
                                        else
                                        {
                                            Notify.writeEntryToLog("There was a problem expanding an asset message over the Device section of a GroupApplicable upgrade message.\r\nDevice section XML:\r\n" + groupApplicableMessageXml + "\r\nAsset message:\r\n" + targetComponentAssetMessage, EventLogEntryType.Warning);
                                        }
                                    } //Done with creating model specific chunk
                                }
                                // Add this chunk to the source document if at least one target device was able to expand
                                if (atLeastOneDeviceForThisTFM)
                                {
                                    // Nodes cannot be appended across documents, so the finished
                                    // DeviceList is parsed again as text inside a holder owned by
                                    // the main message document. Its first child is then moved
                                    // under the original parent.
                                    XmlNode appendThis = upgradeMessageDocument.CreateElement("Holder");
                                    appendThis.InnerXml = deviceListTemplate.OuterXml; //Contains pure XML, not XML text
                                    parentOfDeviceListSection.AppendChild(appendThis.FirstChild);
                                    if (!atLeastOnDeviceExpanded)
                                        atLeastOnDeviceExpanded = true;
                                }
                            } //Done with iterating through each target device in this folder and appending as needed
                        }//Done looking at each type of IMG file to insert in the <Device>
                    }

                    //If at least one device was expanded into the code, Go ahead and send upgrade message
                     if (atLeastOnDeviceExpanded)
                     {
                         // The whole message document is serialized again, now holding one
                         // DeviceList for each row that had at least one expanded device.
                         string evenLaterUpgradeXmlString = upgradeMessageDocument.OuterXml;
                         string toolPath = getFilterPathForMessage(upgraderDefinitionXml, messageName);
                         if (toolPath != null && toolPath != String.Empty)
                         {
                             string tempFile = Path.GetTempFileName();
                             XmlDocument backupMsgDoc = new XmlDocument();
                             backupMsgDoc.LoadXml(evenLaterUpgradeXmlString);

                             FileInfo tempFileInfo = new FileInfo(tempFile);
                             FileStream writeStream = tempFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                             StreamWriter streamWriter = new StreamWriter(writeStream);
                             XmlTextWriter myXmlTextWriter = new XmlTextWriter(streamWriter);
                             myXmlTextWriter.Formatting = Formatting.Indented;
                             myXmlTextWriter.Indentation = 4;
                             backupMsgDoc.Save(myXmlTextWriter);
                             myXmlTextWriter.Close();
                             string dropQueueName = null;
                             using (NetworkDevice nd = new NetworkDevice())
                             {
                                 // The upgrader's client name, not its queue name, goes into the
                                 // /client argument.
                                 dropQueueName = nd.GetClientNameFromQueueName(upgraderConcatenatedQueueName);
                             }
                             // Same argument layout as the single-device path, ending in "
                             // /folder".
                             string toolLaunchArgs = "\"" + toolPath + "\" /path\"" + tempFile + "\" /action" + action + " /client" + dropQueueName + " /folder";
                             Notify.writeEntryToLog("Launching tool for folder backup request:\r\n" + toolLaunchArgs, EventLogEntryType.Information);
                             return toolLaunchArgs;
                         }
                         else
                         {
                             // Send the message normally

                             using (Notify n = new Notify())
                             {
                                 Notify.writeEntryToLog("Sending upgrade request for multiple devices to " + upgraderConcatenatedQueueName + ".\nAction: " + action + "\nMessage:\n" + evenLaterUpgradeXmlString, EventLogEntryType.Information);
                                 n.OnRequestForIQueueWrite(evenLaterUpgradeXmlString, upgraderConcatenatedQueueName, action);
                             }
                             // An empty string signals to ExecuteDropOnFolder that the group
                             // request was sent.
                             retVal = String.Empty;
                         }
                     }
                    //Else, don't send an IQMessage
                }//Found unexpanded XML
                else
                {
                    Notify.writeEntryToLog("The message template for " + messageName + " could not be found.  ", EventLogEntryType.Warning);
                }//did not find message
            }//Done with each drag tool concatenated queue name for dragging
            else
            {
                Notify.writeEntryToLog("The message template for " + messageName + " could not be found.  ", EventLogEntryType.Warning);
            }//Done with no upgrade message found for any downloader definition file
            return retVal;
        }
        #endregion

        #region CommonCode
        #region GetPathByTFM
        /// <summary>
        /// Returns the content folder of the first matching supported-component row. An empty value
        /// falls back to the item's Path, which GetPath returns as null for unknown items.
        /// </summary>
        [AutoComplete]
        public string GetPathByTFM(string softwareName, string upgradeeType, string upgradeeFamily, string upgradeeModel)
        {
            // Starts empty, so "no matching row" and "row with an empty folder" both reach the
            // fallback.
            string retVal = string.Empty;

            if (!m_bConstructed)
                throw new System.InvalidOperationException("Object not constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] param = new SqlParameter[4];
                param[0] = new SqlParameter("@softwareName", softwareName);
                param[1] = new SqlParameter("@type", upgradeeType);
                param[2] = new SqlParameter("@family", upgradeeFamily);
                param[3] = new SqlParameter("@model", upgradeeModel);
                String sql = "SELECT DISTINCT(Path) " +
                             "FROM ComponentsSupportedByDataFiles " +
                             "WHERE (UidType = @type OR UidType = '*') " +
                             "AND (UidFamily = @family OR UidFamily = '*') " +
                             "AND (UidModel = @model OR UidModel = '*') " +
                             "AND (DataFileName = @softwareName)";
                SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, param);
                // Only the first distinct folder is used. Which row comes first is not fixed by
                // the query.
                if (reader.Read())
                {
                    retVal = reader.GetString(0);
                }
                if (retVal == null || retVal == string.Empty)
                {
                    retVal = GetPath(softwareName);
                }
            }
            return retVal;
        }
        #endregion
        #region GetComponentsCompatibleWithThisSoftware
        /// <summary>
        /// Returns the queue names of known components whose type, family and model appear in this
        /// software's supported-component rows, each name once, in the order first found.
        /// </summary>
        [AutoComplete]
        public string[] GetComponentsCompatibleWithThisSoftware(string softwareName)
        {
            List<string> retVal = new List<string>();
            List<List<string>> typeFamilyModelCombos = new List<List<string>>();
            // All rows are read and the reader closed before any NetworkDevice lookup, so the
            // connection is not in use during those calls.
            using (SqlConnection sqlConn = new SqlConnection(m_sConnectString))
            {
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@dataFileName", softwareName));
                String sql = "SELECT UidType, UidFamily, UidModel " +
                             "FROM ComponentsSupportedByDataFiles " +
                             "WHERE DataFileName = @dataFileName";
                SqlDataReader reader = SqlHelper.ExecuteReader(sqlConn, CommandType.Text, sql, parameters.ToArray());
                while (reader.Read())
                {
                    List<string> nextTFM = new List<string>();
                    string type = reader.GetString(0);
                    string family = reader.GetString(1);
                    string model = reader.GetString(2);
                    nextTFM.Add(type);
                    nextTFM.Add(family);
                    nextTFM.Add(model);
                    typeFamilyModelCombos.Add(nextTFM);
                }
                reader.Close();
            }
            foreach (List<string> nextTFM in typeFamilyModelCombos)
            {
                string type = nextTFM[0];
                string family = nextTFM[1];
                string model = nextTFM[2];
                using (NetworkDevice nd = new NetworkDevice())
                {
                    string[] possibleComponents = nd.getComponentsWithThisTFM(type, family, model);
                    foreach (string queueName in possibleComponents)
                    {
                        // List.Contains keeps each queue name only once even when several rows
                        // lead to the same component.
                        if (!retVal.Contains(queueName))
                        {
                            retVal.Add(queueName);
                        }
                    }
                }
            }//done with each iteration
            return retVal.ToArray();
        }//done with function
        #endregion
        #endregion
        #endregion
    }
}
