using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.EnterpriseServices;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.ApplicationBlocks.Data;

namespace WelmeRen
{
	/// <summary>
	/// Summary description for LanEnumeration.
	/// </summary>
	[JustInTimeActivation(true)]
	[Guid("C76252E1-7BCA-3AB6-9945-A743BDEB8389")]
	[ClassInterface(ClassInterfaceType.None)]
	[EventTrackingEnabled(true)]
	[ObjectPooling(10,100)]
	[SecurityRole("User")]
	[SecurityRole("Administrator")]
	[SecurityRole("Manager")]
	[ComponentAccessControl(true)]
	[ConstructionEnabled(Default="Server=(local)\\Intermec;Database=SystemMonitor;Integrated Security=SSPI;Connect Timeout=60")]
	public class LanEnumeration : ServicedComponent, ILanEnumeration, ILanList, IVersionInfo
	{
		#region Private variables

		private bool m_bConstructed = false;
		private string	m_sConnectString;

		#endregion Private variables

		#region Native methods

		[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
		private static extern uint SetProcessWorkingSetSize(IntPtr hProcess, int minimumSize, int maximumSize);

		#endregion Native methods

		#region Public methods

		public LanEnumeration()
		{
		}

		#region Component overrides

		protected override void Construct(string s)
		{
			m_sConnectString = s;
			m_bConstructed = true;
		}


		#endregion Component overrides

		#region Lan list methods

		public int BlueLightStatus
		{
			[AutoComplete()]
			get
			{
				object oState;
				int iStatus;

				// The lowest positive State across all devices wins. When no device has a positive
				// State, the result is State.On. The cast requires State to be an int column.
				oState = SqlHelper.ExecuteScalar(m_sConnectString, CommandType.Text, "SELECT MIN(State) FROM NetworkDevices WHERE State > 0");
				if(oState != DBNull.Value && oState != null)
				{
					iStatus = (int)oState;
				}
				else
				{
					iStatus = (int)State.On;
				}
				return iStatus;
			}
		}

		/// <summary>
		/// Retrieves the list of predefined Lans.
		/// </summary>
		/// <returns>An integer array containing all of the Lan IDs.</returns>
		public int[] LanList
		{
			[AutoComplete(true)]
			get
			{
				ArrayList altResult = new ArrayList();
				int[] result;
				SqlDataReader drdReader;

				if(!m_bConstructed)
				{
					throw new InvalidOperationException("Object not constructed");
				}

				// Closing the reader also closes the connection SqlHelper opened for it.
				drdReader = SqlHelper.ExecuteReader(m_sConnectString, CommandType.Text, "SELECT LanID FROM Lans");
				while(drdReader.Read())
				{
					altResult.Add(drdReader.GetInt32(0));
				}
				drdReader.Close();
				// No Lans gives null rather than an empty array, so callers must check for null.
				if(altResult.Count == 0)
				{
					return null;
				}
				result = new int[altResult.Count];
				for(int i = 0; i < altResult.Count; i++)
				{
					result[i] = (int)altResult[i];
				}
				altResult.Clear();
				return result;
			}
		}

		#endregion Lan list methods

		#region Lan methods

		/// <summary>
		/// Add a new Lan.
		/// </summary>
		[AutoComplete()]
		public int AddLan(string name, string defaultReadCommunity, string defaultWriteCommunity, int parentLan)
		{
			int newLan;

			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}

			newLan = -1;
			using(SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[4];

				aySQLParams[0] = new SqlParameter("@name", name);
				if (defaultReadCommunity == null)
				{
					// A null community is stored as SQL NULL. A parameter whose value is plain
					// null would not be sent at all.
					aySQLParams[1] = new SqlParameter("@readcomm", DBNull.Value);
				}
				else
				{
					aySQLParams[1] = new SqlParameter("@readcomm", defaultReadCommunity);
				}
				if (defaultWriteCommunity == null)
				{
					aySQLParams[2] = new SqlParameter("@writecomm", DBNull.Value);
				}
				else
				{
					aySQLParams[2] = new SqlParameter("@writecomm", defaultWriteCommunity);
				}
				aySQLParams[3] = new SqlParameter("@parent", parentLan);

				// Insert it
				SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO Lans (Name, DefaultReadCommunity, DefaultWriteCommunity, ParentLanID)" +
															  			"VALUES (@name, @readcomm, @writecomm, @parent)", aySQLParams);

				// Read back new Lan ID
				aySQLParams = new SqlParameter[2];

				aySQLParams[0] = new SqlParameter("@name", name);
				aySQLParams[1] = new SqlParameter("@parent", parentLan);
				// The new ID is found by Name and ParentLanID, so that pair must be unique under a
				// parent. If no row matches, unboxing the null result throws
				// NullReferenceException.
				newLan = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LanID FROM Lans WHERE Name = @name AND ParentLanID = @parent", aySQLParams);
			}
			// Notification is sent only after the insert and read-back have succeeded.
			using(Notify notify = new Notify())
			{
				notify.OnFolderAdd(newLan, name, parentLan);
			}
			return newLan;
		}

