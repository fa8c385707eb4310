using System;
using System.EnterpriseServices;
using Microsoft.Win32;
using System.Data;
using System.Data.SqlClient;
using System.Security;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace WelmeRen
{
	[EventTrackingEnabled(true)]
	[ObjectPooling]
	// Permenant GUID for this class in IQ database 
	[Guid("B2CD9E63-8F9F-3126-8379-55BEA2FB5E1D")]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	// No classinterfaceattribute on autodual - com uses interface qualification to get at 
	// methods
	[ClassInterface(ClassInterfaceType.None)]
	[JustInTimeActivation]
	public class APWizardDiscovery : ServicedComponent, IAPWizardDiscovery
	{
		#region Members

		private const int DiscoveryPort = 3624;
		public const int DiscoveryLan = 1;

		enum DiscoveryProtocols
		{
			Discover = 1
		}
		enum DiscoveryVersion
		{
			Version = 1
		}
		enum DiscoveryOption
		{
			Debug = 0,
			Query = 1,
			Set_Ip = 2,
			Set_Ip_Off_Subnet = 3,
			Adv_Dhcp_No_Ip = 4,
			Adv_Dhcp_Have_Ip = 5,
			Adv_No_Dhcp_No_Ip = 6,
			Adv_No_Dhcp_Have_Ip = 7,
			Restore_Defaults = 8
		}
		enum DiscoveryModifiers
		{
			Secure = 1
		}
		const int IPAddressOffset = 12;
		const int MacAddressOffset = 6;
		private const string m_sRegistryKey = "Software\\Intermec\\SmartSystem\\Server";
		private const string m_sRegistryValue = "RootPath";
		static System.Threading.Mutex mut = new System.Threading.Mutex();

		#endregion


		#region Methods

		public APWizardDiscovery()
		{
		}

		[AutoComplete]
		public void DiscoverDevices() 
		{
			try
			{
				string[] addressList = null;
				// We need a new scope here because we want the Lan object
				// to be Disposed of before we try to Dispose of other
				// objects used after this call. Otherwise, we might attempt
				// to Dispose of the other objects while they are still in
				// use, thinking that we are letting the GC do it later.
				using(Lan theLan = new Lan())
				{
					// Get the list of devices, but only consider devices
					// in the main LAN folder.
					addressList = theLan.GetDeviceList(DiscoveryLan);
				}

				// No devices listed means no discovery work and no BlueLight comparison, so
				// nothing is notified.
				if(addressList == null)
					return;
				// Get the current BlueLight status before device are discovered
				// so that at the end of Discover you can tell if status of hidden
				// management servers has changed.
				 int BLStatus;
				using(LanEnumeration lanEnum = new LanEnumeration())
				{
					BLStatus = lanEnum.BlueLightStatus;
				}
				NetworkDevice dev = new NetworkDevice();
				DHCPTable dhcpTable = new DHCPTable();
				// Get the list of DHCP entries before autodiscovery. This
				// allows us to get the total number of IP addresses issued
				// by the DHCP server.
				int NumIssued = 0 ;
				string strCommunityString = null;
				// Get the default Get Community String to be able to access GetIPAddress
				using(GlobalConfiguration gc = new GlobalConfiguration())
				{
					 strCommunityString = gc.DefaultGETCommunityString;
				}
				// Each address is handled in its own try block, so one failing device is logged
				// and the loop moves on to the next.
				foreach(string strAddress in addressList)
				{
					int devType = -1;

					// Look at each discovered device to see if we don't already know about them.
					// If we don't know about one, add it to the database.
					try
					{
						devType = dev.GetDeviceType(strAddress);
						
						GetMIBData(strAddress, ref dev);
						
						// DHCP server
						if(devType == 2)
						{
							try
							{
								DhcpEntries[] dhcpEntries = null;
								dhcpEntries = dhcpTable.GetIPAddressIssued(strAddress, strCommunityString);
								// The count is summed across every DHCP server found, so two
								// servers reporting 10 and 5 give 15.
								NumIssued += dhcpTable.AvailableIPAddressCount;
								int NumDhcpEntries = dhcpEntries.Length;
								for(int i=0; i<NumDhcpEntries; i++)
								{
									string strIP ="";
									try
									{
										strIP = dhcpEntries[i].IPAddress;
										// Leases without a MAC address are skipped rather than
										// overwriting a stored address with null.
										if(dhcpEntries[i].MacAddress != null)
										{
											dev.SetMacAddress(strIP, dhcpEntries[i].MacAddress);
										}
									}
									catch(Exception x)
									{
										Notify.writeEntryToLog("Exception in DiscoverDevices: " + x.Message + x.StackTrace, EventLogEntryType.Error);
									}
								 }                
							}
							catch(Exception x)
							{
								Notify.writeEntryToLog("Exception in DiscoverDevices: " + x.Message + x.StackTrace, EventLogEntryType.Error);
							}
						}

						// Reached even when the DHCP block failed, because that block catches its
						// own errors; only a failure in GetDeviceType or GetMIBData skips the
						// status update.
						dev.UpdateDeviceStatus(strAddress, true);
					}
					catch (Exception x)
                    {   // Problem getting the device type - probably the device type could 
                        // not be determined. That means it's a lost cause anyway...
                        Notify.writeEntryToLog("Exception in DiscoverDevices: " + x.Message + x.StackTrace, EventLogEntryType.Error);
                    }

				}

				// Check if Bluelight states changed during the discover,if so notify this.
				using(Notify notify = new Notify())
				{
					// Runs after every device has been processed, comparing the state captured
					// before the loop with the current one.
					notify.OnBlueLightChange(BLStatus);
				}
				// Reached only when nothing above throws; on an outer exception these objects are
				// left for the garbage collector.
				dev.Dispose();
				dev = null;
				dhcpTable.Dispose();
				dhcpTable = null;

			}
			catch(Exception x)
			{
				Notify.writeEntryToLog("Exception in DiscoverDevices: " + x.Message + x.StackTrace, EventLogEntryType.Error);
			}
		}

		[AutoComplete]
		public void DiscoverDevice(string ipAddress)
		{
			string strAddress = "";
			NetworkDevice dev = new NetworkDevice();
			Lan theLan = new Lan();
			string strPostDiscoverProgram = null;
			
			Notify.writeEntryToLog("Entering DiscoverDevice for " + ipAddress, EventLogEntryType.Information);
			
			using(GlobalConfiguration gc = new GlobalConfiguration())
			{
				// An empty setting means there is no program to run.
				strPostDiscoverProgram = gc.PostDiscoverProgram;
				if (strPostDiscoverProgram == String.Empty)
					strPostDiscoverProgram = null;
			}

			try
			{
				int theType = -1;
				bool bDetect = false;
				bool bDeviceNameRetrieved = false;
				strAddress = ipAddress;

				// getting the device type is important to distinguish state 
				// at insert time
				try
				{
					// A negative type, or any swallowed error other than a null reference, leaves
					// bDetect false, which marks the device as not detected in the status update
					// below.
					theType = dev.GetDeviceType(strAddress);
					if(theType >= 0)
						bDetect = true;
				}
				catch(SqlException)
				{
				}
				catch(System.InvalidCastException)
				{
				}
				catch(NullReferenceException ex)
				{
					throw new ApplicationException("Error getting device type (theDev is null?)", ex);
				}
				catch(Exception)
				{
				}
				
				string name;
				try
				{
					name = null;
					name = dev.GetName(strAddress);
					// A name already stored means the device is known, so it keeps its name
					// instead of being reset to its address.
					if (name != null)
                    {
                        // No need to retrieve the display name when discovering
                        // a device that is already known
                        bDeviceNameRetrieved = true;
                    }
				}
				catch(Exception)
				{
				}
				
				try
				{
					// The device must be in the LAN folder before its type, name and status are
					// written for it.
					theLan.AddDevice(DiscoveryLan, strAddress);
				}
				catch(SqlException ex)
				{
					throw new ApplicationException("SQL Error adding device", ex);
				}
				catch(NullReferenceException ex)
				{
					throw new ApplicationException("Error adding device (theLan is null?)", ex);
				}		
		
				// Set the device type
				dev.SetDeviceType(strAddress, theType);

				// Set the name (if it hasn't been set already)
				if(!bDeviceNameRetrieved)
					dev.SetName(strAddress, strAddress);
			
				GetMIBData(strAddress, ref dev);
				bool bStateChanged;
                dev.UpdateDeviceStatus(strAddress, bDetect, out bStateChanged);
                
                int state = dev.GetState(strAddress);

                // The type is read again because the status update may change it; the removal
                // rules below test the current type.
                theType = dev.GetDeviceType(strAddress);

                // Some devices change type. Need to wait to insert.
                if ( (theType == 0) && !bStateChanged &&
                    (state == (int)DeviceState.DISCONNECTED) && !bDetect)
                {
                    theLan.RemoveDevice(DiscoveryLan, strAddress);
                }
                else if ( (theType != 0) && !bStateChanged &&
                    (state == (int)State.Connected) && !bDetect)
                {
                    theLan.RemoveDevice(DiscoveryLan, strAddress);
                }

				if(bDetect == false)
				{
					// Only run the post-discover program for device that 
					// hadn't been detected, and whose state changed
					if(bStateChanged && strPostDiscoverProgram != null)
					{
						string strExec;
						RegistryKey rk = Registry.LocalMachine;
						RegistryKey smart = rk.OpenSubKey(m_sRegistryKey);
						// The program path is the registry RootPath joined with the program name
						// by a backslash.
						strExec = smart.GetValue(m_sRegistryValue) + "\\" + 
							strPostDiscoverProgram;
						// Launch program with arguments device type and ip address
						Process.Start(strExec, 
							string.Format("{0} {1}", theType, strAddress));

					}
				}
			}
			catch(Exception)
			{
				// Rethrown as it is, keeping its stack trace.
				throw;
			}
			finally
			{
				// Runs on every path so both the device and LAN objects are released even when an
				// error is rethrown.
				dev.Dispose();
				theLan.Dispose();
				dev = null;
				theLan = null;
			}
		}
 

		private void SetDHCPCount(int iCount)
		{ 
		}

		/// <summary>
		/// Stores the device's hardware version, firmware version and OS name and version read
		/// from its managed-device MIB. A device that does not answer keeps the values it had.
		/// </summary>
		private void GetMIBData(string strIP, ref NetworkDevice theDev)
		{
			ItcManagedMibData mibData;
			try
			{
				using (ManagedDeviceMIBData reader = new ManagedDeviceMIBData())
				{
					mibData = reader.GetManagedDeviceInfo(strIP, theDev.GetSnmpCommunity(strIP));
				}
			}
			catch (SnmpException)
			{
				return;
			}
			theDev.SetHardwareVersion(strIP, mibData.HardwareVersion);
			theDev.SetFirmwareVersion(strIP, mibData.FirmwareVersion);
			theDev.SetOSName(strIP, mibData.OSName);
			theDev.SetOSVersion(strIP, mibData.OSVersion);
		}

		[AutoComplete]
		public void Discover()
		{
			using(WelmeRen.Notify notify = 
					 new WelmeRen.Notify())
			{
				try
				{
					// Discovery is queued as a request rather than run here; a failure to queue is
					// logged and not reported to the caller.
					notify.OnRequestForIQueueWrite("Discover", "SS_CONSOLE", null);
				}
				catch(Exception ex)
				{
					Notify.writeEntryToLog("Exception requesting IQ write in Discover()..." + ex + ex.Message, EventLogEntryType.Error);
				}
			}
		}
		#endregion
	}
}
