using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;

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

		private DhcpEntries[] m_sDHCP;

		private int m_AvailableCount;

		public DhcpEntries[] GetIPAddressIssued(String ipAddress, String community)
		{
			return null;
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

			return m_sDHCP;
		}
	}
}
