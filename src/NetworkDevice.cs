using System;
using System.EnterpriseServices;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ApplicationBlocks.Data;
using IntermecNotifications;
using System.Xml;
using SmartSystemXmlTool;


namespace WelmeRen 
{
    /// <summary>
    /// Pooled COM+ component with just-in-time activation: a pooled instance is reused across
    /// callers, so per-call state must not be kept in fields. Only the connection string and the
    /// constructed flag live on the instance, and both are set once by Construct.
    /// </summary>
    [
    Guid("88998D6E-2287-3957-89B3-1E65A93D228E"),
    ComponentAccessControl(true), 
    ObjectPooling(25, 50),
    ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60"),
    EventTrackingEnabled(true),
    SecurityRole("Administrator"),
    SecurityRole("User"), 
    SecurityRole("Manager"),
    JustInTimeActivation(true),
    ClassInterface(ClassInterfaceType.None)
    ]
    public class NetworkDevice : ServicedComponent, INetworkDevice2, INetworkDevice3, INetworkDevice4, INetworkDevice5
    {
        /// <summary>
        /// Set from the COM+ construction string, which defaults to the value in the
        /// ConstructionEnabled attribute and can be overridden in the catalog.
        /// </summary>
        private string m_sConnectString;
        /// <summary>
        /// Every public accessor checks this first and throws InvalidOperationException until
        /// Construct has run.
        /// </summary>
        private bool m_bConstructed;
        
        /// <summary>
        /// Default Constructor for the class, do nothing
        /// </summary>
		public NetworkDevice()
		{
		}

        /// <summary>
        /// Default Construct.  Copies the database connection string, and records that the componenet has been constructed.
        /// </summary>
        /// <param name="s">The database connection string for the SystemMonitor database</param>
		protected override void Construct(string s)
        {
            // COM+ calls Construct after activation and before any method call, so every method
            // can rely on this string once the flag is set.
            m_sConnectString = s;
            m_bConstructed = true;
        }

        /// <summary>
        /// The GetName method retrieves the Name field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose name should be returned</param>
        /// <returns>A string containing the Name of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
		[AutoComplete]
        public string GetName(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            // Forces a full collection on every lookup, which adds cost to each call and to the
            // getters that other methods call in turn.
            GC.Collect();
    
            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                // ExecuteScalar returns null when no row matches. The string cast then yields
                // null, so an unknown IP address returns null, not an exception. A DBNull column
                // value would make the cast throw.
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Name FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        /// <summary>
        /// The GetDescription method retrieves the Description field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose description should be returned</param>
        /// <returns>A string containing the Description of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetDescription(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Description FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);

                // Both no row (null) and a NULL column (DBNull) map to an empty string, so callers
                // never receive null from this method.
                if (o != DBNull.Value && o != null)
                    ret = (string)o;
                else
                    ret = "";
            }
            return ret;
        }

        /// <summary>
        /// Formats bytes as upper-case hex pairs joined by colons. For example, {0x00, 0x1A, 0x2B}
        /// becomes "00:1A:2B". An empty array returns "Unknown".
        /// </summary>
        private string ConvertMacAddress(byte[] bMac)
        {
            string MacAddress = null;

            try
            {

                // A null array throws NullReferenceException here, which neither catch clause
                // handles.
                for (int i = 0; i < bMac.Length; i++)
                    MacAddress += bMac[i].ToString("X2", CultureInfo.InvariantCulture) + ":";

                // The string is still null only when the array was empty. Otherwise the trailing
                // ":" left by the loop is trimmed.
                if (MacAddress == null)
                    MacAddress = "Unknown";
                else
                    MacAddress = MacAddress.Substring(0, MacAddress.Length - 1);

            }
            catch (ArgumentOutOfRangeException)
            {
                if (MacAddress == null)
                    MacAddress = "Unknown";
            }
            catch (FormatException)
            {
                if (MacAddress == null)
                    MacAddress = "Unknown";
            }
            return MacAddress;
        }

        /// <summary>
        /// Maps a device type number to a readable device description.
        /// </summary>
        /// <param name="iType">The device type number</param>
        /// <returns>A description of the device type</returns>
        private string GetDevice(int iType)
        {
            string device = "";

            // Type 1 has no entry and falls through to "Unknown Device", like every other unlisted
            // value.
            if (iType == 0)
                device = "CK30 Handheld Computer";
            else if (iType == 2)
                device = "WA22 Access Point";
            else if (iType == 3)
                device = "PM4i Printer";
            else
                device = "Unknown Device";

            return device;
        }

        /// <summary>
        /// The GetMacAddress method retrieves the MACAddress field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose MACAddress should be returned</param>
        /// <returns>A byte[] containing the MACAddress of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public byte[] GetMacAddress(string ipAddress)
        {
            byte[] ret = null;
            
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MACAddress FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);

