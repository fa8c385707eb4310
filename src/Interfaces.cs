using System;

namespace WelmeRen
{
	/// <summary>
	/// The COM interfaces the components declare. Consoles reach the components through COM+;
	/// nothing in this assembly calls through these types, so they declare no members here.
	/// </summary>
	public interface IAPWizardDiscovery { }
	public interface IDHCPTable { }
	public interface IDeviceTypeSpecificTools { }
	public interface IDiagnosticInfo { }
	public interface IDragItems { }
	public interface IEmailNotificationData { }
	public interface IEmailNotificationData2 { }
	public interface IGlobalConfiguration { }
	public interface IGlobalConfiguration2 { }
	public interface IGlobalConfiguration3 { }
	public interface ILan { }
	public interface ILan2 { }
	public interface ILan3 { }
	public interface ILanEnumeration { }
	public interface ILanList { }
	public interface IVersionInfo { }
	public interface ILicenses { }
	public interface IMonitorLog { }
	public interface IMonitorLog2 { }
	public interface INetworkDevice2 { }
	public interface INetworkDevice3 { }
	public interface INetworkDevice4 { }
	public interface INetworkDevice5 { }
	public interface INotificationLog { }
	public interface INotificationLog2 { }
	public interface IKnownDeviceTypes { }
	public interface ISendEmailMessage { }

	/// <summary>
	/// Component states as stored in NetworkDevices.State. Lower is worse: folder and blue light
	/// states are the minimum over their devices, 3 (On) when there are none.
	/// </summary>
	public enum State
	{
		Connected = 1,
		Blinking = 2,
		On = 3,
		Busy = 4,
		CannotTalk = 5
	}

	public enum DeviceState
	{
		DISCONNECTED = 5
	}

	/// <summary>
	/// Values handed to the event subsystem's logger (Notify.LogEvent).
	/// </summary>
	public enum EventCodes
	{
		NEW_SYSTEMS_SMART_SYSTEM_DETECTED = 1
	}

	public enum EventTypes
	{
		EVENTLOG_INFORMATION_TYPE = 4
	}

	public enum SourceID
	{
		SMS = 1
	}

	/// <summary>
	/// Stored as int in GlobalSettings.MonitorArchiveMode; 0 archives only on request.
	/// </summary>
	public enum MonitorArchiveMode
	{
		ArchiveOnFull = 1
	}

	/// <summary>
	/// Stored as int in GlobalSettings.NotificationArchiveMode; 0 archives only on request.
	/// </summary>
	public enum NotificationArchiveMode
	{
		BySize = 1
	}

	/// <summary>
	/// One lease of a DHCP server's table: the address issued and the client id, which is the
	/// client's MAC address.
	/// </summary>
	public struct DhcpEntries
	{
		public string IPAddress;
		public byte[] MacAddress;
	}
}
