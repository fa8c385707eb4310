using System.Security.Cryptography;

using System.EnterpriseServices;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Data.OleDb;

using WelmeRen;

using Microsoft.ApplicationBlocks.Data;


namespace WelmeRen {
	/// <summary>
	/// This interface allows querying of general data for a Slm.
	/// This includes MIB data.
	/// </summary>
	public interface ISlmMibData 
    {
		/// <summary>
		/// Returns the SlmData for the device at ipAddress, read with the given community string.
		/// </summary>
		SlmData GetSlmData(string ipAddress, string community);
	}
}