                // Null means either no matching row or a NULL MACAddress column. Callers cannot
                // tell the two apart.
                if (o != DBNull.Value && o != null)
                    ret = (byte[])o;
                else
                    ret = null;

            }
            return ret;
        }

        /// <summary>
        /// The GetLastUpdate method retrieves the LastUpdate field of the network device whose IP Address is ipAddress. 
        /// LastUpdate is used in combination with Status to determine the last time a network device's Status changed.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose LastUpdate should be returned</param>
        /// <returns>A DateTime containing the LastUpdate of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public DateTime GetLastUpdate(string ipAddress)
        {
            // This fallback is returned only when no row matches. A NULL LastUpdate column returns
            // DBNull, which the cast below cannot convert.
            DateTime ret = new DateTime(1970, 1, 1);
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LastUpdate FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);

                // Only the no-row case is checked here, not DBNull.
                if (o != null)
                    ret = (DateTime)o;
            }
            return ret;
        }

        /// <summary>
        /// The GetStatus method retrieves the Status field of the network device whose IP Address is ipAddress. 
        /// Status is used in combination with LastUpdate to determine the last time a network device's Status changed.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose Status field should be returned</param>
        /// <returns>A string containing the Status of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetStatus(string ipAddress)
        {
            string ret = null;
            
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Status FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);                
            }
            return ret;
        }

        /// <summary>
        /// Retrieves the read community string for the designated device via SNMP.
        /// </summary>
        /// <param name="ipAddress">IP address of the target device</param>
        /// <returns>The SNMPv1 community string required to read from the device.</returns>
        [AutoComplete]
        public string GetReadCommunityString(string ipAddress)
        {
            // This getter and the next one skip the GC.Collect that the other getters perform.
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                // This overload takes the connection string, so the helper opens its own
                // connection. The conn in the using block is never opened or used.
                ret = (string)SqlHelper.ExecuteScalar(m_sConnectString, CommandType.Text, "SELECT ReadCommunity FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }

            return ret;
        }

        /// <summary>
        /// Retrieves the write community string for the designated device via SNMP.
        /// </summary>
        /// <param name="ipAddress">IP address of the target device</param>
        /// <returns>The SNMPv1 community string required to write to the device.</returns>
        [AutoComplete]
        public string GetWriteCommunityString(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                // As with the read string, the helper opens its own connection from the string,
                // and conn stays unused.
                ret = (string)SqlHelper.ExecuteScalar(m_sConnectString, CommandType.Text, "SELECT WriteCommunity FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }

            return ret;
        }

        /// <summary>
        /// The SetName method sets the Name field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose name should be set</param>
        /// <param name="name">The name to set as the network device's Name field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetName(string ipAddress, string name)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            // "(null)" is a sentinel meaning the old name is unknown. It suppresses the rename
            // notification below.
            string currentName = "(null)";
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                try
                {
                    // The old name is read before the UPDATE so that a real change can be detected
                    // afterwards. A failed read falls back to the sentinel.
                    currentName = GetName(ipAddress);
                }
                catch (Exception)
                {
                    currentName = "(null)";
                }
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@name", name);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Name = @name WHERE IPAddress = @ipaddr", parms);
            }
            using (Notify n = new Notify())
            {
                // A notification goes out only when the name actually changed and the old name was
                // read. A device whose previous name was the literal text "(null)" will never
                // raise a rename.
                if (currentName != name &&  currentName != "(null)")
                {
                    // GetLanID runs after the UPDATE, while the LAN is unchanged, so consoles can
                    // find the device in its current folder.
                    n.OnDeviceRename(ipAddress, name, GetLanID(ipAddress));
                }
            }
        }

        /// <summary>
        /// The SetDescription method sets the Description field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose description should be set</param>
        /// <param name="description">The description to set as the network device's Description field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetDescription(string ipAddress, string description)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@descr", description);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Description = @descr WHERE IPAddress = @ipaddr", parms);
            }

            using (Notify n = new Notify())
            {
                // Sent unconditionally, even when the description did not change.
                n.OnDeviceDescriptionChange(ipAddress, description);
            }
        }


        /// <summary>
        /// The SetMacAddress method sets the MACAddress field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose MacAddress should be set</param>
        /// <param name="macAddress">The MAC address to set for the network device's MACAddress field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
		[AutoComplete]
        public void SetMacAddress(string ipAddress, byte[] macAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@macaddr", macAddress);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET MACAddress = @macaddr WHERE IPAddress = @ipaddr", parms);
            }

            using (Notify n = new Notify())
            {
                // A null macAddress makes ConvertMacAddress throw after the database row has
                // already been updated.
                n.OnDeviceMacAddressChange(ipAddress, ConvertMacAddress(macAddress));
            }
        }

        /// <summary>
        /// The SetLastUpdate method sets the LastUpdate field of the network device whose IP Address is ipAddress. 
        /// If the LastUpdate field corresponds to a time prior to when the status of the network device last changed,
        /// this method should not be used to set the LastUpdate value.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose LastUpdate should be set</param>
        /// <param name="lastUpdate">The LastUpdate field of the network device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetLastUpdate(string ipAddress, DateTime lastUpdate)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@lastupdate", lastUpdate);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET LastUpdate = @lastupdate WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// The SetStatus method sets the Status field of the network device whose IP Address is ipAddress. 
        /// If the Status field corresponds to a time prior to when the status of the network device last changed,
        /// this method should not be used to set the Status value.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose Status should be set</param>
        /// <param name="status">The Status field of the network device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
		[AutoComplete]
        public void SetStatus(string ipAddress, string status)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@status", status);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Status = @status WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// Sets the read community string associated with the designated device.  In SNMP this is the username you use when attempting
        /// to read from the device.
        /// </summary>
        /// <param name="ipAddress">IP address of the target device</param>
        /// <param name="community">New read community string to use</param>
        [AutoComplete]
        public void SetReadCommunityString(string ipAddress, string community)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@commstr", community);
                
                // The ReadCommunity column is the one GetReadCommunityString reads.
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET ReadCommunity = @commstr WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// Sets the write community string associated with the designated device.  In SNMP this is the username you use when attempting
        /// to write to the device.
        /// </summary>
        /// <param name="ipAddress">IP address of the target device</param>
        /// <param name="community">New write community string to use</param>
        [AutoComplete]
        public void SetWriteCommunityString(string ipAddress, string community)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@commstr", community);
                
                // The WriteCommunity column is the one GetWriteCommunityString reads.
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET WriteCommunity = @commstr WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// Retrieves the device type of the device at the IP address
        /// </summary>
        /// <param name="ipAddress">The IP address for which information is defined</param>
        /// <returns>An int that defines the type of device</returns>
        [AutoComplete]
        public int GetDeviceType(string ipAddress)
        {
            // -1 is returned only when no row matches. A NULL DeviceType makes the int cast throw.
            int deviceType = -1;
            
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            GC.Collect();
    
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT DeviceType FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
                if (o != null)
                    deviceType = (int)o;
            }
            return deviceType;
            
        }

        /// <summary>
        /// Sets the device type for the device at the IP address
        /// </summary>
        /// <param name="ipAddress">The IP address for which information is defined</param>
        /// <param name="deviceType">An int that defines the type of device</param>
        [AutoComplete]
        public void SetDeviceType(string ipAddress, int deviceType)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@devtype", deviceType);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET DeviceType = @devtype WHERE IPAddress = @ipaddr", parms);
            }

        }

        /// <summary>
        /// Retrieves the LAN id for this device
        /// </summary>
        /// <param name="ipAddress">The IP address for which information is defined</param>
        /// <returns>The id of the LAN to which this device is connected</returns>
        [AutoComplete]
        public int GetLanID(string ipAddress)
        {
            int lanID = -1;
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            GC.Collect();
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                // Unlike GetDeviceType there is no null check here: an unknown IP address makes
                // the unboxing cast throw NullReferenceException, so the -1 initial value is never
                // returned.
                lanID = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LanID FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
                
            }
    
            return lanID;
        }

        /// <summary>
        /// Sets the LAN id for this device
        /// </summary>
        /// <param name="ipAddress">The IP address for which information is defined</param>
        /// <param name="newLanID">The new id of the LAN to which this device is connected</param>
        [AutoComplete]
        public void SetLanID(string ipAddress, int newLanID)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            // The old LAN is read before the UPDATE, because consoles must be told to remove the
            // device from the folder it was in.
            int oldLanID = GetLanID(ipAddress);
    
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@lanid", newLanID);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET LanID = @lanid WHERE IPAddress = @ipaddr", parms);
            }
            using (Notify n = new Notify())
            {
                // Order matters: remove from the old folder first, then post a state change that
                // carries the new LAN ID so the device reappears there.
                n.OnDeviceRemove(ipAddress, oldLanID);
                n.OnStateChange(ipAddress, GetState(ipAddress),
                    GetStatus(ipAddress),
                    GetDeviceType(ipAddress),
                    GetLastUpdate(ipAddress),
                    newLanID, this.GetName(ipAddress));
            }
        }

        /// <summary>
        /// Reads the device's state and reason from its SLM values over SNMP and commits them; a
        /// device that does not answer is committed as disconnected.
        /// </summary>
        /// <param name="ipAddress">The ip address of the device</param>
        /// <param name="known">A bool that determines whether the ip address is known</param>
        /// <param name="isValid">Set to whether the device's state changed</param>
        public void UpdateDeviceStatus(string ipAddress, bool known, out bool isValid)
        {
            int oldState = GetState(ipAddress);
            int newState;
            string reason;
            try
            {
                SlmData slm;
                using (SlmMibData slmMibData = new SlmMibData())
                {
                    slm = slmMibData.GetSlmData(ipAddress, GetSnmpCommunity(ipAddress));
                }
                newState = slm.slmNewState;
                reason = slm.slmStateChangeReason;
            }
            catch (SnmpException e)
            {
                newState = (int)DeviceState.DISCONNECTED;
                reason = e.Message;
            }
            CommitDeviceStatus(ipAddress, newState, reason, DateTime.Now);
            isValid = GetState(ipAddress) != oldState;
        }

        /// <summary>
        /// The SNMP community to read the device with: its own read community, else the default
        /// GET community.
        /// </summary>
        internal string GetSnmpCommunity(string ipAddress)
        {
            string community = GetReadCommunityString(ipAddress);
            if (community == null || community == String.Empty)
            {
                using (GlobalConfiguration gc = new GlobalConfiguration())
                {
                    community = gc.DefaultGETCommunityString;
                }
            }
            return community;
        }

        /// <summary>
        /// The WriteToMonitorLog write monitor events to the MonitorLogfile in the SystemMonitor database
        /// </summary>
        /// <param name="ipAddress">A string containing ipAddress of the device</param>
        /// <param name="iLastState">An integer signifying the last state</param>
        /// <param name="iState">An integer signifying the current state</param> 
        /// <param name="sReason">A string describing the device</param>
        private void WriteToMonitorLog(string ipAddress, int iLastState, int iState, string sReason)
        {
            try
            {
                // States are logged as display strings rather than numbers, so the log rows are
                // readable without the state table.
                string lastState = Notify.GetStateString(iLastState);
                string state = Notify.GetStateString(iState);
                string deviceType = this.GetDevice(GetDeviceType(ipAddress));

                DateTime dt = DateTime.Now;
                // The time is stored as text in the server's current culture. Rows written under
                // different cultures may not sort or parse alike.
                string time = dt.ToString("d", CultureInfo.CurrentCulture) + " " + dt.ToString("T", CultureInfo.CurrentCulture);
    
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                        // insert monitor entry into the monitor log file
                    SqlParameter[] parms = new SqlParameter[7];
                    parms[0] = new SqlParameter("@reason", sReason);
                    parms[1] = new SqlParameter("@lasttime", time);
                    parms[2] = new SqlParameter("@last", lastState);
                    parms[3] = new SqlParameter("@state", state);
                    parms[4] = new SqlParameter("@ipaddr", ipAddress);
                    parms[5] = new SqlParameter("@type", deviceType);
                    // GetMacAddress is called twice, so a second database round trip happens
                    // whenever a MAC address exists.
                    if (GetMacAddress(ipAddress) != null)
                        parms[6] = new SqlParameter("@mac", this.ConvertMacAddress(this.GetMacAddress(ipAddress)));
                    else
                        parms[6] = new SqlParameter("@mac", "Unknown");
                    
                    string sqlCmd = "INSERT INTO MonitorLog (Reason, [time], [Last State], [Current State], [Device IP], [Device Type], [Device MAC]) VALUES (@reason, @lasttime, @last, @state,@ipaddr, @type, @mac)";
                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, sqlCmd, parms); 
                    parms = null;
                }


                using (Notify n = new Notify())
                {
                    string entries;
                    // The entry list is read before a possible archive. Consoles therefore get the
                    // list that still includes the new row, even if the archive then clears it.
                    using (MonitorLog monitorLog = new MonitorLog())
                    {
                        // archive the monitor log when it has reached its archive size
                        entries = monitorLog.MonitorEntries;

                        MonitorArchiveMode mam = monitorLog.ArchiveMode;
                        // Archiving happens only in ArchiveOnFull mode, once Count reaches
                        // ArchiveSize. For example, with a size of 500 the 500th entry triggers
                        // it.
                        if (
                          (mam == MonitorArchiveMode.ArchiveOnFull)
                          && (monitorLog.Count >= monitorLog.ArchiveSize))
                        {
                            monitorLog.Archive();
                        }
                    }
                    n.OnMonitorLogEntriesChange(entries);
                }
            }
            catch (SqlException dbe)
            {
                // Only SqlException is swallowed. Failures from Notify or MonitorLog still
                // propagate to the caller.
                Notify.writeEntryToLog("Exception adding to monitor log:" + dbe.Message + dbe.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Updates the device's status as the three-argument overload does.
        /// </summary>
        /// <param name="ipAddress">The ip address of the device</param>
        /// <param name="known">A bool that determines whether the ip address is known</param>
        [AutoComplete]
        public void UpdateDeviceStatus(string ipAddress, bool known)
        {
            bool isValid;
            UpdateDeviceStatus(ipAddress, known, out isValid);
        }

        /// <summary>
        /// Get the current state of a given network device
        /// </summary>
        /// <param name="ipAddress">The IP address to get the state of</param>
        /// <returns>The state as in integer</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public int GetState(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT State FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
                if (o != null)
                    return (int)o;
                // An IP address with no row reports state 2, the odd state, instead of throwing. A
                // NULL State column still throws on the cast.
                return 2; //return the odd state when it is not found
            }
        }

        /// <summary>
        /// Set the current state of a given network device
        /// </summary>
        /// <param name="ipAddress">The IP address to set the state of</param>
        /// <param name="state">The state to set it to</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetState(string ipAddress, int state)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@state", state);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET State = @state WHERE IPAddress = @ipaddr", parms);
            }


        }
	
        /// <summary>
        /// The GetUniqueID method retrieves the UniqueID field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose unique ID should be returned</param>
        /// <returns>A byte[] containing the UniqueID of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public byte[] GetUniqueID(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            byte[] ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                // No row returns null. A NULL UniqueID returns DBNull, and the cast then throws
                // InvalidCastException.
                ret = (byte[])SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT UniqueID FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetUniqueID method sets the UniqueID field of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose Unique ID should be set</param>
        /// <param name="uniqueID">The unique ID to set in the UniqueID field of NetworkDevices</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        /// <remarks>
        /// For current versions, uniqueID is deisgned to hold a MAC address that is the destination device's sole ethernet port.
        /// </remarks>
        [AutoComplete]
        public void SetUniqueID(string ipAddress, byte[] uniqueID)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@uniqueid", uniqueID);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET UniqueID = @uniqueid WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// The UpdateIPAddress method replaces the value of the IPAddress field whose UniqueID is uniqueID with newIpAddress.  
        /// </summary>
        /// <param name="uniqueID">The uniqueID that determines which network device the IP address should be replaced in</param>
        /// <param name="newIpAddress">The new IP address</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        /// <remarks>
        /// For current versions, uniqueID is deisgned to hold a MAC address that is the destination device's sole ethernet port.
        /// </remarks>
        [AutoComplete]
        public void UpdateIPAddress(byte[] uniqueID, string newIpAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");
            
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@uniqueid", uniqueID);
                parms[1] = new SqlParameter("@ipaddr", newIpAddress);
                
                // Matches on UniqueID, so every row sharing that ID gets the new address. A null
                // uniqueID matches no rows, because = NULL is never true in SQL.
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET IPAddress = @ipaddr WHERE UniqueID = @uniqueid", parms);
            }
        }

        /// <summary>
        /// The CommitDeviceStatus method sets the status of the network device whose IP Address is ipAddress.  
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose new status to commit</param>
        /// <param name="newStatus">The new status to commit: 1 for ready to work, 2 for odd state, and 3 for disconnected</param>
        /// <param name="reason">The new reason string to commit to the database</param>
        /// <param name="changeTime">The time the status changed 
        /// There are a few notifies that need to go out:
        /// 1. State
        /// 2. Last Update
        /// 3. Reason
        /// 4. BlueLight
        /// </param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        /// <exception cref="System.ApplicationException">
        /// If there is a problem sending out an email notification.</exception>
        [AutoComplete]
        public void CommitDeviceStatus(string ipAddress, int newStatus, string reason, DateTime changeTime)
        {
            // The old state and reason are captured before any write, since the comparison below
            // needs the values from before the update.
            int oldState = this.GetState(ipAddress);
            string oldReason = this.GetStatus(ipAddress);

            // The LAN state read here is discarded. The call only costs a LAN lookup and can throw
            // if the device has no row.
            using (Lan lan = new Lan())
            {
                int state = lan.GetLanState(GetLanID(ipAddress));
            }


            // if a has not previously been discovered this IP address, check for an AP Wizard
            if (oldReason == null)
            {
                // check AP Wizard
                using (APWizardDiscovery wizard = new APWizardDiscovery())
                {
                    wizard.Discover();
                }
                return;
            }

            // The blue-light status is captured before the writes, and that earlier value is the
            // one sent in OnBlueLightChange below.
            int oldBlueLightStatus;
            using (LanEnumeration lanEnum = new LanEnumeration())
            {
                oldBlueLightStatus = lanEnum.BlueLightStatus;
            }

            // State, reason and time are always written, even when nothing changed. Only the
            // notifications, e-mail and log are gated on a change.
            this.SetState(ipAddress, newStatus);
            this.SetStatus(ipAddress, reason);
            this.SetLastUpdate(ipAddress, changeTime);

            int deviceType = GetDeviceType(ipAddress);

            // I use these comparisons because there was a report of duplicated events from Monitor_Log.txt file
            if (oldState != newStatus || reason != oldReason)
            {
                using (GlobalConfiguration gc = new GlobalConfiguration())
                {
                    // A using variable just created with new cannot be null, so this check never
                    // throws.
                    if (gc == null)
                        throw new ApplicationException("Unable to get GlobalConfiguration instance");

                    if (gc.EmailNotificationEnabled)
                    {
                        using (SendEmailNotification sem = new SendEmailNotification())
                        {
                            // E-mail failures are swallowed, so a broken mail setup never stops
                            // the log write and console updates that follow.
                            try
                            {
                                EmailData data = new EmailData();
                                data.IPAddress = ipAddress;
                                data.LanID = this.GetLanID(ipAddress);
                                data.State = newStatus;
                                data.LastState = oldState;
                                data.Reason = reason;
                                data.Name = this.GetName(ipAddress);
                                data.TimeUpdated = GetLastUpdate(ipAddress);
                                data.DeviceType = this.GetDevice(deviceType);

                                sem.SendNotification(data);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // The monitor log is written after the e-mail and before the console
                // notifications.
                WriteToMonitorLog(ipAddress, oldState, newStatus, reason);

                using (Lan lan = new Lan())
                {
                    int lanID = GetLanID(ipAddress);
                    using (Notify n = new Notify())
                    {
                        n.OnBlueLightChange(oldBlueLightStatus);
                        n.OnStateChange(ipAddress, newStatus, reason, deviceType, GetLastUpdate(ipAddress), lanID, GetName(ipAddress));

                        // Walks from the device's folder up through its parents, reporting each
                        // folder's aggregate state. The loop stops once GetParentLanID returns 0
                        // or less.
                        while (lanID > 0)
                        {
                            int state = lan.GetLanState(lanID);
                            n.OnFolderStateChange(lanID, state);
                            lanID = lan.GetParentLanID(lanID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The GetOSVersion method retrieves the OSVersion field of the network device whose IP Address is ipAddress. 
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose OSVersion should be returned</param>
        /// <returns>A string containing the OSVersion of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetOSVersion(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT OSVersion FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        
        /// <summary>
        /// The SetHardwareVersion method sets the HardwareVersion field of the network device whose IP Address is ipAddress. 
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose HardwareVersion should be set</param>
        /// <param name="version">The version to set for the device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetHardwareVersion(string ipAddress, string version)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@version", version);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET HardwareVersion = @version WHERE IPAddress = @ipaddr", parms);
            }
        }


        /// <summary>
        /// The GetOSName method gets the OSName field of the network device whose IP Address is ipAddress.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose OSName should be gotten</param>
        /// <returns>A string containing the name of the device</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetOSName(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT OSName FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        /// <summary>
        /// The GetFirmwareVersion method gets the FirmwareVersion field of the network device whose IP Address is ipAddress.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose FirmwareVersion should be gotten</param>
        /// <returns>A string containing the FirmwareVersion of the device</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetFirmwareVersion(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT FirmwareVersion FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetFirmwareVersion method sets the FirmwareVersion field of the network device whose IP Address is ipAddress.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose FirmwareVersion should be set</param>
        /// <param name="version">The firmware version to set for the device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetFirmwareVersion(string ipAddress, string version)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@version", version);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET FirmwareVersion = @version WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// The SetOSName method sets the OSName field of the network device whose IP Address is ipAddress.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose OSName should be set</param>
        /// <param name="name">The name to set the device to</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetOSName(string ipAddress, string name)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@name", name);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET OSName = @name WHERE IPAddress = @ipaddr", parms);
            }
        }

        /// <summary>
        /// The GetHardwareVersion method retrieves the HardwareVersion field of the network device whose IP Address is ipAddress. 
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose HardwareVersion should be returned</param>
        /// <returns>A string containing the HardwareVersion of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetHardwareVersion(string ipAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();            
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT HardwareVersion FROM NetworkDevices WHERE IPAddress = @ipaddr", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetOSVersion method sets the OSVersion field of the network device whose IP Address is ipAddress. 
        /// </summary>
        /// <param name="ipAddress">The IP Address of the network device whose OSVersion should be set</param>
        /// <param name="version">The version to set for the device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetOSVersion(string ipAddress, string version)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@ipaddr", ipAddress);
                parms[1] = new SqlParameter("@version", version);
                
                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET OSVersion = @version WHERE IPAddress = @ipaddr", parms);
            }
        }

        /***************************** QUEUE NAME Implementations ******************************/

        /// <summary>
        /// The GetMacAddressByQueueName method retrieves the MACAddress field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose MACAddress should be returned</param>
        /// <returns>A byte[] containing the MACAddress of the network device at the specified IP Address</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public byte[] GetMacAddressByQueueName(string queueName)
        {
            byte[] ret = null;
            
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT MACAddress FROM NetworkDevices WHERE QueueName = @qName", parms);

                if (o != DBNull.Value && o != null)
                    ret = (byte[])o;
                else
                    ret = null;

            }
            return ret;
        }

        /// <summary>
        /// The GetLastUpdateByQueueName method retrieves the LastUpdate field of the network device whose queue name is queueName. 
        /// LastUpdate is used in combination with Status to determine the last time a network device's Status changed.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose LastUpdate should be returned</param>
        /// <returns>A DateTime containing the LastUpdate of the network device whose queue name is queueName.</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public DateTime GetLastUpdateByQueueName(string queueName)
        {
            DateTime ret = new DateTime(1970, 1, 1);
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");
            
            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LastUpdate FROM NetworkDevices WHERE QueueName = @qName", parms);

                if (o != null)
                    ret = (DateTime)o;
            }
            return ret;
        }

        /// <summary>
        /// The GetReasonByQueueName method retrieves the Status field of the network device whose queue name is queueName. 
        /// Status is used in combination with LastUpdate to determine the last time a network device's Status changed.  This
        /// methods name has not been revised because of the concern to keep this CommandServer API interface consistent with
        /// released versions.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose Status field should be returned</param>
        /// <returns>A string containing the Status (currently the reason) of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetReasonByQueueName(string queueName)
        {
            string ret = null;
            
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Status FROM NetworkDevices WHERE QueueName = @qName", parms);                
            }
            return ret;
        }

        /// <summary>
        /// The SetNameByQueueName method sets the Name field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose name should be set</param>
        /// <param name="name">The name to set as the network device's Name field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetNameByQueueName(string queueName, string name)
        {
            // A null name makes the whole call a no-op, including the constructed check.
            if (name != null)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                string currentName = "(null)";
                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    try
                    {
                        // The old name is read before the UPDATE so the rename notification and
                        // the push to the device fire only on a real change.
                        currentName = GetNameByQueueName(queueName);
                    }
                    catch (Exception)
                    {
                        currentName = "(null)";
                    }
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@name", name);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Name = @name WHERE QueueName = @qName", parms);
                }
                using (Notify n = new Notify())
                {
                    if (currentName != name && currentName != "(null)")
                    {
                        // The name is pushed back to the device after consoles are told.
                        // sendNameToDevice skips disconnected devices.
                        n.OnDeviceRename(queueName, name, GetLanIdByQueueName(queueName));
                        // If device is not Disconnected, then send the name to the device.
                        sendNameToDevice(queueName, name);
                    }
                }
            }
        }

        /// <summary>
        /// The SetDescriptionByQueueName method sets the Description field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose description should be set</param>
        /// <param name="description">The description to set as the network device's Description field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetDescriptionByQueueName(string queueName, string description)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@descr", description);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Description = @descr WHERE QueueName = @qName", parms);
            }

            using (Notify n = new Notify())
            {
                n.OnDeviceDescriptionChange(queueName, description);
            }
        }


        /// <summary>
        /// The SetMacAddressByQueueName method sets the MACAddress field of the network device whose queue name is queueName.
        /// Deprecated.  Here for backwards compatibility with device clients that did not 
        /// know about the UniqueID field.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose MacAddress should be set</param>
        /// <param name="macAddress">The MAC address to set for the network device's MACAddress field</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetMacAddressByQueueName(string queueName, byte[] macAddress)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@macaddr", macAddress);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET MACAddress = @macaddr WHERE QueueName = @qName", parms);
            }

            using (Notify n = new Notify())
            {
                n.OnDeviceMacAddressChange(queueName, ConvertMacAddress(macAddress));
            }
        }

        /// <summary>
        /// The SetLastUpdateByQueueName method sets the LastUpdate field of the network device whose queue name is queueName. 
        /// If the LastUpdate field corresponds to a time prior to when the status of the network device last changed,
        /// this method should not be used to set the LastUpdate value.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose LastUpdate should be set</param>
        /// <param name="lastUpdate">The LastUpdate field of the network device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetLastUpdateByQueueName(string queueName, DateTime lastUpdate)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@lastupdate", lastUpdate);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET LastUpdate = @lastupdate WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The SetReasonByQueueName method sets the Status field of the network device whose queue name is queueName. 
        /// If the Status field corresponds to a time prior to when the status of the network device last changed,
        /// this method should not be used to set the Status value.  This has not been revised because of concerns to keep this
        /// interface consistent.  Since 3.10, the Status field has been used for the reason a device changed from a ready to work
        /// state to a non-ready to work state.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose reason should be set</param>
        /// <param name="reason">The Reason field of the network device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetReasonByQueueName(string queueName, string reason)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@reason", reason);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET Status = @reason WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// Retrieves the device type of the device whose queue name is queueName
        /// </summary>
        /// <param name="queueName">The queue name for which information is defined</param>
        /// <returns>An int that defines the type of device</returns>
        [AutoComplete]
        public int GetDeviceTypeByQueueName(string queueName)
        {
            int deviceType = -1;

            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT DeviceType FROM NetworkDevices WHERE QueueName = @qName", parms);
                if (o != null)
                    deviceType = (int)o;
            }
            return deviceType;
        }

        /// <summary>
        /// Sets the device type for the device whose queue name is queueName
        /// </summary>
        /// <param name="queueName">The queue name for which information is defined</param>
        /// <param name="deviceType">An int that defines the type of device</param>
        [AutoComplete]
        public void SetDeviceTypeByQueueName(string queueName, int deviceType)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@devtype", deviceType);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET DeviceType = @devtype WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// Retrieves the LAN id for this device
        /// </summary>
        /// <param name="queueName">The queue name for which information is defined</param>
        /// <returns>The id of the LAN to which this device is connected</returns>
        [AutoComplete]
        public int GetLanIdByQueueName(string queueName)
        {
            int lanID = -1;
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                // An unknown queue name throws here, because the null scalar cannot unbox to int.
                lanID = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LanID FROM NetworkDevices WHERE QueueName = @qName", parms);

            }

            return lanID;
        }

        /// <summary>
        /// Sets the LAN id for this device
        /// </summary>
        /// <param name="queueName">The queue name for which information is defined</param>
        /// <param name="newLanID">The new id of the LAN to which this device is connected</param>
        [AutoComplete]
        public void SetLanIdByQueueName(string queueName, int newLanID)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            int oldLanID = GetLanIdByQueueName(queueName);

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@lanid", newLanID);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET LanID = @lanid WHERE QueueName = @qName", parms);
            }
            using (Notify n = new Notify())
            {
                n.OnDeviceRemove(queueName, oldLanID);
                n.OnStateChange(queueName,
                    GetStateByQueueName(queueName),
                    GetReasonByQueueName(queueName),
                    GetDeviceTypeByQueueName(queueName),
                    GetLastUpdateByQueueName(queueName),
                    newLanID, this.GetNameByQueueName(queueName));

                using (Lan lan = new Lan())
                {
                    // Since the device has moved to another lan (folder), we should update all of the old parent folders
                    int lanIdToReportOn = oldLanID;
                    // do/while always reports the old LAN itself, then walks its parents while the
                    // ID stays above 1. The root (ID 1) is never reported by this loop.
                    do
                    {
                        int state = lan.GetLanState(lanIdToReportOn);
                        n.OnFolderStateChange(lanIdToReportOn, state);
                        lanIdToReportOn = lan.GetParentLanID(lanIdToReportOn);
                    }
                    while (lanIdToReportOn > 1);
                    // Now, we should update all of the new parent files until we reach 
                    // the oldLanId (in the case of a nested folder) or the root
                    lanIdToReportOn = newLanID;
                    // The walk stops at the old LAN when the new folder is nested inside it, since
                    // that chain was already reported above. For example, moving from 5 to its
                    // child 9 reports only 9.
                    do
                    {
                        int state = lan.GetLanState(lanIdToReportOn);
                        n.OnFolderStateChange(lanIdToReportOn, state);
                        lanIdToReportOn = lan.GetParentLanID(lanIdToReportOn);
                    }
                    while (lanIdToReportOn > 1 && lanIdToReportOn != oldLanID);
                }
            }
        }

        /// <summary>
        /// Get the current state of a given network device
        /// </summary>
        /// <param name="queueName">The queue name of the network device to get the state of</param>
        /// <returns>The state as in integer</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public int GetStateByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT State FROM NetworkDevices WHERE QueueName = @qName", parms);
                if (o != null)
                    return (int)o;
                // A missing queue name reports state 2, the odd state, matching GetState.
                return 2;  // "default" to the odd state
            }
        }

        /// <summary>
        /// Set the current state of a given network device, and send out notifications if the state is the Disconnected state.
        /// </summary>
        /// <param name="queueName">The queue name of the network device to set the state of</param>
        /// <param name="state">The state to set it to</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetStateByQueueName(string queueName, int state)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            try
            {

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@state", state);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET State = @state WHERE QueueName = @qName", parms);
                }
                // Only a transition to DISCONNECTED is broadcast here. Other states rely on the
                // caller to notify.
                if (state == (int)DeviceState.DISCONNECTED)
                {
                    using (Notify n = new Notify())
                    {
                        n.OnStateChange(queueName,
                            state,
                            GetReasonByQueueName(queueName),
                            GetDeviceTypeByQueueName(queueName),
                            GetLastUpdateByQueueName(queueName),
                            GetLanIdByQueueName(queueName), GetNameByQueueName(queueName));
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception, database failures included, is logged and rethrown, so callers
                // know that the update failed.
                Notify.writeEntryToLog("Exception in SetStateByQueueName for the queue name of " + queueName + "\r\n" + e, System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// The GetUniqueIdByQueueName method retrieves the UniqueID field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name name of the network device whose unique ID should be returned</param>
        /// <returns>A byte[] containing the UniqueID of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public byte[] GetUniqueIdByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            byte[] ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (byte[])SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT UniqueID FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetUniqueIdByQueueName method sets the UniqueID field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose Unique ID should be set</param>
        /// <param name="uniqueID">The unique ID to set in the UniqueID field of NetworkDevices</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        /// <remarks>
        /// For current versions, uniqueID is deisgned to hold a MAC address that is the destination device's sole ethernet port.
        /// </remarks>
        [AutoComplete]
        public void SetUniqueIdByQueueName(string queueName, byte[] uniqueID)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@uniqueid", uniqueID);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET UniqueID = @uniqueid WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The CommitDeviceStatusByQueueName method is obsolete; it logs a message and throws.  
        /// </summary>
        /// <param name="queueName">Used as the key into the database to identify the device</param>
        /// <param name="uidType">A string giving the type of UID (Operating System, Hardware, Software, Asset)</param>
        /// <param name="uidFamily">A string giving the name of the product family (e.g. Windows Mobile 5.0; SmartSystems)</param>
        /// <param name="uidModel">A string giving the model type (e.g. CK3X; Talk-Through-Client)</param>
        /// <param name="uniqueIdentifier">A MAC address of the first ethernet port on the device to be managed (currently used to
        /// discover if a device's IP address has changed and needs to be updated. </param>
        /// <param name="hardwareConfiguration">String containing XML defining what IBBatt Configuration was detected at system startup</param>
        /// <param name="newStatus">If a hardware device, 1 for Ready-To-Work, 2 for Odd, and 5 for Disconnected</param>
        /// <param name="reason">Text describing the actions the client has determined are necessary in cases when the status is Odd</param>
        /// <param name="updateTime">Used to record the time that a given device was reported as Odd or Disconnected</param>
        /// <param name="assetMessage">An asset message from the device (when a device first registers, this field can be null</param>
        [AutoComplete]
        public void CommitDeviceStatusByQueueName(string queueName, string uidType, string uidFamily,
            string uidModel, byte[] uniqueIdentifier, string hardwareConfiguration, int newStatus, string reason, DateTime updateTime,
            string assetMessage)
        {
            // Always throws after logging, so callers must use the concatenated-queue-name
            // variants.
            Notify.writeEntryToLog("CommitDeviceStatusByQueueName should not be used.  Use CommitDeviceStatusByConcatenatedQueueName instead.",
                EventLogEntryType.Information);
            throw new ApplicationException("CommitDeviceStatusByQueueName should not be used.  Use CommitDeviceStatusByConcatenatedQueueName instead.");
        }

        /// <summary>
        /// The GetOsVersionByQueueName method retrieves the OSVersion field of the network device whose queue name is queueName. 
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose OSVersion should be returned</param>
        /// <returns>A string containing the OSVersion of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetOSVersionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT OSVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }


        /// <summary>
        /// The SetHardwareVersionByQueueName method sets the HardwareVersion field of the network device whose queue name is queueName. 
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose HardwareVersion should be set</param>
        /// <param name="version">The version to set for the device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetHardwareVersionByQueueName(string queueName, string version)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@version", version);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET HardwareVersion = @version WHERE QueueName = @qName", parms);
            }
        }


        /// <summary>
        /// The GetOSNameByQueueName method gets the OSName field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose OSName should be gotten</param>
        /// <returns>A string containing the name of the device</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetOSNameByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT OSName FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The GetFirmwareVersionByQueueName method gets the FirmwareVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose FirmwareVersion should be gotten</param>
        /// <returns>A string containing the FirmwareVersion of the device</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetFirmwareVersionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT FirmwareVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetFirmwareVersionByQueueName method sets the FirmwareVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose FirmwareVersion should be set</param>
        /// <param name="newFirmwareVersion">The firmware version to set for the device; nothing is written when null</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetFirmwareVersionByQueueName(string queueName, string newFirmwareVersion)
        {
            // A null version is ignored before the constructed check, so existing data is never
            // overwritten with NULL.
            if (newFirmwareVersion == null)
                return;

            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@version", newFirmwareVersion);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET FirmwareVersion = @version WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The SetOSNameByQueueName method sets the OSName field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose OSName should be set</param>
        /// <param name="name">The name to set the device to</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetOSNameByQueueName(string queueName, string name)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@name", name);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET OSName = @name WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The GetHardwareVersionByQueueName method retrieves the HardwareVersion field of the network device whose queue name is queueName. 
        /// </summary>
        /// <param name="queueName">The queue name of the device whose HardwareVersion should be returned</param>
        /// <returns>A string containing the HardwareVersion of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetHardwareVersionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT HardwareVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetOSVersionByQueueName method sets the OSVersion field of the network device whose queue name is queueName. 
        /// </summary>
        /// <param name="queueName">The queue name of the device whose OSVersion should be set</param>
        /// <param name="version">The version to set for the device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetOSVersionByQueueName(string queueName, string version)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@version", version);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET OSVersion = @version WHERE QueueName = @qName", parms);
            }
        }


        /// <summary>
        /// The UpdateDeviceStatusByQueueName method sends a request to the client device to send back status notifications.
        /// </summary>
        /// <param name="queueName">The name of the client device to refresh</param>
        /// <param name="known">Unused.</param>
        [AutoComplete]
        public void UpdateDeviceStatusByQueueName(string queueName, bool known)
        {
            using (Notify n = new Notify())
            {
                // This asks the device over its queue to resend its status. It does not touch the
                // database, and known is ignored.
                n.OnRequestForIQueueWrite("Refresh", queueName, null);
            }
        }

        /// <summary>
        /// The GetDescriptionByQueueName method retrieves the Description field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose description should be returned</param>
        /// <returns>A string containing the Description of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetDescriptionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                object o = SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Description FROM NetworkDevices WHERE QueueName = @qName", parms);

                if (o != DBNull.Value && o != null)
                    ret = (string)o;
                else
                    ret = "";
            }
            return ret;
        }

        /// <summary>
        /// The GetNameByQueueName method retrieves the Name field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose name should be returned</param>
        /// <returns>A string containing the Name of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetNameByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT Name FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The GetIpAddressByQueueName method retrieves the IpAddress field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose IpAddress should be returned</param>
        /// <returns>A string containing the IpAddress of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetIpAddressByQueueName(string queueName)
        {
            string ret = null;

            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            // An unknown queue name or a NULL address yields null; a database error is thrown.
            try
            {
                GC.Collect();

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[1];
                    parms[0] = new SqlParameter("@qName", queueName);

                    ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT IPAddress FROM NetworkDevices WHERE QueueName = @qName", parms);
                }
            }
            catch (InvalidCastException)
            {}
            return ret;
        }


        /// <summary>
        /// The SetIpAddressByQueueName method sets the IPAddress field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose IpAddress should be set</param>
        /// <param name="newIpAddress">The new IP address to place in the record</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetIpAddressByQueueName(string queueName, string newIpAddress)
        {
            // A null address is ignored, so the stored IP survives reports from devices that do
            // not know their own address.
            if (newIpAddress != null)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@ip", newIpAddress);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET IPAddress = @ip WHERE QueueName = @qName", parms);
                }
            }
        }


        /// <summary>
        /// The GetUidFamilyByQueueName method retrieves the UidFamily field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidFamily should be returned</param>
        /// <returns>A string containing the UidFamily of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetUidFamilyByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT UidFamily FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetUidFamilyByQueueName method sets the UidFamily field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidFamily should be set</param>
        /// <param name="uidFamily">The new UidFamily for this device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetUidFamilyByQueueName(string queueName, string uidFamily)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@uidFamily", uidFamily);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET UidFamily = @uidFamily WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The GetUidModelByQueueName method retrieves the UidModel field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidModel should be returned</param>
        /// <returns>A string containing the UidModel of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetUidModelByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT UidModel FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetUidModelByQueueName method sets the UidModel field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidModel should be set</param>
        /// <param name="uidModel">The new UidModel for this device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetUidModelByQueueName(string queueName, string uidModel)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@uidModel", uidModel);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET UidModel = @uidModel WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The GetUidTypeByQueueName method retrieves the UidType field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidType should be returned</param>
        /// <returns>A string containing the UidType of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetUidTypeByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT UidType FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetUidTypeByQueueName method sets the UidType field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose UidType should be set</param>
        /// <param name="uidType">The new UidType for this device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetUidTypeByQueueName(string queueName, string uidType)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@uidType", uidType);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET UidType = @uidType WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The getAssetMessageByQueueName method retrieves the AssetMessage field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose AssetMessage should be returned</param>
        /// <returns>A string containing the AssetMessage of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetAssetMessageByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT AssetMessage FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetAssetMessageByQueueName method sets the AssetMessage field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose AssetMessage should be set</param>
        /// <param name="assetMessage">The new AssetMessage for this device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetAssetMessageByQueueName(string queueName, string assetMessage)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@assetMsg", assetMessage);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET AssetMessage = @assetMsg WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The getClientNameLengthFromQueueName method retrieves the length of the portion of the queue name created by the SmartSystems processes.
        /// </summary>
        /// <param name="queueName">The queue name of the device whose client name length should be returned</param>
        /// <returns>The length of the concatenated client name for the given queue name.</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public int GetClientNameLengthFromQueueName(string queueName)
        {
            int clientNameLength = -1;
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                // Throws when the queue name is unknown or the column is NULL, because the scalar
                // cannot unbox to int.
                clientNameLength = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LengthOfClientName FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return clientNameLength;
        }

        /// <summary>
        /// The SetClientNameLengthByQueueName method sets the LengthOfClientName field of the network device whose queue name is queueName. 
        /// </summary>
        /// <param name="queueName">The queue name of the device whose LengthOfClientName should be set</param>
        /// <param name="clientNameLength">The length of the SmartSystem's clientname for this device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetClientNameLengthByQueueName(string queueName, int clientNameLength)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            // This LAN lookup result is unused. Its only effect is to throw early if the queue
            // name is unknown.
            int lanID = GetLanIdByQueueName(queueName);

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[2];
                parms[0] = new SqlParameter("@qName", queueName);
                parms[1] = new SqlParameter("@length", clientNameLength);

                SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET LengthOfClientName = @length WHERE QueueName = @qName", parms);
            }
        }

        /// <summary>
        /// The getClientNameFromQueueName method retrieves the client name portion of the queue name.
        /// </summary>
        /// <param name="queueName">The queue name of the device whose client name should be returned</param>
        /// <returns>A string containing the client name portion of the queue name, or null when it has no length</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetClientNameFromQueueName(string queueName)
        {
            int clientNameLength = -1;
            string ret = null;
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                clientNameLength = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LengthOfClientName FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            // The queue name starts with the client name. For example, "ABCDcore" with length 4
            // gives "ABCD". Zero or negative yields null. A length longer than queueName makes
            // Substring throw.
            if (clientNameLength > 0)
                ret = queueName.Substring(0, clientNameLength);
            return ret;
        }

        /// <summary>
        /// The GetCoreNameFromQueueName method retrieves the Core Name portion of the queue name.
        /// </summary>
        /// <param name="queueName">The queue name of the device whose core name should be returned</param>
        /// <returns>A string containing the Core Name for the client with the specified queue name</returns>
        [AutoComplete]
        public string GetCoreNameFromQueueName(string queueName)
        {
            int clientNameLength = -1;
            string ret = null;
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                clientNameLength = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LengthOfClientName FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            // Returns everything after the client name. In the same example, "ABCDcore" with
            // length 4 gives "core".
            if (clientNameLength > 0)
                ret = queueName.Substring(clientNameLength);
            return ret;
        }


        /// <summary>
        /// The CommitDeviceStatusByConcatenatedQueueName method is obsolete; it logs a warning and throws.  Its successor
        /// uses a queue name that is a compound string that consists of the SmartSystems
        /// clientname (as per Intermec Technical Specification interface C13.7-029-001), the Operating System clientname, and then the queue
        /// name.
        /// </summary>
        /// <param name="queueName">Used as the key into the database to identify the device</param>
        /// <param name="uidType">A string giving the type of UID (Operating System, Hardware, Software, Asset)</param>
        /// <param name="uidFamily">A string giving the name of the product family (e.g. Windows Mobile 5.0; SmartSystems)</param>
        /// <param name="uidModel">A string giving the model type (e.g. CK3X; Talk-Through-Client)</param>
        /// <param name="uniqueIdentifier">A MAC address of the first ethernet port on the device to be managed (currently used to
        /// discover if a device's IP address has changed and needs to be updated. </param>
        /// <param name="hardwareConfiguration">String containing XML defining what IBBatt Configuration was detected at system startup</param>
        /// <param name="newStatus">If a hardware device, 1 for Ready-To-Work, 2 for Odd, and 5 for Disconnected</param>
        /// <param name="reason">Text describing the actions the client has determined are necessary in cases when the status is Odd</param>
        /// <param name="updateTime">Used to record the time that a given device was reported as Odd or Disconnected</param>
        /// <param name="assetMessage">An asset message from the device</param>
        /// <param name="clientNameLength">The length of the first part of the queue name that is the SmartSystems clientname</param>
        [AutoComplete]
        public void CommitDeviceStatusByConcatenatedQueueName(string queueName, string uidType, string uidFamily,
            string uidModel, byte[] uniqueIdentifier, string hardwareConfiguration, int newStatus, string reason, DateTime updateTime,
            string assetMessage, int clientNameLength)
        {
            // Always throws after logging a warning. Only the 2 variant does the work.
            string oops = "CommitDeviceStatusByConcatenatedQueueName should not be used.  Use CommitDeviceStatusByConcatenatedQueueName2 instead.";
            Notify.writeEntryToLog(oops, EventLogEntryType.Warning);
            throw new ApplicationException(oops);
        }

        /// <summary>
        /// The CommitDeviceStatusByConcatenatedQueueName2 method sets the status of the network device whose queue name is queueName.  This
        /// version differs from CommitDeviceStatusByQueueName in that the queue name is a compound string that consists of the SmartSystems
        /// clientname (as per Intermec Technical Specification interface C13.7-029-001), the Operating System clientname, and then the queue
        /// name.  It is critical that the SmartSystems clientname not be modified because it may not be possible for the target device to know
        /// what the changed name is, and therefore prove unable to contact this server for the duration of the connect-retry routines (if this
        /// server can not accept the queues requests).
        /// </summary>
        /// <param name="queueName">Used as the key into the database to identify the device</param>
        /// <param name="uidType">A string giving the type of UID (Operating System, Hardware, Software, Asset)</param>
        /// <param name="uidFamily">A string giving the name of the product family (e.g. Windows Mobile 5.0; SmartSystems)</param>
        /// <param name="uidModel">A string giving the model type (e.g. CK3X; Talk-Through-Client)</param>
        /// <param name="uniqueIdentifier">A MAC address of the first ethernet port on the device to be managed (currently used to
        /// discover if a device's IP address has changed and needs to be updated. </param>
        /// <param name="hardwareConfiguration">String containing XML defining what IBBatt Configuration was detected at system startup</param>
        /// <param name="newStatus">If a hardware device, 1 for Ready-To-Work, 2 for Odd, and 5 for Disconnected</param>
        /// <param name="reason">Text describing the actions the client has determined are necessary in cases when the status is Odd</param>
        /// <param name="updateTime">Used to record the time that a given device was reported as Odd or Disconnected</param>
        /// <param name="assetMessage">An asset message from the device</param>
        /// <param name="clientNameLength">The length of the first part of the queue name that is the SmartSystems clientname</param>
        /// <param name="hostName">The name intended for the device to use</param>
        /// <param name="ssRefVersion">The ADK RefDes version</param>
        /// <param name="siteName">The name to use for the Lan that will contain this device if the device is not already registered with us</param>
        /// <param name="ipAddress">The IP address of the device as it knows it (if available)</param>
        /// <param name="sspb">The SSPB version</param>
        /// <param name="firmwareVersion">The device's firmware version</param>
        /// <param name="minimumServerVersion">The SS device concludes this server must be at least this version to be used</param>
        /// <param name="clientName">Used when adding a new SS device via the EMail Notification mechanism</param>
        /// <param name="coreName">Used when adding a new SS device via the EMail Notification mechanism</param>
        [AutoComplete]
        public void CommitDeviceStatusByConcatenatedQueueName2(string queueName, string uidType, string uidFamily,
            string uidModel, byte[] uniqueIdentifier, string hardwareConfiguration, int newStatus, string reason, DateTime updateTime,
            string assetMessage, int clientNameLength, string hostName, string ssRefVersion, string siteName, string ipAddress,
            string sspb, string firmwareVersion, string minimumServerVersion, string clientName, string coreName, string tbd)
        {
            int dbcount = -1;

            if (!m_bConstructed)
                throw new InvalidOperationException("Object not yet constructed");

            GC.Collect();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);
                // The count is 0 for a new device and greater than 0 for a known one. With
                // duplicate queue names it exceeds 1, and every matching row is updated alike.
                dbcount = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT COUNT(*) FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            
            // A null uniqueIdentifier throws here, before anything is written. The decoded text is
            // compared to hostName further on.
            string serialOrUniqueId = System.Text.Encoding.ASCII.GetString(uniqueIdentifier);

            // Here we need to insert the record if this queueName is unknown.  If it is known, update the
            // existing record and send the new information to the Device when needed.
            if (dbcount == 0) // This is a new device, so create a record for it.
            {
                // Nulls become empty strings so the inserted columns never hold NULL. A known
                // device's values stay null, and the setters below then keep what is stored.
                if (ssRefVersion == null)
                    ssRefVersion = string.Empty;
                if (siteName == null)
                    siteName = string.Empty;
                if (ipAddress == null)
                    ipAddress = string.Empty;
                if (sspb == null)
                    sspb = string.Empty;
                if (firmwareVersion == null)
                    firmwareVersion = string.Empty;
                if (minimumServerVersion == null)
                    minimumServerVersion = string.Empty;
                // New devices default to the root LAN (ID 1) when no site name is given.
                int lanid = 1;
                if (null != siteName && string.Empty != siteName.Trim())
                {
                    using (LanEnumeration lanEnum = new LanEnumeration())
                    {
                        int siteLanId = lanEnum.GetLanByName(siteName, 1); // If we wind up with a root vs. root conflict, default to the root
                        // An ID of 1 or less is treated as not found, or as matching the root. A
                        // new site folder is then created under the root.
                        if (siteLanId > 1)
                        {
                            lanid = siteLanId;
                        }
                        else
                        {
                            lanid = lanEnum.AddLan(siteName, null, null, 1);
                        }
                    }
                }
                if (hostName == null)
                {
                    // coreName must be non-null whenever hostName is null, or ToLower throws
                    // before the device is added.
                    if (coreName.ToLower() == "localhost")
                    {
                        hostName = clientName;
                    }
                    else
                    {
                        hostName = serialOrUniqueId;

                    }

                }

                try // to add this device into the database
                {
                    using (SqlConnection conn = new SqlConnection(m_sConnectString))
                    {
                        SqlParameter[] parms = new SqlParameter[20];
                        parms[0] = new SqlParameter("@qName", queueName);
                        parms[1] = new SqlParameter("@uidType", uidType);
                        parms[2] = new SqlParameter("@uidFamily", uidFamily);
                        parms[3] = new SqlParameter("@uidModel", uidModel);
                        parms[4] = new SqlParameter("@state", newStatus);
                        parms[5] = new SqlParameter("@reason", reason);
                        parms[6] = new SqlParameter("@time", updateTime);
                        // New devices are always stored with DeviceType 0.
                        int deviceType = 0;
                        parms[7] = new SqlParameter("@deviceType", deviceType);
                        parms[8] = new SqlParameter("@lanid", lanid);
                        parms[9] = new SqlParameter("@uniqueId", uniqueIdentifier);
                        parms[10] = new SqlParameter("@hwConfig", hardwareConfiguration);
                        parms[11] = new SqlParameter("@assetMsg", assetMessage);
                        parms[12] = new SqlParameter("@length", clientNameLength);
                        parms[13] = new SqlParameter("@ssRef", ssRefVersion);
                        parms[14] = new SqlParameter("@siteName", siteName);
                        parms[15] = new SqlParameter("@ip", ipAddress);
                        parms[16] = new SqlParameter("@sspb", sspb);
                        parms[17] = new SqlParameter("@firmware", firmwareVersion);
                        parms[18] = new SqlParameter("@serverVersion", minimumServerVersion);
                        parms[19] = new SqlParameter("@name", hostName);
                        SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO " +
                        "NetworkDevices (" + 
                            "LanID, QueueName, State, DeviceType, UidType, UidFamily, UidModel, Status, LastUpdate, " +
                            "HardwareVersion, UniqueID, AssetMessage, LengthOfClientName, SsRefVersion, SiteName, " +
                            "IPAddress, SspbVersion, FirmwareVersion, ServerVersion, Name) " + 

                        "VALUES " +
                        "(" +
                            "@lanid, @qName, @state, @deviceType, @uidType, @uidFamily, @uidModel, @reason, @time, " +
                            "@hwConfig, @uniqueId, @assetMsg, @length, @ssRef, @siteName, " + 
                            "@ip, @sspb, @firmware, @serverVersion, @name" +
                        ")",
                        parms);
                    }
                    // Since the above succeeded, we need to check to see if this device has any IQueueAcceptClientSW interfaces
                    using (OidToDeviceType ots = new OidToDeviceType())
                    {
                        // This runs only after a successful INSERT, so the TFM processing never
                        // sees a device that failed to register.
                        ots.processOidData(uidType, uidFamily, uidModel, assetMessage);
                    }

                    using (Notify n = new Notify())
                    {
                        n.OnDeviceAdded(hostName, queueName, uidType, uidFamily, uidModel, reason, updateTime, lanid, newStatus);
                        int blueLightState;
                        using (LanEnumeration lanEnum = new LanEnumeration())
                        {
                            blueLightState = lanEnum.BlueLightStatus;
                        }
                        n.OnBlueLightChange(blueLightState);

                        try
                        {
                            ArrayList supportedDataFiles = new ArrayList();

                            using (SqlConnection conn = new SqlConnection(m_sConnectString))
                            {
                                SqlParameter[] parms = new SqlParameter[3];
                                parms[0] = new SqlParameter("@type", uidType);
                                parms[1] = new SqlParameter("@family", uidFamily);
                                parms[2] = new SqlParameter("@model", uidModel);

                                // A '*' in any column of the support table acts as a wildcard, so
                                // one row can apply to many type/family/model triples.
                                string sql = "SELECT DataFileName FROM ComponentsSupportedByDataFiles" +
                                    " WHERE (UidType = @type OR UidType = '*')" +
                                    " AND (UidFamily = @family OR UidFamily = '*')" +
                                    " AND (UidModel = @model OR UidModel = '*')";
                                IDataReader idr = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, parms);
                                while (idr.Read())
                                {
                                    string df = idr.GetString(0);
                                    // Duplicates are removed because several wildcard rows can
                                    // name the same data file.
                                    if (!supportedDataFiles.Contains(df))
                                    {
                                        supportedDataFiles.Add(df);
                                    }
                                }
                                idr.Close();
                            }

                            // Summarize to all connected clients that we've added a new device.
                            for (int dfCount = 0; dfCount < supportedDataFiles.Count; dfCount++)
                            {
                                string dataFileName = (string)supportedDataFiles[dfCount];
                                string description = null;
                                string iconPath = null;
                                bool isDragBackup = false;
                                using (DragItems dragItems = new DragItems())
                                {
                                    description = dragItems.GetDescription(dataFileName);
                                    iconPath = dragItems.GetIconPath(dataFileName);
                                    isDragBackup = dragItems.IsBackupItem(dataFileName);
                                }
                                n.OnDragItemAdded(lanid, dataFileName, description, iconPath, isDragBackup);
                            }
                            supportedDataFiles.Clear();
                            supportedDataFiles = null;

                        }
                        catch (Exception e) // do not propagate Expceptions up the chain.
                        {
                            Notify.writeEntryToLog("Exception notifying about supported software\n" + e + "\n" + e.StackTrace, EventLogEntryType.Error);
                        }

                        // Log this event in the Event Subsytem.
                        string[] eventArgs = { coreName, clientName, };
                        // This logs the registration in the event subsystem. The meaning of the
                        // numeric arguments is defined by Notify.LogEvent.
                        n.LogEvent(3,
                            200001, "NetworkDevice::CommitDeviceStatusByConcatenatedQueueName",
                            (int)EventCodes.NEW_SYSTEMS_SMART_SYSTEM_DETECTED, 0, eventArgs, null);
                    }
                    using (SendEmailNotification sen = new SendEmailNotification())
                    {
                        string subject = "New Intermec SmartSystems Component Discovered";
                        string msg = "A new Intermec SmartSystems component named " + hostName + " has been discovered.  ";
                        msg += "Its client name is " + clientName + ", and its core name is " + coreName;
                        sen.SendEmailMessage(subject, msg, 0, clientName, coreName);
                    }
                }
                catch (Exception ex)
                {
                    // Insert failures and the notification and e-mail steps after it are logged,
                    // not rethrown, so the caller never sees a registration error.
                    Notify.writeEntryToLog("Error adding a new SmartSystem component to NetworkDevices: " + ex + " " + ex.Message, EventLogEntryType.Error);
                }
            }
            else if (dbcount > 0) // This Device is already known.
            {
                int oldState = GetStateByQueueName(queueName);
                string oldReason = GetReasonByQueueName(queueName);

                // A known row with a NULL Status is left untouched, and no notifications are sent.
                if (oldReason == null)
                    return;

                {
                    try
                    {
                        // Field updates run in sequence inside one try. If one fails, the setters
                        // after it are skipped, and the rows already written stay.
                        SetReasonByQueueName(queueName, reason);
                        SetLastUpdateByQueueName(queueName, updateTime);
                        // The state is written after the reason and time, so a DISCONNECTED
                        // broadcast from SetStateByQueueName carries the new reason and time.
                        SetStateByQueueName(queueName, newStatus);
                        SetUidTypeByQueueName(queueName, uidType);
                        SetUidFamilyByQueueName(queueName, uidFamily);
                        SetUidModelByQueueName(queueName, uidModel);

                        {
                            SetUniqueIdByQueueName(queueName, uniqueIdentifier);
                            SetHardwareVersionByQueueName(queueName, hardwareConfiguration);
                        }

                        SetAssetMessageByQueueName(queueName, assetMessage);

                        // The hostnames should not be changed if the device does not transmit us our own name!
                        if (hostName != null)
                        {
                            // When the device reports its unique ID as its hostname, it has no
                            // name of its own. The stored name is pushed to it instead of
                            // overwriting the record.
                            if (hostName == serialOrUniqueId)
                            {
                                // The device reports its unique id as hostname, so send it the name we have stored.
                                string oldHostName = GetNameByQueueName(queueName);
                                if (oldHostName != hostName)
                                {
                                    sendNameToDevice(queueName, oldHostName);
                                }
                            }
                            else
                            {
                                // If the device we are communicating with knows about this new hostname, then set it and don't change it.
                                SetNameByQueueName(queueName, hostName);
                            }
                        }
                        // These setters ignore null, so a value the device did not report keeps
                        // the stored one.
                        SetSsRefVersionByQueueName(queueName, ssRefVersion);
                        SetSspbByQueueName(queueName, sspb);
                        SetMinimumServerVersionByQueueName(queueName, minimumServerVersion);
                        SetIpAddressByQueueName(queueName, ipAddress);
                        SetFirmwareVersionByQueueName(queueName, firmwareVersion);
                    }
                    catch (Exception e)
                    {
                        Notify.writeEntryToLog("Error updating NetworkDevices columns for an existing SmartSystem component: " + e + " " + e.Message, EventLogEntryType.Error);
                    }
                    // If the site name is not the same as the name of the LAN the device is in, then we need to move it to
                    // a new site, or to a pre-existing site.
                    if (null != siteName && string.Empty != siteName.Trim())
                    {
                        string lanName = null;
                        using (Lan lan = new Lan())
                        {
                            lanName = lan.GetName(GetLanIdByQueueName(queueName));
                        }
                        // The device moves only when its reported site differs from the name of
                        // its current folder. The move goes through SetLanIdByQueueName so
                        // consoles see it.
                        if (siteName != lanName)
                        {
                            int lanid;
                            using (LanEnumeration lanEnum = new LanEnumeration())
                            {
                                int siteLanId = lanEnum.GetLanByName(siteName, 1); // If we wind up with a root vs. root conflict, default to the root
                                if (siteLanId > 1)
                                {
                                    lanid = siteLanId;
                                }
                                else
                                {
                                    lanid = lanEnum.AddLan(siteName, null, null, 1);
                                }
                            }
                            SetLanIdByQueueName(queueName, lanid);
                        }
                    }

                    try // to update the rest of the system
                    {
                        int deviceType = GetDeviceTypeByQueueName(queueName);
                        using (Lan lan = new Lan())
                        {
                            int lanId = GetLanIdByQueueName(queueName);
                            using (Notify n = new Notify())
                            {
                                // The state change is always broadcast. The blue light and folder
                                // states are refreshed only when the state or reason changed.
                                n.OnStateChange(queueName, newStatus, reason, deviceType, updateTime, lanId, GetNameByQueueName(queueName));
                                if (oldState != newStatus || reason != oldReason)
                                {
                                    int bls;
                                    using (LanEnumeration lanEnum = new LanEnumeration())
                                    {
                                        bls = lanEnum.BlueLightStatus;
                                    }
                                    n.OnBlueLightChange(bls);

                                    // Walks up through the parent folders until the parent ID is 0
                                    // or less, as in CommitDeviceStatus.
                                    while (lanId > 0)
                                    {
                                        int state = lan.GetLanState(lanId);
                                        n.OnFolderStateChange(lanId, state);
                                        lanId = lan.GetParentLanID(lanId);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Notify.writeEntryToLog("Error notifying of changes to an existing SmartSystem component: " + ex + " " + ex.Message, EventLogEntryType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The GetSsRefVersionByQueueName method retrieves the SsRefVersionfield of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose SsRefVersion should be returned</param>
        /// <returns>A string containing the SsRefVersion of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetSsRefVersionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT SsRefVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetSsRefVersionByQueueName method sets the SsRefVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose SsRefVersion should be set</param>
        /// <param name="newSsRefVersion">New value for this field in the database</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetSsRefVersionByQueueName(string queueName, string newSsRefVersion)
        {
            // A null value is ignored, leaving the existing version in place.
            if (null != newSsRefVersion)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@ssRefVersion", newSsRefVersion);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET SsRefVersion = @ssRefVersion WHERE QueueName = @qName", parms);
                }
            }
        }

        /// <summary>
        /// The GetSiteNameByQueueName method retrieves the SiteName field of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose SiteName should be returned</param>
        /// <returns>A string containing the SiteName of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public string GetSiteNameByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT SiteName FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The SetSiteNameByQueueName method sets the SiteName field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose SiteName should be set</param>
        /// <param name="newSiteName">New value for this field in the database</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetSiteNameByQueueName(string queueName, string newSiteName)
        {
            if (null != newSiteName)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@siteName", newSiteName);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET SiteName = @siteName WHERE QueueName = @qName", parms);
                }
            }
        }


        /// <summary>
        /// The setToDisconnectedByQueueName method sets the state of the network device whose queue name is queueName to the
        /// Disconnected state, and rewrites the state and reason held in its asset message.
        /// </summary>
        /// <param name="queueName">used as the key in the NetworkDevices database to find the appropriate device</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetToDisconnectedByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            // send notifications out.
            string reason = "Disconnected";
            // Software components are marked "Stopped" instead of "Disconnected".
            if (GetUidTypeByQueueName(queueName) == "Software")
            {
                reason = "Stopped";
            }
            // The reason is written before the state, so the DISCONNECTED broadcast from
            // SetStateByQueueName carries the new reason.
            SetReasonByQueueName(queueName, reason);
            SetStateByQueueName(queueName, (int)DeviceState.DISCONNECTED);
            // This identity transform copies the asset message unchanged, except for the State and
            // Reason fields in the Ready-to-Work group. State is replaced with 5, and Reason with
            // the text chosen above.
            string style = "<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">\r\n" +
            @"            <xsl:output method=""xml"" omit-xml-declaration=""no"" indent=""yes"" encoding=""utf-8""/>
			<xsl:template match=""@*|node()"">
				<xsl:copy>
					<xsl:apply-templates select=""@*|node()""/>
				</xsl:copy>
			</xsl:template>
			<xsl:template match=""Group[@Name='Ready-to-Work']/Field[@Name='State']"">
				<xsl:element name=""Field"">
					<xsl:attribute name=""Name"">
						<xsl:text>State</xsl:text>
					</xsl:attribute>
					<xsl:text>5</xsl:text>
				</xsl:element>
			</xsl:template>
			<xsl:template match=""Group[@Name='Ready-to-Work']/Field[@Name='Reason']"">
				<xsl:element name=""Field"">
					<xsl:attribute name=""Name"">
						<xsl:text>Reason</xsl:text>
					</xsl:attribute>
					<xsl:text>" + reason + @"</xsl:text>
				</xsl:element>
			</xsl:template>
			</xsl:stylesheet>";
            string asset = this.GetAssetMessageByQueueName(queueName);
            if (null != asset)
            {
                System.IO.StringReader xmlStringReader = new System.IO.StringReader(asset);
                System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(xmlStringReader);
                // With the resolver cleared, DTDs or entities in the stored asset message are not
                // fetched from outside.
                xmlReader.XmlResolver = null;
                System.Text.StringBuilder writeBuilder = new System.Text.StringBuilder();
                System.IO.StringWriter xmlStringWriter = new System.IO.StringWriter(writeBuilder);
                System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(xmlStringWriter);
                System.Xml.Xsl.XslCompiledTransform transform = new System.Xml.Xsl.XslCompiledTransform();
                System.IO.StringReader styleSheetReader = new System.IO.StringReader(style);
                transform.Load(new System.Xml.XPath.XPathDocument(styleSheetReader));
                // Only the transform and the write-back are guarded. A stylesheet load failure
                // propagates to the caller.
                try
                {
                    transform.Transform(xmlReader, xmlWriter);
                    string newAsset = writeBuilder.ToString();
                    this.SetAssetMessageByQueueName(queueName, newAsset);
                }
                catch (Exception e)
                {
                    Notify.writeEntryToLog("Error setting up new asset message: " + e + " " + e.Message, System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// The setToDisconnectedByCoreName method sets the state of all network devices whose queue names contain coreName to the
        /// Disconnected state.
        /// </summary>
        /// <param name="coreName">is contained in all queue names of the devices whose states are to be set Disconnected</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        [AutoComplete]
        public void SetToDisconnectedByCoreName(string coreName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();

            // get a collection of queue names from the database.
            ArrayList allDevices = new ArrayList();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                // All queue names are read into memory first, so the reader is closed before the
                // per-device updates open their own connections.
                IDataReader dr = SqlHelper.ExecuteReader(conn, CommandType.Text, "SELECT QueueName FROM NetworkDevices");
                while (dr.Read())
                {
                    allDevices.Add(dr.GetString(0));
                }
                dr.Close(); // Close the IDataReader so another may be used
            }
            if (allDevices.Count == 0)
                return;

            // iterate over queue names.
            for (int i = 0; i < allDevices.Count; i++)
            {
                string queueName = (string)allDevices[i];
                // This is a case-sensitive substring match, so every queue name containing
                // coreName anywhere is disconnected.
                if (queueName.IndexOf(coreName) >= 0)
                {
                    this.SetToDisconnectedByQueueName(queueName);
                }
            }
            allDevices.Clear();
            allDevices = null;
        }

        /// <summary>
        /// The setAllDevicesToDisconnected method sets the state of all network devices to the
        /// Disconnected state.
        /// </summary>
        [AutoComplete]
        public void SetAllDevicesToDisconnected()
        {
            try
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not constructed");

                GC.Collect();

                // get a collection of queue names from the database.
                ArrayList allDevices = new ArrayList();

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    // The reader is not closed explicitly here. It relies on disposal of the
                    // connection instead.
                    IDataReader dr = SqlHelper.ExecuteReader(conn, CommandType.Text, "SELECT QueueName FROM NetworkDevices");
                    while (dr.Read())
                    {
                        allDevices.Add(dr.GetString(0));
                    }
                }
                if (allDevices.Count == 0)
                    return;

                // iterate over queue names.
                for (int i = 0; i < allDevices.Count; i++)
                {
                    string queueName = (string)allDevices[i];
                    // Each device is handled separately, but an exception from one device ends the
                    // loop for the rest.
                    SetToDisconnectedByQueueName(queueName);
                }
                allDevices.Clear();
                allDevices = null;
            }
            catch (Exception e)
            {
                Notify.writeEntryToLog("Exception setting all components to the disconnected state:\n" + e, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// The getMinimumServerVersionByQueueName method retrieves the MinimumServerVersionfield of the network device whose queue name is queueName.  
        /// </summary>
        /// <param name="queueName">The queue name of the device whose minimum server version should be returned</param>
        /// <returns>A string containing the minimum server version of the network device whose queue name is queueName</returns>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        public string GetMinimumServerVersionByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT ServerVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The setMinimumServerVersionByQueueName method sets the MinimumServerVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose MinimumServerVersion should be set</param>
        /// <param name="minimumServerVersion">New value for this field in the database</param>
        /// <exception cref="System.InvalidOperationException">If the NetworkDevice object has not already been constructed.</exception>
        public void SetMinimumServerVersionByQueueName(string queueName, string minimumServerVersion)
        {
            // A null value is ignored, leaving the stored server version in place.
            if (null != minimumServerVersion)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@serverVersion", minimumServerVersion);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET ServerVersion = @serverVersion WHERE QueueName = @qName", parms);
                }
            }
        }

        /// <summary>
        /// The getSspbByQueueName method retrieves the SspbVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the device whose Sspb version should be returned</param>
        /// <returns>A string containing the Sspb version for the device.</returns>
        public string GetSspbByQueueName(string queueName)
        {
            if (!m_bConstructed)
                throw new InvalidOperationException("Object not constructed");

            GC.Collect();
            string ret;
            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[1];
                parms[0] = new SqlParameter("@qName", queueName);

                ret = (string)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT SspbVersion FROM NetworkDevices WHERE QueueName = @qName", parms);
            }
            return ret;
        }

        /// <summary>
        /// The setSspbByQueueName method sets the SspbVersion field of the network device whose queue name is queueName.
        /// </summary>
        /// <param name="queueName">The queue name of the network device whose SspbVersion should be set</param>
        /// <param name="sspb">New value for this field in the database</param>
        public void SetSspbByQueueName(string queueName, string sspb)
        {
            // A null value is ignored, leaving the stored version in place.
            if (null != sspb)
            {
                if (!m_bConstructed)
                    throw new InvalidOperationException("Object not yet constructed");

                using (SqlConnection conn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[2];
                    parms[0] = new SqlParameter("@qName", queueName);
                    parms[1] = new SqlParameter("@sspb", sspb);

                    SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE NetworkDevices SET SspbVersion = @sspb WHERE QueueName = @qName", parms);
                }
            }
        }

        [AutoComplete]
        internal string[] getComponentsWithThisTFM(string type, string family, string model)
        {
            List<string> queueNames = new List<string>();

            using (SqlConnection conn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[3];
                parms[0] = new SqlParameter("@type", type);
                parms[1] = new SqlParameter("@family", family);
                parms[2] = new SqlParameter("@model", model);

                string sql = "SELECT QueueName FROM NetworkDevices" +
                    " WHERE (UidType = @type)" +
                    " AND (UidFamily = @family)" +
                    " AND (UidModel = @model)";
                // A '*' widens the filter from the left. A type of '*' returns every device. A
                // family of '*' ignores both family and model. A model of '*' ignores only the
                // model.
                if (type == "*")
                {
                    sql = "SELECT QueueName FROM NetworkDevices";
                }
                else if (family == "*")
                {
                    sql = "SELECT QueueName FROM NetworkDevices" +
                        " WHERE (UidType = @type)";
                }
                else if (model == "*")
                {
                    sql = "SELECT QueueName FROM NetworkDevices" +
                        " WHERE (UidType = @type)" +
                        " AND (UidFamily = @family)";
                }
                IDataReader idr = SqlHelper.ExecuteReader(conn, CommandType.Text, sql, parms);
                while (idr.Read())
                {
                    string qn = idr.GetString(0);
                    // Duplicates are dropped in case several rows share a queue name.
                    if (!queueNames.Contains(qn))
                    {
                        queueNames.Add(qn);
                    }
                }
                idr.Close();
            }
            return queueNames.ToArray();
        }


        /// <summary>
        /// shouldNewerHostnameMessageBeUsed takes a queueName and checks whether the ssRefVersion column for this device
        /// is at least 3.4.  If it is, the newer Identity subsystem/hostname message is sent to the device.
        /// </summary>
        /// <param name="queueName">Name of the device to check ssRefVersion for</param>
        /// <returns>true when this device's ssRefVersion is >= 3.4</returns>
        private bool shouldNewerHostnameMessageBeUsed(string queueName)
        {
            bool ret = false;
            try
            {
                string ssRefVersion = this.GetSsRefVersionByQueueName(queueName);
                if (null != ssRefVersion)
                {
                    // Only the first two components are parsed. For example, "3.4.12" gives "3.4",
                    // then 3.4. A version without a second period makes Substring throw, and the
                    // catch turns that into false.
                    int firstPeriod = ssRefVersion.IndexOf('.', 0);
                    int secondPeriod = ssRefVersion.IndexOf('.', firstPeriod + 1);
                    string verString = ssRefVersion.Substring(0, secondPeriod);
                    // Compared part by part, so "3.10" ranks above 3.4.
                    Version version = new Version(verString);
                    if (version >= new Version(3, 4))
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// isComponentASmartSystemsService accepts a queueName and sees if it is the name of a SmartSystems Service. 
        /// </summary>
        /// <param name="queueName">Name of the component to check</param>
        /// <returns>true when the above check passes.</returns>
        internal bool isComponentASmartSystemsService(string queueName)
        {
            if (this.GetUidTypeByQueueName(queueName) == "Software")
            {
                if (this.GetUidFamilyByQueueName(queueName) == "SmartSystems")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// sendNameToDevice accepts a queueName and a name and, if the device is not disconnected, sends it
        /// a message that sets its name.
        /// </summary>
        /// <param name="queueName">Name of the device to send the name to</param>
        /// <param name="nameToSend">The name to send</param>
        private void sendNameToDevice(string queueName, string nameToSend)
        {
            int state = this.GetStateByQueueName(queueName);
            // Disconnected devices cannot receive the message, so nothing is sent to them.
            if (state != (int)DeviceState.DISCONNECTED)
            {
                {
                    // Format the "Device Name" message
                    // as described in the Intermec Technical Specification interface C13.7-029-001 
                    System.Xml.XmlDocument document = new System.Xml.XmlDocument();

                    // We assume the device is using 3.4 or newer firmware.  Here we send the hostname.
                    if (shouldNewerHostnameMessageBeUsed(queueName))
                    {
                        // For ssRefVersion 3.4 or higher, the name goes in the SS_Client subsystem
                        // as Identity/Hostname.
                        XmlElement subsystem = document.CreateElement("Subsystem");
                        XmlAttribute name = document.CreateAttribute("Name");
                        name.Value = "SS_Client";
                        subsystem.Attributes.Append(name);
                        document.AppendChild(subsystem);

                        XmlElement group = document.CreateElement("Group");
                        name = document.CreateAttribute("Name");
                        name.Value = "Identity";
                        group.Attributes.Append(name);
                        subsystem.AppendChild(group);

                        XmlElement field = document.CreateElement("Field");
                        name = document.CreateAttribute("Name");
                        name.Value = "Hostname";
                        field.Attributes.Append(name);
                        field.InnerText = nameToSend;
                        group.AppendChild(field);
                    }
                    else
                    {
                        // Older clients get the name in the Communications subsystem as a "Device
                        // Name" field.
                        XmlElement subsystem = document.CreateElement("Subsystem");
                        XmlAttribute name = document.CreateAttribute("Name");
                        name.Value = "Communications";
                        subsystem.Attributes.Append(name);
                        document.AppendChild(subsystem);

                        XmlElement field = document.CreateElement("Field");
                        name = document.CreateAttribute("Name");
                        name.Value = "Device Name";
                        field.Attributes.Append(name);
                        field.InnerText = nameToSend;
                        subsystem.AppendChild(field);
                    }



                    string commandToDevice = document.OuterXml;
                    using (Notify n = new Notify())
                    {
                        // The message is queued with the "Set" verb, so the device applies the
                        // name instead of just reporting it.
                        n.OnRequestForIQueueWrite(commandToDevice, queueName, "Set");
                    }
                }
            }
        }
    }
}
