// Stand-in for the POS front's plug-in API (the host program, not rebuilt): what a device gives back.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;

namespace Brarovo.Front.Api.Data.Device.Results
{
	public class CashRegisterResult
	{
		public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? session, string serialNumber,
			int? documentNumber, bool? nearPaperEnd, bool? paperEnd, bool? coverOpened, bool? fiscalMemoryNearFull,
			bool? sessionExpired, bool? needPrintExtract)
		{
			CashSum = cashSum;
			TotalIncomeSum = totalIncomeSum;
			Session = session;
			SerialNumber = serialNumber;
			DocumentNumber = documentNumber;
			NearPaperEnd = nearPaperEnd;
			PaperEnd = paperEnd;
			CoverOpened = coverOpened;
			FiscalMemoryNearFull = fiscalMemoryNearFull;
			SessionExpired = sessionExpired;
			NeedPrintExtract = needPrintExtract;
		}

		public decimal? CashSum { get; }

		public decimal? TotalIncomeSum { get; }

		public int? Session { get; }

		public string SerialNumber { get; }

		public int? DocumentNumber { get; }

		public bool? NearPaperEnd { get; }

		public bool? PaperEnd { get; }

		public bool? CoverOpened { get; }

		public bool? FiscalMemoryNearFull { get; }

		public bool? SessionExpired { get; }

		public bool? NeedPrintExtract { get; }

		public string Message { get; set; }

		public List<CashRegisterVatData> ChequeVatTotalizers { get; set; }
	}

	/// <summary>
	/// The fields asked for in GetCashRegisterStatusTask.StatusFields; the others stay null.
	/// </summary>
	public class CashRegisterStatus
	{
		public DateTime? RegisterDateTime { get; set; }

		public bool HaveRegisterDateTime { get; set; }

		public int? OfdBufferedDocuments { get; set; }

		public string OfdKkmRegistrationNumber { get; set; }

		public string OfdTaxpayerIdNumber { get; set; }

		public int? OfdDocumentNumber { get; set; }

		public int? SessionStatus { get; set; }

		public string SerialNumber { get; set; }

		public int? SessionNumber { get; set; }

		public double? SalesSumTotal { get; set; }

		public double? SalesSum { get; set; }

		public int? SalesCount { get; set; }

		public int? RefundsCount { get; set; }

		public double? RefundsSum { get; set; }

		public int? CancelCount { get; set; }

		public double? CancelSum { get; set; }

		public double? CashPaymentSum { get; set; }

		public double? NonCashPaymentsSum { get; set; }
	}

	public class QueryInfoResult
	{
		public List<FiscalRegisterPaymentType> PaymentTypesInfo { get; set; }

		public List<FiscalRegisterTaxItem> TaxesInfo { get; set; }

		public List<SupportedCommand> SupportedCommands { get; set; }

		public bool CapQueryElectronicJournalByLastSession { get; set; }
	}

	public class FiscalRegisterTaxItem
	{
		public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isCalculated, decimal taxPercent, string taxName)
		{
			TaxId = taxId;
			IsTaxable = isTaxable;
			IsCalculated = isCalculated;
			TaxPercent = taxPercent;
			TaxName = taxName;
		}

		public string TaxId { get; }

		public bool IsTaxable { get; }

		public bool IsCalculated { get; }

		public decimal TaxPercent { get; }

		public string TaxName { get; }
	}

	/// <summary>
	/// The tax sums of one tax in a cheque.
	/// </summary>
	public class CashRegisterVatData : FiscalRegisterTaxItem
	{
		public CashRegisterVatData(string taxId, bool isTaxable, bool isCalculated, decimal taxPercent, string taxName)
			: base(taxId, isTaxable, isCalculated, taxPercent, taxName)
		{
		}

		public bool HaveTaxableSum { get; set; }

		public decimal TaxableSum { get; set; }

		public bool HaveTaxAmount { get; set; }

		public decimal TaxAmount { get; set; }
	}

	public class FiscalRegisterPaymentType
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// A DirectIo command that the device offers.
	/// </summary>
	public class SupportedCommand
	{
		public SupportedCommand(string code, string name)
		{
			Code = code;
			Name = name;
		}

		public string Code { get; }

		public string Name { get; }
	}

	public class DirectIoResult
	{
		public DirectIoResult()
		{
		}

		public DirectIoResult(string message, Dictionary<string, string> parameters)
		{
			Message = message;
			Parameters = parameters;
		}

		public string Message { get; }

		public Dictionary<string, string> Parameters { get; }
	}

	/// <summary>
	/// The tags of one fiscal document; Tag is the document's own tag.
	/// </summary>
	public class FiscalTagsResult
	{
		public FiscalTagsResult(int tag, List<FiscalTag> tags)
		{
			Tag = tag;
			Tags = tags;
		}

		public int Tag { get; }

		public List<FiscalTag> Tags { get; }
	}

	public class CashRegisterDriverParameters
	{
		public bool CanPrintText { get; set; }

		public bool CanPrintBarcode { get; set; }

		public bool CanPrintLogo { get; set; }

		public bool CanPrintQRCode { get; set; }

		public bool CanUseFontSizes { get; set; }

		public int Font0Width { get; set; }

		public int Font1Width { get; set; }

		public int Font2Width { get; set; }

		public bool IsCancellationSupported { get; set; }

		public bool IsBillTaskSupported { get; set; }

		public bool ZeroCashOnClose { get; set; }

		public bool PrintDetailedChequeWithPrepay { get; set; }
	}

	public class AutosearchDeviceSettingsResult
	{
		public AutosearchDeviceSettingsResult(List<DeviceSetting> settings)
		{
			Settings = settings;
		}

		public List<DeviceSetting> Settings { get; }
	}

	public class ConfigureDeviceSettingsResult
	{
		public ConfigureDeviceSettingsResult(bool success)
		{
			Success = success;
		}

		public bool Success { get; }
	}

	public class CheckFfd12MarkingResult
	{
	}
}