		/// <summary>
		/// Add a new Folder.
		/// </summary>
		/// <param name="isFolderRemote">false - local folder (not remote), true - remote folder.</param>
		/// <returns>they new Lan Id.</returns>
		[AutoComplete()]
		public int AddFolderSpecifyingWhetherRemote(string name, string defaultReadCommunity, string defaultWriteCommunity, int parentLan, bool isFolderRemote)
		{
			int newLan;

			if (!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}

			newLan = -1;
			using (SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[5];

				aySQLParams[0] = new SqlParameter("@name", name);
				if (defaultReadCommunity == null)
				{
					aySQLParams[1] = new SqlParameter("@readcomm", DBNull.Value);
				}
				else
				{
					aySQLParams[1] = new SqlParameter("@readcomm", defaultReadCommunity);
				}
				if (defaultWriteCommunity == null)
				{
					aySQLParams[2] = new SqlParameter("@writecomm", DBNull.Value);
				}
				else
				{
					aySQLParams[2] = new SqlParameter("@writecomm", defaultWriteCommunity);
				}
				aySQLParams[3] = new SqlParameter("@parent", parentLan);
				aySQLParams[4] = new SqlParameter("@remote", isFolderRemote);

				// Insert it
				SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "INSERT INTO Lans (Name, DefaultReadCommunity, DefaultWriteCommunity, ParentLanID, IsRemote)" +
					"VALUES (@name, @readcomm, @writecomm, @parent, @remote)", aySQLParams);

				// Read back new Lan ID
				aySQLParams = new SqlParameter[2];

				aySQLParams[0] = new SqlParameter("@name", name);
				aySQLParams[1] = new SqlParameter("@parent", parentLan);
				// Same read-back as AddLan. IsRemote does not take part in the match.
				newLan = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LanID FROM Lans WHERE Name = @name AND ParentLanID = @parent", aySQLParams);
			}
			using (Notify notify = new Notify())
			{
				notify.OnFolderAdd(newLan, name, parentLan);
			}
			return newLan;
		}


		/// <summary>
		/// Returns the list of Lans for a given parent.
		/// </summary>
		[AutoComplete(true)]
		public int[] GetSubLans(int parentLanID)
		{
			ArrayList altResult = new ArrayList();
			int[] result;

			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			GC.Collect();
			// Passing -1 for both sizes asks Windows to trim the process working set, right after
			// a forced collection. This runs on every call, and so once for each folder that
			// DeleteLan visits.
			SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
			result = null;
			using(SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[1];

				aySQLParams[0] = new SqlParameter("@parent", parentLanID); 
				SqlDataReader drdReader = SqlHelper.ExecuteReader(conn, CommandType.Text, "SELECT LanID FROM Lans WHERE ParentLanID = @parent", aySQLParams);
				while(drdReader.Read())
				{
					altResult.Add(drdReader.GetInt32(0));
				}
				drdReader.Close();
			}
			if(altResult.Count == 0)
			{
				return null;
			}
			result = new int[altResult.Count];
			for (int i = 0; i < altResult.Count; i++)
			{
				result[i] = (int)altResult[i];
			}
			altResult.Clear();
			return result;
		}

		/// <summary>
		/// Look up a LanId with a name and parent.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="parentLanID">Can be -1 meaning the top.</param>
		/// <returns>the LanId. -1 if not found.</returns>
		[AutoComplete()]
		public int GetLanByName(string name, int parentLanID)
		{
			int result;

			result = -1;
			try
			{
				if(!m_bConstructed)
				{
					throw new InvalidOperationException("Object not constructed");
				}

				using(SqlConnection conn = new SqlConnection(m_sConnectString))
				{
					SqlParameter[] aySQLParams = new SqlParameter[2];

					aySQLParams[0] = new SqlParameter("@name", name);
					aySQLParams[1] = new SqlParameter("@parent", parentLanID);
					// When no row matches, ExecuteScalar returns null and unboxing it throws
					// NullReferenceException, which is caught below so that -1 is returned. Other
					// exceptions, including not-constructed, still reach the caller.
					result = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT LanID FROM Lans WHERE ParentLanID = @parent AND Name = @name", aySQLParams);
				}
			}
			catch(NullReferenceException)
			{
				// No such folder.
			}
			return result;
		}
		
		/// <summary>
		/// Delete a Lan, including all sub-Lans and devices.
		/// </summary>
		[AutoComplete()]
		public void DeleteLan(int lanID)
		{
			int[] lanIDs;
			int count;
			int parentLan;
			int newState;

			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}

			// Recursively delete sub-Lans.
			lanIDs = GetSubLans(lanID);
			// Sub-folders are deleted depth-first before this one, and each recursion sends its
			// own notifications.
			if(lanIDs != null && lanIDs.Length > 0)
			{
				foreach (int lan in lanIDs)
				{
					DeleteLan(lan);
				}
			}

			// The parent is read inside this block, before the row is deleted, because the
			// notification after the delete needs it.
			using(Lan lan = new Lan())
			{
				// Get all devices in the Lan.
				string[] devices = lan.GetDeviceList(lanID);

				if(devices != null && devices.Length > 0)
				{
					// Assume that there are a lot of devices, for performance reasons do not retrieve the deviceIDs by IP prior to delete.
					// Delete each device.

					foreach(string deviceID in devices)
					{
						lan.RemoveDevice(lanID, deviceID);
						// Send notification.
						// Using Lan.RemoveDevice causes the Lan state to be refreshed with each
						// device removed. Could speed this up by calculating the actual new
						// Lan state from the lan and its parentlan, ignoring received notifications
						// for the device being deleted.
					}
				}

				// Get parent folder. May be used later in notification.
				parentLan = lan.GetParentLanID(lanID);
			}
			using(SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[1];

				aySQLParams[0] = new SqlParameter("@lanid", lanID);

				// Verify folder is empty
				count = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT COUNT(*) FROM Lans WHERE ParentLanID = @lanid", aySQLParams);
				// If any sub-folder or device still refers to this folder, an exception is thrown
				// and the row stays.
				if (count > 0)
				{
					throw new InvalidOperationException("Folder is not empty");
				}
				count = (int)SqlHelper.ExecuteScalar(conn, CommandType.Text, "SELECT COUNT(*) FROM NetworkDevices WHERE LanID = @lanid", aySQLParams);
				if (count > 0)
				{
					throw new InvalidOperationException("Folder is not empty");
				}

				// Do delete
				SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "DELETE FROM Lans WHERE LanID = @lanid", aySQLParams);
			}

			// Send notification.
			// Might also call Lan.RemoveDevice() for each device -- see comment above.
			using(Notify notify = new Notify())
			{
				notify.OnFolderRemove(lanID, parentLan);

				// Propogate new Lan state up the tree.
				using(Lan lan = new Lan())
				{
					// Refreshes state from the old parent up to the top. The walk stops at an ID
					// of 0 or less, so the parent chain must end there and contain no cycle.
					count = parentLan;
					while(count > 0)
					{
						newState = lan.GetLanState(count);
						notify.OnFolderStateChange(count , newState);
						count = lan.GetParentLanID(count);
					}
				}
			}
		}

		[AutoComplete()]
		public void MoveLan(int lanID, int newParentLan)
		{
			int oldParentLan;
			int count;
			int newState;

			if (!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}
			// Moving a folder into itself is refused here; moving it into one of its own
			// descendants is refused by the loop below.
			if(lanID == newParentLan)
			{
				throw new InvalidOperationException("Cannot move a folder inside of itself");
			}
			using(Lan lan = new Lan())
			{
				// Get name -- Verify folder exists
				lan.GetName(lanID);	// throws if folder not found.

				// Nor inside one of its own sub-folders: the new parent's parents must not hold it.
				for(count = newParentLan; count > 0; count = lan.GetParentLanID(count))
				{
					// This walk ends only when an ID of 0 or less is reached, so the existing tree
					// must have no cycle.
					if(count == lanID)
					{
						throw new InvalidOperationException("Cannot move a folder inside of itself");
					}
				}

				// Get parent folder. May be used later in notification.
				oldParentLan = lan.GetParentLanID(lanID);
			}
			// The old parent was captured above, because after this update GetParentLanID returns
			// the new one.
			using(SqlConnection conn = new SqlConnection(m_sConnectString))
			{
				SqlParameter[] aySQLParams = new SqlParameter[2];

				aySQLParams[0] = new SqlParameter("@lanid", lanID);
				aySQLParams[1] = new SqlParameter("@parentlan", newParentLan);

				// Do move
				SqlHelper.ExecuteNonQuery(conn, CommandType.Text, "UPDATE Lans SET ParentLanID = @parentlan WHERE LanID = @lanid", aySQLParams);
			}

			// Send notification.
			using(Notify ntfy = new Notify())
			{
				ntfy.OnFolderMove(lanID, oldParentLan, newParentLan);

				// Propogate new Lan state up the tree.
				using(Lan lan = new Lan())
				{
					count = oldParentLan;
					while(count > 0)
					{
						newState = lan.GetLanState(count);
						ntfy.OnFolderStateChange(count , newState);
						count = lan.GetParentLanID(count);
					}
					// The new parent's chain stops early only at oldParentLan itself, whose chain
					// was just refreshed. For example, moving a folder from 5 to 5's child 9
					// refreshes 5's chain and then only 9.
					count = newParentLan;
					while(count > 0 && count != oldParentLan)
					{
						newState = lan.GetLanState(count);
						ntfy.OnFolderStateChange(count , newState);
						count = lan.GetParentLanID(count);
					}
				}
			}
		}

		/// <summary>
		/// This method should only be called from the config tool.  This method will
		/// update the state of all lans.
		/// </summary>
		[AutoComplete()]
		public void UpdateAllLans()
		{
			if(!m_bConstructed)
			{
				throw new InvalidOperationException("Object not constructed");
			}

			// Read before any update so that OnBlueLightChange receives the earlier value.
			int oldBlueLightStatus = BlueLightStatus;

			using (Lan lan = new Lan())
			{
				int[] lanIDs = this.LanList;
				if (lanIDs != null)
				{
					foreach(int lanID in lanIDs)
					{
						lan.UpdateDeviceStatusForLan(lanID);
					}
				}
			}

			using(Notify notify = new Notify())
			{
				notify.OnBlueLightChange(oldBlueLightStatus);
			}
		}

		#endregion Lan methods

		/// <summary>
		/// Retrieves the version of the SmartSystem Server.
		/// </summary>
		public string ServerVersion
		{
			[AutoComplete()]
			get
			{
				object[] aVersion = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
				// Without an informational version attribute, the file version of this assembly is
				// returned.
				if (aVersion.Length == 0)
				{
					// Did not find the informational version attribute, use the FileVersion.
					return System.Diagnostics.FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location ).FileVersion;
				}
				return ((AssemblyInformationalVersionAttribute)aVersion[0]).InformationalVersion;
			}
		}

		#endregion Public methods
	}
}
