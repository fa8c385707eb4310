/*
 * Exposes a COM+ component whose public methods each pass one change notification on to
 * CServerEventsClass from the IntermecNotifications library. Each relay method follows one
 * pattern: it creates a fresh CServerEventsClass and calls the matching method with its arguments
 * unchanged. It logs any exception through writeEntryToLog instead of letting it reach the COM
 * caller, then releases the runtime callable wrapper in finally. OnBlueLightChange first reads the
 * current indicator state from LanEnumeration. The only shared state is the static log and its
 * lock, and the relay methods keep nothing between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using IntermecNotifications;
using System.EnterpriseServices;
using System.Runtime.InteropServices;

namespace WelmeRen
{
	
	/// <summary>
	/// The fixed Guid keeps the class identifier stable for COM clients. ClassInterfaceType.None
	/// means no class interface is generated, so COM clients reach only the interfaces the class
	/// implements. The three SecurityRole attributes declare the roles that COM+ role-based
	/// security checks callers against.
	/// </summary>
	[Guid("E5128505-A075-39C3-AC3E-6282FFC37D3D")]
	[ClassInterface(ClassInterfaceType.None)]
	[SecurityRole("User"), SecurityRole("Administrator"), SecurityRole("Manager")]
	public class Notify : ServicedComponent
	{
		/// <summary>
		/// Created on the first writeEntryToLog call and reused for the life of the process. It
		/// stays null until creation succeeds, so a failed attempt is retried on the next call.
		/// </summary>
		private static EventLog eventLog;

		/// <summary>
		/// Held while the shared log is created, so that concurrent first calls create it once.
		/// </summary>
		private static readonly object eventLogLock = new object();

		/// <summary>
		/// COM+ activation builds the component through its public parameterless constructor, so
		/// this must stay public and take no arguments.
		/// </summary>
		public Notify()
		{
			// Default constructor
		}
      
		public void OnBlueLightChange(int oldbluelight)
		{
			int state;
			// Declared null outside try so finally can tell whether construction got that far. If
			// LanEnumeration or the constructor throws, no event is raised, cEvents stays null and
			// nothing is released.
			CServerEventsClass cEvents = null;
			try
			{
				// The indicator state is read from the current device states, not taken from the
				// argument. LanEnumeration is disposed before the event is raised, so no database
				// handle stays open while the sink runs.
				using (LanEnumeration lanEnum = new LanEnumeration())
				{
					state = lanEnum.BlueLightStatus;
				}

				cEvents = new CServerEventsClass();
				cEvents.BlueLightChanged(state);
				
			}
			catch (Exception e)
			{
				// Exceptions are logged, not rethrown, so the COM caller sees a normal return
				// whether or not the event call succeeded. The text joins Message and StackTrace
				// with no separator between them.
				writeEntryToLog("Exception in OnBlueLightChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				// ReleaseComObject throws for an object that is not a runtime callable wrapper,
				// hence the IsComObject test. Releasing here, rather than waiting for garbage
				// collection, drops the COM reference as soon as the call ends.
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
      
		}

		/// <summary>
		/// AutoComplete makes COM+ vote to complete the context when the method returns normally
		/// and to abort when it throws, so an exception rethrown by EndInvoke aborts it.
		/// </summary>
		[AutoComplete()]
		public void EndAsyncCalls(IAsyncResult ar)
		{
			// The code that called BeginInvoke must have passed this delegate itself as the state
			// object; any other state makes the cast throw InvalidCastException.
			PollingFrequencyDelegate psd = (PollingFrequencyDelegate)ar.AsyncState;
			// EndInvoke blocks until the asynchronous call finishes if it is still running, and
			// rethrows any exception that call raised.
			psd.EndInvoke(ar);
		}

		/// <summary>
		/// Takes one int, matching OnPollingFrequencyChange; EndAsyncCalls expects an instance of
		/// this type in AsyncState.
		/// </summary>
		private delegate void PollingFrequencyDelegate(int freq);
		/// <summary>
		/// The new frequency is forwarded as received. No range check is made here, so zero or
		/// negative values reach PollingFrequencyChanged unchanged.
		/// </summary>
		public void OnPollingFrequencyChange(int pollingFrequency)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.PollingFrequencyChanged(pollingFrequency);
			
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnPollingFrequencyChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Both true and false go to the same EmailNotificationEnabledChanged call; the flag is not
		/// interpreted here.
		/// </summary>
		public void OnEmailNotificationChange(bool enabled)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.EmailNotificationEnabledChanged(enabled);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnEmailNotificationChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// A null or empty server string is forwarded unchanged, with no check in this method.
		/// </summary>
		public void OnEmailServerChange(string emailServer)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.EmailServerChanged(emailServer);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnEmailServerChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}
		
		/// <summary>
		/// The return address string goes to EmailReturnAddressChanged without any format check.
		/// </summary>
		public void OnEmailReturnAddressChange(string returnAddress)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.EmailReturnAddressChanged(returnAddress);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnEmailReturnAddressChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Calls PollingDiscoverChanged, so the sink method's name differs from this method's name.
		/// </summary>
		public void OnDiscoverChange(bool discover)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.PollingDiscoverChanged(discover);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDiscoverChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

        /// <summary>
        /// The deleteAll flag goes to DeleteAllRepliesChanged as given.
        /// </summary>
        public void OnDeleteAllReplies(bool deleteAll)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.DeleteAllRepliesChanged(deleteAll);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeleteAllReplies " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The entries arrive as a single string and are forwarded whole, without splitting or
		/// parsing.
		/// </summary>
		public void OnEmailDataChange(string entries)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.EmailDataChanged(entries);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnEmailDataChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The timestamp is forwarded as received, with no conversion between local time and UTC.
		/// </summary>
		public void OnMonitorLastUpdateTimeChange(DateTime lastupdate)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.MonitorLastUpdateTimeChanged(lastupdate);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnMonitorLastUpdateTimeChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Same forwarding as OnEmailDataChange, but to MonitorLogEntriesChanged; the string is
		/// passed through untouched.
		/// </summary>
		public void OnMonitorLogEntriesChange(string entries)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.MonitorLogEntriesChanged(entries);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnMonitorLogEntriesChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Forwards to NotificationLastUpdateTimeChanged without converting the timestamp.
		/// </summary>
		public void OnNotificationLastUpdateTimeChange(DateTime lastupdate)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.NotificationLastUpdateTimeChanged(lastupdate);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnNotificationLastUpdateTimeChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The entries string goes unchanged to NotificationLogEntriesChanged.
		/// </summary>
		public void OnNotificationLogEntriesChange(string entries)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.NotificationLogEntriesChanged(entries);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnNotificationLogEntriesChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Arguments are passed positionally in StateChanged's order, queueName first and
		/// devicename last. Swapping two strings or two ints would still compile but would send the
		/// values to the wrong parameters.
		/// </summary>
		public void OnStateChange(string queueName, int newState, string newReason, int deviceType, DateTime lastUpdate, int lanID, string devicename)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.StateChanged(queueName, newState, newReason, deviceType, lastUpdate, lanID, devicename);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnStateChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The folder lanID comes before the name here but after it in OnFolderRename; each method
		/// mirrors its own sink method's order.
		/// </summary>
		public void OnFolderAdd(int lanID, string folderName, int parentlanID)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.FolderAdded(lanID, folderName, parentlanID);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnFolderAdd " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// A removed folder is identified by its lanID together with its parent's lanID.
		/// </summary>
		public void OnFolderRemove(int lanID, int parentlanID)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.FolderRemoved(lanID, parentlanID);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnFolderRemove " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Int32 is the same type as int; the folder and both parent identifiers are forwarded in
		/// this order to FolderMoved.
		/// </summary>
		public void OnFolderMove(Int32 folderID, Int32 oldParentFolderId, Int32 newParentFolderId)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.FolderMoved(folderID, oldParentFolderId, newParentFolderId);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnFolderMove " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The name comes first here, unlike OnFolderAdd, matching FolderRenamed's parameter order.
		/// </summary>
		public void OnFolderRename(string folderName, int lanID, int parentlanID)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.FolderRenamed(folderName, lanID, parentlanID);				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnFolderRename " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The removed device is identified to DeviceRemoved by both its queue name and its lanID.
		/// </summary>
		public void OnDeviceRemove(string queueName, int lanID)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.DeviceRemoved(queueName, lanID);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeviceRemove " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// queueName identifies the device and name is its new display name; both are forwarded
		/// with lanID.
		/// </summary>
		public void OnDeviceRename(string queueName, string name, int lanID)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.DeviceRenamed(queueName, name, lanID);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeviceRename " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The description may be any string, including empty; it is forwarded without a check.
		/// </summary>
		public void OnDeviceDescriptionChange(string queueName, string description)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.DeviceDescriptionChanged(queueName, description);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeviceDescriptionChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// The MAC address is handled as an opaque string, and no format validation happens here.
		/// </summary>
		public void OnDeviceMacAddressChange(string queueName, string macAddress)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.DeviceMacAddressChanged(queueName, macAddress);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeviceMacAddressChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}
		
		/// <summary>
		/// newState is forwarded as a raw int; it is not mapped through State or GetStateString.
		/// </summary>
		public void OnFolderStateChange(int lanID, int newState)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
                cEvents.FolderStateChanged(lanID, newState);
				
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnFolderStateChange " + e.Message + e.StackTrace, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Static, so it can be called without an instance. Every exception inside is caught and
		/// printed to standard output, so a logging failure never propagates into the relay methods
		/// that call it.
		/// </summary>
		public static void writeEntryToLog(string message, EventLogEntryType type)
		{
			try
			{	
				// Only creation is inside the lock; WriteEntry below runs outside it on the shared
				// instance.
				lock (eventLogLock)
				{
					if (eventLog == null)
					{
						string sSource = "SSB COM+ Server";
						string sLog = "SmartSystems (Intermec)";
						// Registering a new event source needs administrative rights. Without them
						// this throws, the catch reports it, and eventLog stays null so the next
						// call tries again.
						if (!EventLog.SourceExists(sSource, Environment.MachineName))
						{
							EventSourceCreationData data = new EventSourceCreationData(sSource, sLog);
							EventLog.CreateEventSource(data);
						} 			
					
						// Binds the instance to this log and source on the local machine, so
						// WriteEntry needs no source argument.
						eventLog = new EventLog(sLog, Environment.MachineName, sSource);
						// Caps the log at 1024 KB, and the overflow policy lets new entries
						// replace the oldest once the cap is reached instead of failing.
						eventLog.MaximumKilobytes = 1024; 
						eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);	
					}
				}

				eventLog.WriteEntry(message, type);

				// The file is never created here; entries are appended only when the file already
				// exists, so its presence alone turns this second copy on.
				string path = "c:\\console.log";
				FileInfo fi = new FileInfo(path);
				if (fi.Exists)
				{
					using (StreamWriter sw = new StreamWriter(path, true))
					{
						// Each entry becomes text such as "local time, Error, Exception in
						// OnFolderAdd ..." followed by an empty line. The type prints as its enum
						// name.
						sw.WriteLine(DateTime.Now.ToString() + ", " + type + ", " + message);
						sw.WriteLine();
					}
				}
			}
			catch (Exception e)
			{
				//The above code may have thrown an exception so write out to Console
				Console.WriteLine("Error writing log entry. " + e);
			}
		}

		/// <summary>
		/// Converts a state code to display text. Casting an int to State never throws, so any
		/// value matching none of the five listed members returns "Unknown". CannotTalk is the only
		/// case whose text differs from its member name.
		/// </summary>
		public static string GetStateString(int state)
		{
			switch((State)state)
			{
				case State.On:
					return "On";
				case State.Connected:
					return "Connected";
				case State.Blinking:
					return "Blinking";
				case State.Busy:
					return "Busy";
				case State.CannotTalk:
					return "Cannot Talk";
				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// The three strings go to WriteToIQueueRequested unchanged; this method makes no write
		/// itself.
		/// </summary>
		public void OnRequestForIQueueWrite(string message, string destination, string action)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.WriteToIQueueRequested(message, destination, action);
			}
			catch (Exception e)
			{
				// The log text starts with e.ToString(), which already holds the type, message and
				// stack trace, and then appends the message once more.
				writeEntryToLog("Exception in OnRequestForIQueueWrite " + e + e.Message, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
			}
		}

		/// <summary>
		/// Nine positional arguments in DeviceAdded's order. Here name precedes queueName, unlike
		/// OnStateChange, so each caller must follow its own method's order.
		/// </summary>
		public void OnDeviceAdded(string name, string queueName, string type, string family, string model, string reason, DateTime lastUpdateTime, int lanID, int state)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.DeviceAdded(name, queueName, type, family, model, reason, lastUpdateTime, lanID, state);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDeviceAdded " + e + e.Message, EventLogEntryType.Error);
			}
			finally
			{
				// The inner condition repeats this null test, so the release behaves exactly as in
				// the earlier methods.
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		public void OnDragItemAdded(int lanId, string name, string description, string iconpath, bool isBackup)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				// Forwards to DragItemAdded2, passing isBackup as the last argument.
				cEvents.DragItemAdded2(lanId, name, description, iconpath, isBackup);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDragItemAdded " + e + e.Message, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// The array reference is forwarded as received; a null or empty array reaches
		/// UpdateDragItemList without a check.
		/// </summary>
		public void OnDragItemsUpdated(string[] arrayDragItems)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.UpdateDragItemList(arrayDragItems);			
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDragItemsUpdated: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// Like OnDragItemsUpdated, but lanId is passed first so UpdateDragItemListForFolder
		/// receives the folder along with the array.
		/// </summary>
		public void OnDragItemsUpdatedForFolder(int lanId, string[] arrayDragItems)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.UpdateDragItemListForFolder(lanId, arrayDragItems);			
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDragItemsUpdatedForFolder: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// The deleted drag item is identified only by its name.
		/// </summary>
		public void OnDragItemDeleted(string dragItemName)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.DragItemDeleted(dragItemName);			
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDragItemDeleted: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// Both the old and the new name are forwarded, old first, so subscribers can match the
		/// existing item.
		/// </summary>
		public void OnDragItemRenamed(string oldDragItemName, string newDragItemName)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.DragItemRenamed(oldDragItemName, newDragItemName);			
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnDragItemRenamed: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// The feature string identifies the license; the count, status and description go to
		/// LicenseAdded in that order.
		/// </summary>
		public void OnLicenseAdded(string feature, int availableCount, int status, string description)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseAdded(feature, availableCount, status, description);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseAdded: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// Only the feature string is forwarded, so it alone must identify the license to remove.
		/// </summary>
		public void OnLicenseRemoved(string feature)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseRemoved(feature);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseRemoved: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// Calls LicenseHideValueChanged with the feature and the flag as given.
		/// </summary>
		public void OnLicenseHiddenChange(string feature, bool isHidden)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseHideValueChanged(feature, isHidden);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseHiddenChange: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}
		/// <summary>
		/// availableCount is forwarded with no range check, so zero or negative values pass
		/// through.
		/// </summary>
		public void OnLicenseAvailableQuantityChange(string feature, int availableCount)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseAvailableQuantityChanged(feature, availableCount);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseAvailableQuantityChange: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// newStatus is a raw int, forwarded without any mapping.
		/// </summary>
		public void OnLicenseStatusChange(string feature, int newStatus)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseStatusChanged(feature, newStatus);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseStatusChange: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// The description string is forwarded unchanged to LicenseDescriptionChanged.
		/// </summary>
		public void OnLicenseDescriptionChange(string feature, string description)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LicenseDescriptionChanged(feature, description);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in OnLicenseDescriptionChange: " + e, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}

		/// <summary>
		/// Forwards a logging record rather than a change notification. If forwarding fails, only
		/// the exception reaches the event log through writeEntryToLog, not the severity, message
		/// number or arguments of the record that was lost.
		/// </summary>
		public void LogEvent(int severity, int messageNumber, string functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray)
		{
			CServerEventsClass cEvents = null;
			try
			{
				cEvents = new CServerEventsClass();
				cEvents.LogEventToSmartSystemLogger(severity, messageNumber, functionName, lineNumber, systemReturnCode, optArgArray, indArray);
			}
			catch (Exception e)
			{
				writeEntryToLog("Exception in LogEvent " + e + e.Message, EventLogEntryType.Error);
			}
			finally
			{
				if (cEvents != null)
				{
					if (cEvents != null && System.Runtime.InteropServices.Marshal.IsComObject(cEvents)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cEvents);
				}
			}
		}
	}
}
