// Stand-in for the POS front's plug-in API (the host program, not rebuilt): device settings.
using System.Collections.Generic;

namespace Brarovo.Front.Api.Data.Device.Settings
{
	public class DeviceSettings
	{
	}

	public class CashRegisterSettings : DeviceSettings
	{
		public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
	}

	public abstract class DeviceSetting
	{
		public string Name { get; set; }

		public string Label { get; set; }
	}

	public class DeviceStringSetting : DeviceSetting
	{
		public string Value { get; set; }
	}

	public class DeviceNumberSetting : DeviceSetting
	{
		public decimal? Value { get; set; }
	}

	public class DeviceBooleanSetting : DeviceSetting
	{
		public bool Value { get; set; }
	}

	public class DeviceCustomEnumSetting : DeviceSetting
	{
		public List<string> Values { get; set; } = new List<string>();
	}
}
