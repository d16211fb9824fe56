// Stand-in for the POS front's plug-in API (the host program, not rebuilt): the tasks the host gives a device.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.Data.Device.Tasks
{
	public abstract class CashRegisterTask
	{
		public string CashierName { get; set; }

		public Guid CashierId { get; set; }

		public string CashierTaxpayerId { get; set; }
	}

	public class ChequeTask : CashRegisterTask
	{
		public Guid OrderId { get; set; }

		public int OrderNumber { get; set; }

		public int TableNumber { get; set; }

		public string DepartmentCode { get; set; }

		public bool IsRefund { get; set; }

		public bool IsProductRefund { get; set; }

		public TaxationSystem? TaxationSystem { get; set; }

		public bool IsOfdElectronicChequeOnly { get; set; }

		public string OfdEmail { get; set; }

		public string OfdPhoneNumber { get; set; }

		public CustomerDetailsInfo CustomerDetailsInfo { get; set; }

		public bool FillAdditionalUserData { get; set; }

		public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();

		public decimal? DiscountSum { get; set; }

		public decimal? IncreaseSum { get; set; }

		public decimal? RoundSum { get; set; }

		public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();

		public decimal PrepaymentSum { get; set; }

		public decimal CreditSum { get; set; }

		public decimal ConsiderationSum { get; set; }

		public decimal CashPayment { get; set; }

		public Document TextBeforeCheque { get; set; }

		public Document TextAfterCheque { get; set; }
	}

	public class ChequeSale
	{
		public string Name { get; set; }

		public string Comment { get; set; }

		public decimal? Price { get; set; }

		public decimal? Amount { get; set; }

		public decimal? Sum { get; set; }

		public decimal? DiscountSum { get; set; }

		public decimal? IncreaseSum { get; set; }

		public string TaxId { get; set; }

		public decimal? Vat { get; set; }

		public bool IsTaxable { get; set; }

		public bool IsCalculated { get; set; }

		public string ItemCategory { get; set; }

		public ChequeTransferType TransferType { get; set; }

		public Contractor Contractor { get; set; }
	}

	public class ChequePayment
	{
		public decimal Sum { get; set; }

		public bool IsDefaultNonCash { get; set; }

		public string PaymentRegisterId { get; set; }
	}

	public class Contractor
	{
		public string Name { get; set; }

		public string TaxpayerId { get; set; }

		public string PhoneNumber { get; set; }
	}

	public class CustomerDetailsInfo
	{
		public string Name { get; set; }

		public string Code { get; set; }
	}

	public enum TaxationSystem
	{
		Osn,
		UsnIncome,
		UsnIncomeOutcome,
		Esn,
		Patent,
		Evn
	}

	public enum ChequeTransferType
	{
		FullPayment,
		FullPrepayment,
		Prepayment,
		Advance,
		PartialPayment,
		Credit,
		CreditPayment
	}

	public class BillTask : CashRegisterTask
	{
	}

	public class XReportTask : CashRegisterTask
	{
	}

	public class ZReportTask : CashRegisterTask
	{
	}

	public class OpenSessionTask : CashRegisterTask
	{
	}

	public class PayInTask : CashRegisterTask
	{
		public decimal Sum { get; set; }
	}

	public class PayOutTask : CashRegisterTask
	{
		public decimal Sum { get; set; }
	}

	public class PrintTextTask : CashRegisterTask
	{
		public Document Document { get; set; }
	}

	public class DirectIoTask : CashRegisterTask
	{
		public string CommandCode { get; set; }

		public Dictionary<string, string> Parameters { get; set; }
	}

	public class GetCashRegisterStatusTask : CashRegisterTask
	{
		public List<CashRegisterStatusField> StatusFields { get; set; } = new List<CashRegisterStatusField>();
	}

	public enum CashRegisterStatusField
	{
		RegisterDateTime,
		OfdBufferedDocuments,
		OfdKkmRegistrationNumber,
		OfdTaxpayerIdNumber,
		OfdDocumentNumber,
		SessionStatus,
		SerialNumber,
		SessionNumber,
		SalesSumTotal,
		SalesSum,
		SalesCount,
		RefundsCount,
		RefundsSum,
		CancelCount,
		CancelSum,
		CashPaymentSum,
		NonCashPaymentsSum
	}

	public class GetFiscalTagsTask : CashRegisterTask
	{
		public GetFiscalTagsTask(int fdNumber, Guid id, string cashierName, Guid cashierId, string cashierTaxpayerId)
		{
			FdNumber = fdNumber;
			Id = id;
			CashierName = cashierName;
			CashierId = cashierId;
			CashierTaxpayerId = cashierTaxpayerId;
		}

		public int FdNumber { get; set; }

		public Guid Id { get; set; }
	}

	/// <summary>
	/// One fiscal tag of a document; a structured tag holds its parts in ChildTags instead of a
	/// value.
	/// </summary>
	public class FiscalTag
	{
		public int Code { get; set; }

		public string Value { get; set; }

		public List<FiscalTag> ChildTags { get; set; }
	}

	public class Ffd10CorrectionTask : CashRegisterTask
	{
	}

	public class Ffd11CorrectionTask
	{
	}

	public class CheckFfd12MarkingTask
	{
	}

	public class CustomerDisplayTextTask
	{
	}

	public class AutosearchDeviceSettingsTask
	{
	}

	public class ConfigureDeviceSettingsTask
	{
		public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
	}
}
