/*
 * Tells the host the driver's code name, the settings a new device starts with, and how to build a
 * driver. The defaults use the same names that Spark115Settings looks up, so the driver finds each
 * one again.
 */
using System;
using System.Collections.Generic;

using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;

namespace Brarovo.Front.Api.Spark115FiscalRegister
{
	/// <summary>
	/// The plug-in's start: the host creates the driver through it.
	/// </summary>
	public class Spark115CashRegisterFactory : ICashRegisterFactory
	{
		public string CodeName => "Spark115";

		/// <summary>
		/// Built anew on each read, so edits to one copy don't reach the next. The access key
		/// starts with no value and the boolean starts false.
		/// </summary>
		public CashRegisterSettings DefaultSettings => new CashRegisterSettings
		{
			Settings = new List<DeviceSetting>
			{
				new DeviceStringSetting
				{
					Name = Spark115Settings.AccessKeyName,
					Label = Spark115Resources.AccessKey
				},
				new DeviceNumberSetting
				{
					Name = Spark115Settings.Font0WidthName,
					Label = Spark115Resources.Font0Width,
					Value = Spark115CashRegister.DefaultFont0Width
				},
				new DeviceBooleanSetting
				{
					Name = Spark115Settings.PrintFullCashierNameSettingName,
					Label = Spark115Resources.PrintFullCashierNameSetting
				}
			}
		};

		public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
		{
			return new Spark115CashRegister(deviceId, settings);
		}
	}
}
