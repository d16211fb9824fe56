using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Spark115FiscalRegister;
using UDSPARKLib;
using Xunit;

// The register stand-in is one device per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// Does the front's part: fills the host stand-in and creates drivers through the plug-in's factory.
	/// </summary>
	internal static class PluginHost
	{
		public const int CashNumber = 3;

		public static readonly Guid DeviceId = Guid.NewGuid();

		public static readonly InMemoryOperationService Operations = new InMemoryOperationService();

		static PluginHost()
		{
			PluginContext.Log = new TextWriterLog(TextWriter.Null);
			PluginContext.Operations = Operations;
			Operations.AddCashRegister(DeviceId, CashNumber);
		}

		/// <summary>
		/// A driver on a fresh register, created by the factory with its default settings.
		/// </summary>
		public static ICashRegister Create(Action<CashRegisterSettings> changeSettings = null)
		{
			SparkRegister.Reset();
			var factory = new Spark115CashRegisterFactory();
			var settings = factory.DefaultSettings;
			changeSettings?.Invoke(settings);
			var driver = factory.Create(DeviceId, settings);
			// The finalizer releases the driver as a COM object, which the stand-in is not (PLAN.md).
			GC.SuppressFinalize(driver);
			return driver;
		}

		public static ICashRegister Started(Action<CashRegisterSettings> changeSettings = null)
		{
			var driver = Create(changeSettings);
			driver.Start();
			return driver;
		}

		public static DeviceNumberSetting Font0Width(this CashRegisterSettings settings) =>
			settings.Settings.OfType<DeviceNumberSetting>().Single(setting => setting.Name == "Font0Width");
	}
}
