/*
 * Reads five identity values from one device over SNMP and returns them together.
 * GetManagedDeviceInfo issues one Get per value against fixed OIDs, converts each reply to a
 * string and fills an ItcManagedMibData, which is returned by value. The component keeps no state
 * between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using Com.Intermec.SmartSystem;

namespace WelmeRen
{
	/// <summary>
	/// Plain value holder; every property is a string and stays null until it is set.
	/// </summary>
	public struct ItcManagedMibData
	{
		private string _HardwareModel;
		public string HardwareModel
		{
			get { return _HardwareModel; }
			set { _HardwareModel = value; }
		}
		private string _HardwareVersion;
		public string HardwareVersion
		{
			get { return _HardwareVersion; }
			set { _HardwareVersion = value; }
		}

		private string _FirmwareVersion;
		public string FirmwareVersion
		{
			get { return _FirmwareVersion; }
			set { _FirmwareVersion = value; }
		}

		private string _OSName;
		public string OSName
		{
			get { return _OSName; }
			set { _OSName = value; }
		}

		private string _OSVersion;
		public string OSVersion
		{
			get { return _OSVersion; }
			set { _OSVersion = value; }
		}
	}


	[JustInTimeActivation(true)]
	[Guid("42AA3ED4-0C88-39B7-9FF0-BC243BB376E2")]
	[ClassInterface(ClassInterfaceType.None)]
	[EventTrackingEnabled(true)]
	[ObjectPooling]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	public class ManagedDeviceMIBData : ServicedComponent
	{
		public ManagedDeviceMIBData()
		{
		}

		/// <summary>
		/// Each OID ends in .0, the SNMP instance suffix for a single-valued object, so each Get
		/// fetches exactly one value.
		/// </summary>
		private const string itcMdHardwareModelOid = "1.3.6.1.4.1.1963.25.2.1.2.0";
		private const string itcMdHardwareVerOid = "1.3.6.1.4.1.1963.25.2.1.3.0";
		private const string itcMdFirmwareVerOid = "1.3.6.1.4.1.1963.25.2.1.4.0";
		private const string itcMdOsNameOid = "1.3.6.1.4.1.1963.25.2.1.5.0";
		private const string itcMdOsVerOid = "1.3.6.1.4.1.1963.25.2.1.6.0";

		/// <summary>
		/// Reads the device's hardware model and version, firmware version, and OS name and
		/// version. A device that does not answer throws SnmpException.
		/// </summary>
		public ItcManagedMibData GetManagedDeviceInfo(string ipAddress, string community)
		{
			// The five requests run one after another on this client; if any of them throws, the
			// method returns nothing rather than a partly filled struct.
			SnmpClient snmp = new SnmpClient(ipAddress, community);
			ItcManagedMibData data = new ItcManagedMibData();
			data.HardwareModel = SnmpClient.AsString(snmp.Get(itcMdHardwareModelOid));
			data.HardwareVersion = SnmpClient.AsString(snmp.Get(itcMdHardwareVerOid));
			data.FirmwareVersion = SnmpClient.AsString(snmp.Get(itcMdFirmwareVerOid));
			data.OSName = SnmpClient.AsString(snmp.Get(itcMdOsNameOid));
			data.OSVersion = SnmpClient.AsString(snmp.Get(itcMdOsVerOid));
			return data;
		}



	}
}
