/*
 * Tests where the plug-in side meets the helper program, plus one rule for cheques. Settings built
 * into an argument string by ServiceAppHelper are run through the helper exe, which rewrites the
 * ini file and leaves the service running. ConfigureSettings on a driver that cannot read the
 * service path from the registry must fail with a logged error. A cheque sale whose transfer type
 * has no mapping must raise a DeviceException carrying the formatted resource message.
 */
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Spark115FiscalRegister.Helpers;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;
using Xunit;

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// Where the plug-in and the helper meet, and the cheque's transfer-type rule.
	/// </summary>
	public class ConfigureSettingsTests
	{
		[Fact]
		public void BuiltArgumentsRestartTheServiceAndRewriteTheSettingsThroughTheHelper()
		{
			using (var run = new HelperRun())
			{
				var service = run.Service("SparkSrvSvc", "Running");
				// The ini file sits in a folder whose name contains a space, so its path must
				// survive quoting on the mono command line.
				Directory.CreateDirectory(Path.Combine(run.Dir, "spark service"));
				var path = run.SettingsFile(Path.Combine("spark service", "config.ini"),
					"Port=COM1", "Speed=9600", "Flag=False", "Modes=a", "Other=kept");
				// Each setting kind is written in its own way: boolean true becomes "True" and the
				// custom enum's values join as "a,b". "Other" is not given, so it stays as "kept".
				var settings = new List<DeviceSetting>
				{
					new DeviceStringSetting { Name = "Port", Value = "COM3" },
					new DeviceNumberSetting { Name = "Speed", Value = 115200 },
					new DeviceBooleanSetting { Name = "Flag", Value = true },
					new DeviceCustomEnumSetting { Name = "Modes", Values = { "a", "b" } }
				};

				var arguments = ServiceAppHelper.BuildServiceAppArgs(service, path, settings);

				Assert.Equal(0, run.Run(arguments));
				Assert.Equal(new[] { "Port=COM3", "Speed=115200", "Flag=True", "Modes=a,b", "Other=kept" }, File.ReadAllLines(path));
				// The service starts as "Running" and must end as "Running".
				Assert.Equal("Running", run.StatusOf(service));
			}
		}

		[Fact]
		public void ConfigureSettingsFailsWithoutTheServiceImagePath()
		{
			var log = new StringWriter();
			var hostLog = PluginContext.Log;
			// The capture log is set only while the driver is created, yet it is read after the
			// call. This relies on the driver keeping the log it got at creation.
			PluginContext.Log = new TextWriterLog(log);
			ICashRegister driver;
			try
			{
				driver = PluginHost.Create();
			}
			finally
			{
				PluginContext.Log = hostLog;
			}

			var configured = ((IAutosearchCashRegister)driver).ConfigureSettings(new ConfigureDeviceSettingsTask());

			Assert.False(configured.Success);
			// The failure must come from the registry lookup, not from checking the helper exe.
			Assert.DoesNotContain("service app file is not valid", log.ToString());
			Assert.Contains("ERROR Can't get spark service path from registry", log.ToString());
		}

		[Fact]
		public void UnmappedTransferTypeRaisesTheTransferTypeMessage()
		{
			// Started resets the register and calls Start, so DoCheque reaches the transfer-type
			// mapping.
			var driver = PluginHost.Started();
			var cheque = new ChequeTask
			{
				CashierName = "Иванов",
				Sales = { new ChequeSale { Name = "Чай", Price = 1m, Amount = 1m, Sum = 1m, TransferType = (ChequeTransferType)99 } }
			};

			var error = Assert.Throws<DeviceException>(() => driver.DoCheque(cheque, null, null, PluginHost.Operations));

			// The message is the resource format filled with the raw number 99.
			Assert.Equal(string.Format(Spark115Resources.Error_InvalidTransferTypeFormat, 99), error.Message);
		}
	}
}
