// Stand-in for the COM+ event class CServerEvents, whose calls COM+ hands on to every connected
// console. Here each call is delivered as one line on standard error: "event: " and the event's
// name, then its arguments (null as null, arrays in braces, line breaks in text as \n).
using System;
using System.Text;

namespace IntermecNotifications
{
	public class CServerEventsClass
	{
		private static void Deliver(string eventName, params object[] args)
		{
			StringBuilder line = new StringBuilder("event: " + eventName + "(");
			for (int i = 0; i < args.Length; i++)
			{
				line.Append(i == 0 ? "" : ", ").Append(Format(args[i]));
			}
			Console.Error.WriteLine(line.Append(")").ToString());
		}

		private static string Format(object arg)
		{
			if (arg == null)
			{
				return "null";
			}
			// Only string arrays get braces; an array of any other type goes to Convert.ToString
			// and prints as its type name.
			if (arg is string[])
			{
				string[] items = (string[])arg;
				for (int i = 0; i < items.Length; i++)
				{
					items[i] = Format(items[i]);
				}
				return "{" + String.Join(", ", items) + "}";
			}
			return Convert.ToString(arg).Replace("\r", "").Replace("\n", "\\n");
		}

		public void BlueLightChanged(int state) { Deliver("BlueLightChanged", state); }
		public void PollingFrequencyChanged(int frequency) { Deliver("PollingFrequencyChanged", frequency); }
		public void EmailNotificationEnabledChanged(bool enabled) { Deliver("EmailNotificationEnabledChanged", enabled); }
		public void EmailServerChanged(string server) { Deliver("EmailServerChanged", server); }
		public void EmailReturnAddressChanged(string address) { Deliver("EmailReturnAddressChanged", address); }
		public void PollingDiscoverChanged(bool discover) { Deliver("PollingDiscoverChanged", discover); }
		public void DeleteAllRepliesChanged(bool delete) { Deliver("DeleteAllRepliesChanged", delete); }
		public void EmailDataChanged(string data) { Deliver("EmailDataChanged", data); }
		public void MonitorLastUpdateTimeChanged(DateTime time) { Deliver("MonitorLastUpdateTimeChanged", time); }
		public void MonitorLogEntriesChanged(string entries) { Deliver("MonitorLogEntriesChanged", entries); }
		public void NotificationLastUpdateTimeChanged(DateTime time) { Deliver("NotificationLastUpdateTimeChanged", time); }
		public void NotificationLogEntriesChanged(string entries) { Deliver("NotificationLogEntriesChanged", entries); }
		public void StateChanged(string queueName, int newState, string newReason, int deviceType, DateTime lastUpdate, int lanID, string devicename) { Deliver("StateChanged", queueName, newState, newReason, deviceType, lastUpdate, lanID, devicename); }
		public void FolderAdded(int lanID, string folderName, int parentlanID) { Deliver("FolderAdded", lanID, folderName, parentlanID); }
		public void FolderRemoved(int lanID, int parentlanID) { Deliver("FolderRemoved", lanID, parentlanID); }
		public void FolderMoved(int folderID, int oldParent, int newParent) { Deliver("FolderMoved", folderID, oldParent, newParent); }
		public void FolderRenamed(string folderName, int lanID, int parentlanID) { Deliver("FolderRenamed", folderName, lanID, parentlanID); }
		public void DeviceRemoved(string queueName, int lanID) { Deliver("DeviceRemoved", queueName, lanID); }
		public void DeviceRenamed(string queueName, string name, int lanID) { Deliver("DeviceRenamed", queueName, name, lanID); }
		public void DeviceDescriptionChanged(string queueName, string description) { Deliver("DeviceDescriptionChanged", queueName, description); }
		public void DeviceMacAddressChanged(string queueName, string macAddressText) { Deliver("DeviceMacAddressChanged", queueName, macAddressText); }
		public void FolderStateChanged(int lanID, int newState) { Deliver("FolderStateChanged", lanID, newState); }
		public void WriteToIQueueRequested(string message, string destination, string action) { Deliver("WriteToIQueueRequested", message, destination, action); }
		public void DeviceAdded(string name, string queueName, string type, string family, string model, string reason, DateTime lastUpdateTime, int lanID, int state) { Deliver("DeviceAdded", name, queueName, type, family, model, reason, lastUpdateTime, lanID, state); }
		public void DragItemAdded2(int lanId, string name, string description, string iconpath, bool isBackup) { Deliver("DragItemAdded2", lanId, name, description, iconpath, isBackup); }
		public void UpdateDragItemList(string[] items) { Deliver("UpdateDragItemList", (object)items); }
		public void UpdateDragItemListForFolder(int lanId, string[] items) { Deliver("UpdateDragItemListForFolder", lanId, items); }
		public void DragItemDeleted(string name) { Deliver("DragItemDeleted", name); }
		public void DragItemRenamed(string oldName, string newName) { Deliver("DragItemRenamed", oldName, newName); }
		public void LicenseAdded(string feature, int availableCount, int status, string description) { Deliver("LicenseAdded", feature, availableCount, status, description); }
		public void LicenseRemoved(string feature) { Deliver("LicenseRemoved", feature); }
		public void LicenseHideValueChanged(string feature, bool hidden) { Deliver("LicenseHideValueChanged", feature, hidden); }
		public void LicenseAvailableQuantityChanged(string feature, int available) { Deliver("LicenseAvailableQuantityChanged", feature, available); }
		public void LicenseStatusChanged(string feature, int status) { Deliver("LicenseStatusChanged", feature, status); }
		public void LicenseDescriptionChanged(string feature, string description) { Deliver("LicenseDescriptionChanged", feature, description); }
		public void LogEventToSmartSystemLogger(int severity, int messageNumber, string functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray) { Deliver("LogEventToSmartSystemLogger", severity, messageNumber, functionName, lineNumber, systemReturnCode, optArgArray, indArray); }
	}
}
