/*
 * Manages folders, which are rows of the Lans table, and the network devices filed under them,
 * which are rows of NetworkDevices, as a pooled, just-in-time activated COM+ component. COM+ hands
 * the construction string to Construct, which keeps it as the connection string. Every public
 * method checks that this has happened and then opens its own connection for the call. Most
 * methods are single parameterized statements. SetName, RemoveDevice and GetLanState also walk the
 * folder tree through GetParentLanID or sub-folder lists and report the results to Notify. Both
 * ways of adding a device share one count-based limit on managed devices.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
namespace WelmeRen
{
    /// <summary>
    /// The connection string here is only the default; an administrator can configure another, and
    /// whichever is configured is what Construct receives. The role attributes restrict callers to
    /// those three roles when access checks are enforced.
    /// </summary>
    [ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
    [SecurityRole("User")]
    [SecurityRole("Administrator")]
    [SecurityRole("Manager")]
    [JustInTimeActivation(true)]
    [ObjectPooling()]
    [Guid("6F21DFBF-AB65-3F9A-8FC5-E92E06E277E3")]
    [ClassInterface(ClassInterfaceType.None)]
    [EventTrackingEnabled(true)]
    [ComponentAccessControl(true)]
    public class Lan : ServicedComponent, ILan, ILan2, ILan3 
    {
        #region private vars
        /// <summary>
        /// Connection string taken from the COM+ construction string; it stays unset until
        /// Construct runs.
        /// </summary>
        private string m_sConnectString;
        /// <summary>
        /// Set only by Construct; every public method tests it and throws InvalidOperationException
        /// while it is false.
        /// </summary>
        private bool m_bConstructed;
        #endregion
        
        #region IDeviceList Members

        public Lan()
        {

        }



        /// <summary>
        /// COM+ calls this with the configured construction string after creating the object,
        /// before any method can pass its guard.
        /// </summary>
        protected override void Construct(string s)
        {
            m_sConnectString = s;
            m_bConstructed = true;
        }



        /// <summary>
        /// With just-in-time activation, AutoComplete deactivates the object when the method
        /// returns, and votes to abort any surrounding transaction if it throws.
        /// </summary>
        [AutoComplete()]
        public string GetDefaultReadCommunity(int lanID)
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            string community; 

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", lanID)};
                // The as cast turns both a missing Lans row (null) and a NULL column (DBNull) into
                // a null return instead of an exception.
                community = SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT DefaultReadCommunity FROM Lans WHERE LanID = @lanid", parms) as string;
            }

            return(community);
        }

        [AutoComplete()]
        public string GetDefaultWriteCommunity(int lanID)
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            string community;

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", lanID)};
                // As in GetDefaultReadCommunity, a missing row or a NULL column yields null.
                community = SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT DefaultWriteCommunity FROM Lans WHERE LanID = @lanid", parms) as string;
            }

            return(community);
        }

        [AutoComplete()]
        public string GetName(int lanID)
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            string name;

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", lanID)};
                // Unlike the community getters, this is a hard cast: a missing row still gives
                // null, but a NULL Name arrives as DBNull and throws InvalidCastException.
                name = (string)SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT Name FROM Lans WHERE LanID = @lanid", parms);
            }

            return(name);
        }
        


        [AutoComplete()]
        public void SetDefaultReadCommunity(int lanID, string community)
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", lanID), new SqlParameter("@commstr", community) };
                // If no row has this LanID, the update changes nothing and raises no error; the
                // other setters behave the same way.
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "UPDATE Lans SET DefaultReadCommunity = @commstr WHERE LanID = @lanid", parms);
            }
        }


        [AutoComplete()]
        public void SetDefaultWriteCommunity(int lanID, string community) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", lanID), new SqlParameter("@commstr", community) };
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "UPDATE Lans SET DefaultWriteCommunity = @commstr WHERE LanID = @lanid", parms);
            }
        }


        [AutoComplete()]
        public void SetName(int lanID, string name) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }
            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", lanID), new SqlParameter("@name", name) };
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "UPDATE Lans SET Name = @name WHERE LanID = @lanid", parms);

            }

            // The rename is announced only after the update has run, and it carries the folder's
            // parent id; GetParentLanID throws if the folder row does not exist.
            using(Notify notify=new Notify())
            {
                int parentLanID=GetParentLanID(lanID);
                notify.OnFolderRename(name,lanID,parentLanID);
            }
        }

        [AutoComplete()]
        public string[] GetDeviceList(int lanID) 
        {
            string[] deviceList=null;

            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed"));
            }
            System.GC.Collect();
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", lanID) };
                // Queue names go into a growable list first, because the reader gives no row count
                // up front.
                SqlDataReader reader = SqlHelper.ExecuteReader(cn, CommandType.Text, "SELECT QueueName FROM NetworkDevices WHERE LanID = @lanid", parms);
       
                while(reader.Read()) 
                {
                    list.Add(reader.GetString(0));
                }
                reader.Close();
                cn.Close();
            }

            // Callers such as UpdateDeviceStatusForLan must test for null, since an empty folder
            // never yields a zero-length array.
            if (0 == list.Count) 
            {
                // if result set is empty, then return null
                return(null);	
            }

            deviceList = new string[list.Count];
            for(int iter = 0; iter < list.Count; iter++) 
            {
                deviceList[iter] = (string)list[iter];
            }

            //Empty the list used to store the devices
            list.Clear();
            list = null;

            return(deviceList);
        }
        [AutoComplete()]
        public void AddDevice(int lanID, string ipAddress) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed"));
            }
            int deviceCount;
            SqlConnection cn=new SqlConnection(m_sConnectString);
            try
            {
                // Counts managed devices across all folders, not only lanID; rows whose DeviceType
                // is NULL or negative fail the comparison and are left out.
                deviceCount = (int)SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT COUNT(*) FROM NetworkDevices WHERE DeviceType >= 0");

                // The check comes before the insert, so with 255 counted devices one more is
                // accepted and the count reaches 256; at 256 the call throws and nothing is
                // inserted.
                if(deviceCount>= 256)
                {
                    cn.Close();
                    throw(new InvalidOperationException("This product is limited to 256 managed devices."));
                }
                SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", lanID), new SqlParameter("@ipaddr", ipAddress)};
                // Only LanID and IPAddress are supplied; if DeviceType ends up NULL, this row is
                // not counted toward the limit above.
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "INSERT INTO NetworkDevices (LanID, IPAddress) VALUES (@lanid, @ipaddr)", parms);
            }
            finally
            {
                // The connection is disposed on every path, including the limit exception.
                if(null!=cn)
                    cn.Dispose();
            }
        }


        [AutoComplete()]
        public void RemoveDevice(int lanID, string queueName) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed"));
            }

            int blueLightStatus;
            using(LanEnumeration enumer=new LanEnumeration())
            {
                blueLightStatus=enumer.BlueLightStatus;
            }

            string coreName=null;
            string friendlyName=null;
            string clientName=null;

            int lanState=GetLanState(lanID);

            // Client, core and friendly names are looked up by queue name before the DELETE, so
            // the event log entry and the e-mail below can still report them.
            using(NetworkDevice nd=new NetworkDevice())
            {
                clientName=nd.GetClientNameFromQueueName(queueName);
                coreName=nd.GetCoreNameFromQueueName(queueName);
                friendlyName=nd.GetNameByQueueName(queueName);
            }

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", lanID), new SqlParameter("@qName", queueName)};
                // Both LanID and QueueName must match; a queue name filed under another folder is
                // left in place, yet the notifications below are still sent.
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "DELETE FROM NetworkDevices WHERE LanID = @lanid AND QueueName = @qName", parms);
                cn.Close();
            }

            using(DragItems dragItems=new DragItems())
            { 
                using(Notify notify=new Notify())
                {
                    notify.OnDeviceRemove(queueName,lanID);

                    notify.OnBlueLightChange(blueLightStatus);

                    // The drag items sent here are fetched after the deletion, so they reflect the
                    // folder without the removed device.
                    notify.OnDragItemsUpdatedForFolder(lanID,dragItems.GetDragItemsForFolder(lanID));

                    //Search recursively upwards and update the state on all folders.
                    for(int i = lanID; i > 0; i = GetParentLanID(i))
                    {			
                        // For example, removing from folder 5, whose parent is 2, whose parent is
                        // 0, refreshes folders 5 and 2; the walk stops once a parent id is 0 or
                        // less.
                        notify.OnFolderStateChange(i,GetLanState(i));			
                    }
                    // Core name first, client name second; this is the order in which they are
                    // passed as the logged event's data.
                    string[] data=new string[2]{coreName,clientName};
                    notify.LogEvent((short)EventTypes.EVENTLOG_INFORMATION_TYPE, 200002, "Lan::RemoveDevice",(ushort)SourceID.SMS , 0, data,null);
                }
            }
            using(SendEmailNotification mailnotify=new SendEmailNotification())
            {
                
                string subject="Intermec SmartSystems Component Removed";
                string msg="An Intermec SmartSystems component named "+friendlyName +" has been removed from the Console.  ";
                msg+="Its client name was "+clientName+", and its core name was "+coreName;
                // If a lookup above found nothing and returned null, string concatenation inserts
                // empty text at that spot rather than failing.
                mailnotify.SendEmailMessage(subject,msg,0,clientName,coreName);
                

            }
        }

        [AutoComplete()]
        public int GetParentLanID(int lanID)
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed."));
            }

            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", lanID) };
                // Unboxing straight to int means a missing row (null) throws
                // NullReferenceException and a NULL ParentLanID throws InvalidCastException. The
                // upward walks in this class therefore rely on top-level folders storing a parent
                // id of 0 or less.
                return((int)SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT ParentLanID FROM Lans WHERE lanId = @lanid", parms));
            }	
        }
        /// <summary>
        /// Returns the lowest state among the folder's own counted devices and, recursively, among
        /// all its sub-folders, so a lower value from any descendant wins.
        /// </summary>
        [AutoComplete()]
        public int GetLanState(int lanID)
        {
            int[] subLans;
                using(LanEnumeration lanEnum=new LanEnumeration())
                {
                subLans  = lanEnum.GetSubLans(lanID);
                }
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed."));
            }
            int stateValue;


            using(SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter ("@lanid", lanID) };

                // MIN over an empty set gives a single NULL row, which arrives as DBNull rather
                // than null, so that case lands in the InvalidCastException branch below and
                // yields On. Rows with negative State or DeviceType are ignored.
                object result=SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT MIN(state) FROM NetworkDevices WHERE LanID = @lanid and State IS NOT NULL AND State >= 0 AND DeviceType >= 0", parms);

                // On stands for a folder with no counted devices; any lower device or sub-folder
                // state replaces it.
                if(result==null)
                    stateValue= (int)State.On;
                else 
                    try
                    {
                        stateValue= (int)result;
                    }
                    catch(InvalidCastException)
                    {
                        stateValue=(int)State.On;
                    }

            }
            // For example, devices in states 3 and 5 give 3, and a sub-folder whose own result is
            // 2 lowers that to 2. A sub-folder with no devices contributes On, which only matters
            // if On is lower.
            if(subLans !=null)
                if(subLans.Length > 0)
                    foreach(int subLanId in subLans)
                {

                    // Each level recurses through GetSubLans and opens its own enumeration and
                    // connection; the folder tree must contain no cycle, or this call never
                    // returns.
                    int lanState=GetLanState(subLanId);

                    if(lanState < stateValue)
                        stateValue=lanState;

                }


            return(stateValue);
        }
        [AutoComplete()]
        public bool IsRemoteFolder(int folderId)
        {
            bool retVal = false;
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            try
            {
                using(SqlConnection cn = new SqlConnection(m_sConnectString))
                {
                    SqlParameter[] parms = new SqlParameter[] {new SqlParameter("@lanid", folderId)};
                    // Any failure, such as a missing row, a NULL IsRemote or a database error, is
                    // swallowed and reported as false.
                    retVal = (bool)SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT IsRemote FROM Lans WHERE LanID = @lanid", parms);
                }
            }catch(System.Exception)
            {

            }
			return retVal;
        }
        [AutoComplete()]
        public void SetRemoteFolderBool(int folderId, bool isRemote) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not yet constructed"));
            }

            using (SqlConnection cn = new SqlConnection(m_sConnectString))
            {
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@lanid", folderId), new SqlParameter("@remote", isRemote) };
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "UPDATE Lans SET IsRemote = @remote WHERE LanID = @lanid", parms);
            }
        }

        [AutoComplete()]
        public void UpdateDeviceStatusForLan(int lanID) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed."));
            }

            string[] deviceList = null;
            // Disposed on every path, an exception thrown by an update included.
            using (NetworkDevice nd = new NetworkDevice())
            {
                // A null list means the folder has no devices, and no updates are attempted.
                deviceList = GetDeviceList(lanID);

                if(null != deviceList) 
                {
                    foreach(string queueName in deviceList) 
                    {
                        // Updates run one at a time; if one throws, the rest of the list is
                        // skipped.
                        nd.UpdateDeviceStatusByQueueName(queueName, true);
                    }
                }
            }
        }

        [AutoComplete()]
        public void AddDeviceFromIQ(string queueName, int state,int deviceType, string uidType, string uidFamily, string uidModel) 
        {
            if (!m_bConstructed) 
            {
                throw(new System.InvalidOperationException("Object not constructed"));
            }

            int deviceCount;
            SqlConnection cn=new SqlConnection(m_sConnectString);
            try
            {

                // Same global limit as AddDevice: rows with a NULL or negative DeviceType are not
                // counted, so a device added here with a negative deviceType never counts toward
                // the 256.
                deviceCount = (int)SqlHelper.ExecuteScalar(cn, CommandType.Text, "SELECT COUNT(*) FROM NetworkDevices WHERE DeviceType >= 0");

                if(deviceCount >= 256)
                {
                    cn.Close();
                    throw(new InvalidOperationException("This product is limited to 256 managed devices."));
                }
                // LanID is fixed at 1, so every device added through this method is filed under
                // folder 1.
                SqlParameter[] parms = new SqlParameter[] { new SqlParameter("@qName", queueName), new SqlParameter("@state", state), new SqlParameter("@deviceType", deviceType),
                                                              new SqlParameter("@uidType", uidType), new SqlParameter("@uidFamily", uidFamily), new SqlParameter("@uidModel", uidModel),
                                                              new SqlParameter("@lanid", 1) };
                SqlHelper.ExecuteNonQuery(cn, CommandType.Text, "INSERT INTO NetworkDevices (LanID, QueueName, State, DeviceType, UidType, UidFamily, UidModel) VALUES (@lanid, @qName, @state, @deviceType, @uidType, @uidFamily, @uidModel)", parms);
            }
            finally
            {
                // As in AddDevice, the connection is disposed whether the insert succeeds, fails
                // or the limit throws.
                if(null!=cn)
                    cn.Dispose();
            }
        }

        #endregion
        }
}
