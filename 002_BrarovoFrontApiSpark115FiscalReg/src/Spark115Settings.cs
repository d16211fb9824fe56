using System.Linq;

using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.Spark115FiscalRegister
{
	/// <summary>
	/// The driver's settings, found by name in the host's settings list. A setting missing from the
	/// list is read as one without a value, so Setup can still normalise the font width.
	/// </summary>
	internal class Spark115Settings
	{
		internal const string AccessKeyName = "AccessKey";
		internal const string Font0WidthName = "Font0Width";
		internal const string PrintFullCashierNameSettingName = "PrintFullCashierNameSetting";

		public Spark115Settings(CashRegisterSettings cashRegisterSettings)
		{
			CashRegisterSettings = cashRegisterSettings;
			AccessKey = GetSetting<DeviceStringSetting>(AccessKeyName);
			Font0Width = GetSetting<DeviceNumberSetting>(Font0WidthName);
			PrintFullCashierNameSetting = GetSetting<DeviceBooleanSetting>(PrintFullCashierNameSettingName);
		}

		public CashRegisterSettings CashRegisterSettings { get; }

		public DeviceStringSetting AccessKey { get; }

		public DeviceNumberSetting Font0Width { get; }

		public DeviceBooleanSetting PrintFullCashierNameSetting { get; }

		private T GetSetting<T>(string name) where T : DeviceSetting, new()
		{
			return CashRegisterSettings.Settings.OfType<T>().FirstOrDefault(setting => setting.Name == name)
				?? new T { Name = name };
		}
	}
}
