/*
 * Checks the driver from PluginHost.Create before and after Start, and how Setup normalises the
 * font width. Also checks the payment types and taxes in the query info, that autosearch finds
 * nothing, and how the driver parameters take their font widths from the setting.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;
using Xunit;

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// The plug-in's start and its queries, through the factory-created driver.
	/// </summary>
	public class Spark115StartTests
	{
		[Fact]
		public void StartRunsTheDriver()
		{
			var driver = PluginHost.Create();
			Assert.Equal(State.Stopped, driver.GetDeviceInfo().State);
			Assert.Equal(Spark115Resources.DeviceStopped, driver.GetDeviceInfo().Comment);

			driver.Start();

			var info = driver.GetDeviceInfo();
			Assert.Equal(State.Running, info.State);
			Assert.Equal(Spark115Resources.DeviceStarted, info.Comment);
			// A started driver exposes three settings.
			Assert.Equal(3, ((CashRegisterSettings)info.Settings).Settings.Count);
		}

		[Fact]
		public void SetupNormalisesAFontWidthBelowSeven()
		{
			var driver = PluginHost.Create();
			var settings = new Spark115FiscalRegister.Spark115CashRegisterFactory().DefaultSettings;
			// A width of 6 is below the accepted range and comes back as 42.
			settings.Font0Width().Value = 6;

			driver.Setup(settings);

			Assert.Equal(42m, settings.Font0Width().Value);
			// Setup keeps the very settings object it is given.
			Assert.Same(settings, driver.GetDeviceInfo().Settings);
		}

		[Fact]
		public void QueryInfoListsPaymentTypesAndTaxes()
		{
			var info = PluginHost.Create().GetQueryInfo();

			// Cash, id "8", is listed first, ahead of ids 1 to 7.
			Assert.Equal(new[] { "8", "1", "2", "3", "4", "5", "6", "7" }, info.PaymentTypesInfo.Select(type => type.Id));
			Assert.Equal(Spark115Resources.PaymentType_Cash, info.PaymentTypesInfo[0].Name);
			Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, info.TaxesInfo.Select(tax => tax.TaxId));
			Assert.Equal(new[] { 0m, 20m, 10m, 0m, 20m, 10m }, info.TaxesInfo.Select(tax => tax.TaxPercent));
			Assert.Equal(new[] { false, true, true, true, true, true }, info.TaxesInfo.Select(tax => tax.IsTaxable));
			// Six taxes: ids 1 and 4 are 20%, ids 2 and 5 are 10%; only 4 and 5 are calculated,
			// and id 0 is the only one not taxable.
			Assert.Equal(new[] { false, false, false, false, true, true }, info.TaxesInfo.Select(tax => tax.IsCalculated));
			// ReloadDriver is the only supported command.
			Assert.Equal("ReloadDriver", info.SupportedCommands.Single().Code);
			Assert.False(info.CapQueryElectronicJournalByLastSession);
		}

		[Fact]
		public void SearchSettingsFindsNoRegisterOnThisMachine()
		{
			var driver = (IAutosearchCashRegister)PluginHost.Create();

			// No register is attached here, so no serial port answers the probe within its ten seconds.
			Assert.Empty(driver.SearchSettings(new AutosearchDeviceSettingsTask()).Settings);
		}

		[Theory]
		[InlineData(48, 48, 24)]
		[InlineData(null, 42, 21)]
		public void DriverParametersTakeTheFontWidthsFromTheSetting(int? font0Width, int expectedFont0, int expectedWide)
		{
			// Both wide fonts are half of font 0: 48 gives 24, and an unset width falls back to
			// 42, giving 21.
			var parameters = PluginHost.Create(settings => settings.Font0Width().Value = font0Width).GetCashRegisterDriverParameters();

			Assert.Equal(expectedFont0, parameters.Font0Width);
			Assert.Equal(expectedWide, parameters.Font1Width);
			Assert.Equal(expectedWide, parameters.Font2Width);
			Assert.True(parameters.CanPrintQRCode);
			Assert.False(parameters.CanPrintLogo);
		}
	}
}
