/*
 * Turns cheque sale data into values for the fiscal register. It resolves a tax row's numeric id,
 * chooses a quantity and price pair whose product matches the line sum in coins, and converts
 * money to hundredths and quantities to thousandths. It also pads text to the printer's line width
 * and reads tags from fiscal results. No state is shared between the methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Helpers
{
	internal static class CashRegisterHelper
	{
		public static int GetTaxId(List<Data.Device.Results.FiscalRegisterTaxItem> taxes, ChequeSale sale)
		{
			return GetTaxId(
				taxes,
				sale.TaxId,
				sale.Vat ?? 0,
				sale.IsTaxable,
				sale.IsCalculated
			);
		}

		/// <summary>
		/// When taxId is blank, it comes from the first tax row whose taxability, exact percent and
		/// calculated flag all match the input. In either case the id must then parse as an int, or
		/// a DeviceException is thrown.
		/// </summary>
		public static int GetTaxId(List<Data.Device.Results.FiscalRegisterTaxItem> taxes, string taxId, decimal taxPercent, bool isTaxable, bool isCalculated)
		{
			if (string.IsNullOrWhiteSpace(taxId))
			{
				var taxItem = taxes.FirstOrDefault(vatData => vatData.IsTaxable == isTaxable && vatData.TaxPercent == taxPercent && vatData.IsCalculated == isCalculated);
				if (taxItem == null)
				{
					PluginContext.Log.Error($"Tax not found: percent={taxPercent}, isTaxable={isTaxable}");
					// A taxable miss puts the percent into the message; a non-taxable miss uses
					// the plain message.
					throw isTaxable ? new DeviceException(Spark115Resources.Error_TaxNotFoundFormat, taxPercent) : new DeviceException(Spark115Resources.Error_TaxNotFound);
				} 

				taxId = taxItem.TaxId;
			}

			if (!int.TryParse(taxId, out var taxIdInt))
			{
				PluginContext.Log.Error("Incorrect taxId: " + taxId);
				throw new DeviceException(Spark115Resources.Error_TaxIdIncorrectFormat, taxId);
			}

			return taxIdInt;
		}

		public static bool NeedSetTaxpayerId(CashRegisterTask task)
		{
			return task is BillTask || task is ZReportTask || task is OpenSessionTask || task is Ffd10CorrectionTask;
		}

		public static bool? TryGetIsElectronicOnly(CashRegisterTask task)
		{
			if (task is ChequeTask chequeTask)
			{
				return chequeTask.IsOfdElectronicChequeOnly;
			}

			// для счетов нужно всегда переключать на бумагу, даже при печати электронного чека
			if (task is BillTask) 
			{
				return false;
			}

			// Null is returned for every task that is neither a cheque nor a bill.
			return null;
		}

		public static bool GetUseSingleQuantity(ChequeSale chequeSale, out decimal quantity, out decimal price)
		{
			if (!chequeSale.Sum.HasValue || !chequeSale.Price.HasValue || !chequeSale.Amount.HasValue)
			{
				PluginContext.Log.Error("Can't get data from cheque sale: " + chequeSale.Name);
				throw new DeviceException(Spark115Resources.Error_ChequeSaleData);
			}

			var sum = chequeSale.Sum.Value;
			var chequePrice = chequeSale.Price.Value;
			var chequeAmount = chequeSale.Amount.Value;

			// Example: price 10.00 × amount 3 gives 3000 coins, which equals a sum of 30.00, so
			// the sale passes through unchanged and false is returned.
			if (ToCoins(chequePrice * chequeAmount) == ToCoins(sum))
			{
				quantity = chequeAmount;
				price = chequePrice;
				return false;
			}

			// Example: sum 10.00 over amount 3 gives 333 coins, and 333 × 3 = 999 ≠ 1000, so the
			// line becomes one unit priced 10.00. Sum 9.99 over amount 3 gives 333, and 999 = 999,
			// so the result is quantity 3 at price 3.33.
			var pricePackage = ToCoins(sum / chequeAmount);
			var canBePackage = (int)Math.Round((decimal)pricePackage * chequeAmount, MidpointRounding.AwayFromZero) != ToCoins(sum);
			if (canBePackage)
			{
				quantity = 1.0m;
				price = sum;
				return canBePackage;
			}

			quantity = chequeAmount;
			price = (decimal)pricePackage / 100;
			return canBePackage;
		}

		public static string GetJustifiedText(string textLeft, decimal valueRight, int precision, int lineWidth)
		{
			var sb = new StringBuilder();

			var rightFormat = $"F{precision}";
			sb.Append(textLeft);

			var result = valueRight.ToString(rightFormat, CultureInfo.CurrentCulture);
			// Pads to the next multiple of lineWidth. Example: "Total" (5 chars) and "12.50" (5
			// chars) at width 32 get 22 spaces. When the combined length is an exact multiple, a
			// whole line of spaces is added.
			var space = new string(' ', lineWidth - (textLeft.Length + result.Length) % lineWidth);
			sb.Append(space);
			sb.Append(result);

			return sb.ToString();
		}

		public static int ToCoins(decimal sum)
		{
			return (int)Math.Round(sum * 100, MidpointRounding.AwayFromZero);
		}

		public static decimal? FromCoins(decimal? coins)
		{
			return coins.HasValue ? FromCoins(coins.Value) : (decimal?)null;
		}

		public static decimal FromCoins(decimal coins)
		{
			return decimal.Round(coins / 100, 2);
		}

		/// <summary>
		/// Quantities are sent in thousandths, for example 1.2345 → 1235, with midpoints rounded
		/// away from zero.
		/// </summary>
		public static int ToIntQuantity(decimal sum)
		{
			return (int)Math.Round(sum * 1000, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Extracts VAT already included in fullSum, returned in coins. Example: 120.00 at 20% →
		/// 120×20/120 = 20.00 → 2000.
		/// </summary>
		public static decimal GetSumNdsRounding(decimal fullSum, decimal ndsPercent)
		{
			return ToCoins(fullSum * ndsPercent / (100m + ndsPercent));
		}

		public static int GetWideFontWidth(int font0Width)
		{
			// A width of 1 stays 1 so that it never halves to 0. For example, 42 becomes 21.
			return font0Width == 1
				? 1
				: font0Width / 2;
		}

		public static string GetTag(this Data.Device.Results.FiscalTagsResult document, int code)
		{
			// A missing tag yields an empty string; when a code repeats, the first match wins.
			return document.Tags.FirstOrDefault(item => item.Code == code)?.Value ?? string.Empty;
		}
	}
}
