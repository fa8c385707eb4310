/*
 * Reads a DHCP server's lease table over SNMP and keeps the result on the instance.
 * GetIPAddressIssued walks the table and stores the leases and their number. GetAddressAndCount
 * runs that walk and returns both. AvailableIPAddressCount reports what the last walk on this
 * instance stored, which is 0 before any walk.
 */
using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Com.Intermec.SmartSystem;

namespace WelmeRen
{
	[Guid("941BB6A8-E71C-3C09-8B49-E78BB382A3A2")]
	[JustInTimeActivation(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[EventTrackingEnabled(true)]
	[ObjectPooling(5, 10)]
	public class DHCPTable : ServicedComponent, IDHCPTable
	{
		public DHCPTable()
		{
		}
		
		private const string START_OBJID = "1.3.6.1.4.1.469.1000.2.107.1.1";
		private const string COL_IPADDR = "1";
		private const string COL_STATE = "2";
		private const string COL_CLIENTID = "3";

		private DhcpEntries[] m_DhcpEntries;

		private int m_AvailableCount;

		/// <summary>
		/// Walks the DHCP server's lease table: each lease's address, and its client id as the
		/// MAC address. The leases and their count are kept for GetAddressAndCount and
		/// AvailableIPAddressCount. A server that does not answer throws SnmpException.
		/// </summary>
		public DhcpEntries[] GetIPAddressIssued(String ipAddress, String community)
		{
			SnmpClient snmp = new SnmpClient(ipAddress, community);
			List<DhcpEntries> leases = new List<DhcpEntries>();
			string column = START_OBJID + "." + COL_IPADDR;
			string oid = column;
			object address = snmp.GetNext(ref oid);
			// The walk ends when the returned OID leaves the address column or is null, so an
			// empty table yields an empty array, not null.
			while (oid != null && oid.StartsWith(column + "."))
			{
				DhcpEntries lease = new DhcpEntries();
				lease.IPAddress = SnmpClient.AsString(address);
				// The row index is whatever follows the address column. For example, a row at
				// column + ".10.0.0.5" has its client id read from the client-id column +
				// ".10.0.0.5".
				lease.MacAddress = snmp.Get(START_OBJID + "." + COL_CLIENTID + oid.Substring(column.Length)) as byte[];
				leases.Add(lease);
				address = snmp.GetNext(ref oid);
			}
			m_DhcpEntries = leases.ToArray();
			m_AvailableCount = m_DhcpEntries.Length;
			return m_DhcpEntries;
		}

		public int AvailableIPAddressCount
		{
			get
			{
				return m_AvailableCount;
			}
		}

		[AutoComplete]
		public DhcpEntries[] GetAddressAndCount(String ipAddress, String community, out int count)
		{
			this.GetIPAddressIssued(ipAddress, community);

			count = m_AvailableCount;

			return m_DhcpEntries;
		}
	}
}
