/*
 * Reads the MIB-II system group of one device over SNMP and returns it as strings, from a pooled
 * COM+ component open to three roles. Each call builds its own SnmpClient and sends one Get per
 * identifier.
 */
using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Com.Intermec.SmartSystem;
using System.Xml.Serialization;

namespace WelmeRen
{
	[JustInTimeActivation]
	[Guid("AEF2ED47-03DB-3E1F-830F-6AF9711CF601")]
	[ObjectPooling]
	[SecurityRole("Administrator")]
	[SecurityRole("User")]
	[SecurityRole("Manager")]
	[EventTrackingEnabled(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class Mib2SystemData : ServicedComponent
	{
		/// <summary>
		/// Each identifier ends in .0, the scalar instance of the object, so every Get returns one
		/// value.
		/// </summary>
		private const string cSysDESCR="1.3.6.1.2.1.1.1.0";
		private const string cSysOBJECTID="1.3.6.1.2.1.1.2.0";
		private const string cSysUPTIME="1.3.6.1.2.1.1.3.0";
		private const string cSysCONTACT="1.3.6.1.2.1.1.4.0";
		private const string cSysNAME="1.3.6.1.2.1.1.5.0";
		private const string cSysLOCATION="1.3.6.1.2.1.1.6.0";

		/// <summary>
		/// Reads the six system group values of the device, in the order of the constants above.
		/// A device that does not answer throws SnmpException.
		/// </summary>
		public string[] GetSystemGroupInfo(string ipAddress, string community)
		{
			SnmpClient snmp = new SnmpClient(ipAddress, community);
			// The array order fixes result positions, so callers read sysName from values[4].
			string[] oids = { cSysDESCR, cSysOBJECTID, cSysUPTIME, cSysCONTACT, cSysNAME, cSysLOCATION };
			string[] values = new string[oids.Length];
			for (int i = 0; i < oids.Length; i++)
			{
				// A failure on any identifier discards the values already read, because nothing is
				// returned until the loop ends.
				values[i] = SnmpClient.AsString(snmp.Get(oids[i]));
			}
			return values;
		}
	}
}
