using System;

using System.EnterpriseServices;
using System.Runtime.InteropServices;
using Com.Intermec.SmartSystem;

namespace WelmeRen
{
	#region Structure Devinitions
	/// <summary>
	/// Note: for some strange reason, if the order of these declarations is changed, the 
	/// entire XML formated response is reordered and elements are lost as a result.
	/// </summary>
	public struct SlmData
	{
		/// <summary>
		/// Fields and properties are kept in this order because the XML form of the response
		/// follows declaration order, as the note above says.
		/// </summary>
		private string version;
		private int    uptimePolicy;
		private long   stateChangeTick;
		private int    newState;
		private string stateChangeReason;
		private long   upTime;

		public string slmVersion{ get{ return version; } set{ version=value; } }
		public int    slmUptimePolicy{ get{ return uptimePolicy;} set{ uptimePolicy=value; } }
		public long   slmStateChangeTick{ get{ return stateChangeTick;} set{ stateChangeTick=value; } }
		public int    slmNewState{ get{ return newState;} set{ newState=value; } }
		public string slmStateChangeReason{ get{ return stateChangeReason;} set{ stateChangeReason=value; } }
		public long   slmUpTime{ get{ return upTime;} set{ upTime=value; } }
	}

	#endregion

	[ClassInterface(ClassInterfaceType.None)]
	[Guid("75520545-0F01-3A32-AF46-3EA858C71184")]
	
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	public class SlmMibData : ServicedComponent, ISlmMibData
	{
		#region Class Constants
		// slm MIB set
		internal const string slmVersionOid				= "1.3.6.1.4.1.1963.25.1.1.1";
		internal const string slmUptimePolicyOid		= "1.3.6.1.4.1.1963.25.1.1.2";
		internal const string slmStateTableEntryOid		= "1.3.6.1.4.1.1963.25.1.2.1.1";
		/// <summary>
		/// Object identifiers under the slm tree; the state change tick, new state and reason are
		/// columns 1 to 3 of the state table entry.
		/// </summary>
		internal const string slmStateChangeTickOid		= slmStateTableEntryOid + ".1";
		internal const string slmNewStateOid			= slmStateTableEntryOid + ".2";
		internal const string slmStateChangeReasonOid	= slmStateTableEntryOid + ".3";

		internal const string oidSysUpTime = "1.3.6.1.2.1.1.3";
		#endregion

		//-----------------------------------------------------    
		public SlmMibData()
		{
		}
		//-----------------------------------------------------
		[AutoComplete(true)]
		public SlmData GetSlmData( string ipAddress, string community )
		{
			// Reads the scalars and the first row of the state table. A device that does not
			// answer throws SnmpException.
			SnmpClient snmp = new SnmpClient( ipAddress, community );
			SlmData slmData = new SlmData();
			slmData.slmVersion = SnmpClient.AsString( snmp.Get( slmVersionOid + ".0" ) );
			slmData.slmUptimePolicy = Convert.ToInt32( snmp.Get( slmUptimePolicyOid + ".0" ) );
			slmData.slmStateChangeTick = Convert.ToInt64( GetFirstInstance( snmp, slmStateChangeTickOid ) );
			slmData.slmNewState = Convert.ToInt32( GetFirstInstance( snmp, slmNewStateOid ) );
			slmData.slmStateChangeReason = SnmpClient.AsString( GetFirstInstance( snmp, slmStateChangeReasonOid ) );
			slmData.slmUpTime = Convert.ToInt64( snmp.Get( oidSysUpTime + ".0" ) );
			return slmData;
		}

		private static object GetFirstInstance( SnmpClient snmp, string column )
		{
			string oid = column;
			object value = snmp.GetNext( ref oid );
			if( oid == null || !oid.StartsWith( column + "." ) ) {
				throw new SnmpException( "The state table has no entry for " + column + "." );
			}
			return value;
		}


	}
}
