/*
 * Gathers the numeric constants the driver shares with the cash register: payment numbers, field
 * lengths and offsets inside fixed-layout device replies, and codes for queries, requisites,
 * errors and shift states. The offset enums are computed from the length constants, so changing a
 * length moves every offset derived from it.
 */
namespace Brarovo.Front.Api.Spark115FiscalRegister.Driver
{
	internal class Spark115Defs
	{
		/// <summary>
		/// Payment numbers for each payment kind; cash uses 8 and non-cash payments default to 1.
		/// </summary>
		internal const int CashPaymentNumber = 8;
		internal const int DefaultNonCashPaymentNumber = 1; 
		internal const int PrepaymentNumber = 5;
		internal const int ConsiderationNumber = 6;
		internal const int CreditNumber = 7;

		internal const int RecItemWidth = 64;

		internal const string DefaultCashierPassword = "00000";

		/// <summary>
		/// Character widths of fields in device replies; several of them feed the offset enums
		/// below.
		/// </summary>
		internal const int CashierCodeLength = 2;
		internal const int PrintSettingsLength = 2;
		internal const int TotalIncomeSumLength = 16;
		internal const int FiscalDocumentsCounterLength = 8;
		internal const int SessionNumberLength = 4;
		internal const int NonfiscalDocumentsCountLength = 8;
		internal const int DocumentNumberLength = 8;
		internal const int RegTaxpayerNumberLength = 12;
		internal const int RegNumberLength = 20;
		internal const int SerialNumberLength = 14;
		internal const int RegistrationInfoLength = 85;

		internal const int CurrentTimeLength = 6;
		internal const int CurrentDateLength = 6;
		internal const int CancelSumS1Length = 4;
		internal const int CancelSumS2Length = 8;
		internal const int CancelCountLength = 4;

		internal enum EAdditionalDescriptor
		{
			WriteDescriptionCmd = -102,
			ReadDescriptionCmd = -103,
			DriverVersion = 500
		}

		internal enum EAdditionalRequisite
		{
			CustomerAddressReq = 16,
			CashierTinReq = 19,
			CustomerNameReq = 20,
			CustomerTinReq = 21
		}

		/// <summary>
		/// Offsets of the cancellation fields, packed with no separators: the count at 79, the
		/// first sum at 79 + 4 = 83 and the second sum at 83 + 4 = 87.
		/// </summary>
		internal enum ECancelInfo
		{
			CancelCountOffset = 79,
			CancelSumS1Offset = CancelCountOffset + CancelCountLength,
			CancelSumS2Offset = CancelSumS1Offset + CancelSumS1Length
		}

		/// <summary>
		/// Query codes for device information; numbers 19, 20, 35 and 36 are not defined.
		/// </summary>
		internal enum EExtDeviceInfo
		{
			RegInfoCode = 0,
			CashierCode = 1,
			SessionTotal = 2,
			SessionFiscalDocsCount = 3,
			CurrentDateTime = 4,
			SerialNumber = 5,
			RegistrationalNumber = 6,
			TaxpayerIndividualNumber = 7,
			SessionCounter = 8,
			IncomeOutgoMode = 9,
			FnDocumentNumber = 10,
			LastDocumentDateTime = 11,
			DocumentCounter = 12,
			SessionNonfiscalDocumentCounter = 13,
			FnNumber = 14,
			FnBufferedDocumentsCount = 15,
			FnFirstWaitingDocumentNumber = 16,
			FnFirstWaitingDocumentDateTime = 17,
			LastDocumentFiscalAttribute = 18,
			RegPaymentType1 = 21,
			RegPaymentType2 = 22,
			RegPaymentType3 = 23,
			RegPaymentType4 = 24,
			RegPaymentType5 = 25,
			RegPaymentType6 = 26,
			RegPaymentType7 = 27,
			RegCashSum = 28,
			RegSalesCount = 29,
			RegSalesSum = 30,
			RegRefundsCount = 31,
			RegRefundsSum = 32,
			ReceiptSaleLinesCount = 33,
			ReceiptTotal = 34,
			DocumentMode = 37,
			RegSalesSumTotal = 38,
			RegSalesRefundTotal = 39
		}

		internal enum EExtendedError
		{
			ErrorCrashCC = 4,
			ErrorCodeSetCashier = 13,
			ErrUnknownError1 = -1,
			ErrUnknownError2 = -816,
			ErrInvalidLength = 40,
			ErrShiftNotOpened = 41,
			ErrShiftClosed = 43,
			ErrNoCashier = 46,
			ErrShiftAlreadyOpened = 68,
			ErrParamAlreadyExists = 69,
			ErrShiftExpired = 86,
			ErrBusyFiscalItem = 91,
			ErrBusyFiscalPayment = 92,
			ErrBusyNonFiscal = 94,
			ErrPaperLever = 107,
			ErrIncorrectFnState = 282
		}

		internal enum EShiftStatus
		{
			StatusClosed = -2,
			StatusOpened = -3,
			StatusExpired = -4
		}

		internal enum ESparkType
		{
			Est115F = 0
		}

		/// <summary>
		/// Offsets into the text device-information reply. Each derived offset adds the previous
		/// field's length plus one separator character, e.g. TotalIncomeSumOffset = 0 + 2 + 1 = 3
		/// and FiscalDocumentsCounterOffset = 3 + 16 + 1 = 20.
		/// </summary>
		internal enum ETextDeviceInfo
		{
			CashierCodeOffset = 0,
			TotalIncomeSumOffset = CashierCodeOffset + CashierCodeLength + 1,
			FiscalDocumentsCounterOffset = TotalIncomeSumOffset + TotalIncomeSumLength + 1,
			/// <summary>
			/// This offset is fixed rather than derived, and SessionNumberOffset follows it with no
			/// separator, giving 29. The chain then resumes with separators and ends with
			/// CurrentTime at 101 and CurrentDate at 108.
			/// </summary>
			PrintSettingsOffset = 27,
			SessionNumberOffset = PrintSettingsOffset + PrintSettingsLength,
			NonfiscalDocumentsCountOffset = SessionNumberOffset + SessionNumberLength + 1,
			DocumentNumberOffset = NonfiscalDocumentsCountOffset + NonfiscalDocumentsCountLength + 1,
			RegTaxpayerNumberOffset = DocumentNumberOffset + DocumentNumberLength + 1,
			RegNumberOffset = RegTaxpayerNumberOffset + RegTaxpayerNumberLength + 1,
			SerialNumberOffset = RegNumberOffset + RegNumberLength + 1,
			CurrentTime = SerialNumberOffset + SerialNumberLength + 1,
			CurrentDate = CurrentTime + CurrentTimeLength + 1
		}

		internal enum OperationError
		{
			ErrDocumentNotFound = -346,
			ErrWrongKkmResponse = -319
		}
	}
}
