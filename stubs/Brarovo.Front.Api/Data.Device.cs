// Stand-in for the POS front's plug-in API (the host program, not rebuilt): device data.
using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.Data.Device
{
	public enum State
	{
		Stopped,
		Running,
		Stopping
	}

	/// <summary>
	/// What the host shows on a device's tab.
	/// </summary>
	public class DeviceInfo
	{
		public State State { get; set; }

		public string Comment { get; set; }

		public DeviceSettings Settings { get; set; }
	}

	/// <summary>
	/// The host's record of a cash register.
	/// </summary>
	public class CashRegisterInfo
	{
		public int Number { get; set; }
	}
}
