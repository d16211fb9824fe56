/*
 * Runs the register driver through its jobs and checks two things for each: the result it returns
 * and the lines left on the emulated register's tape. The jobs are opening a shift, cheques,
 * refunds, X and Z reports, cash in and out, text printing, the drawer, status, header lines,
 * fiscal tags and reloading. Most tests start from Opened, which leaves shift 1 open, and clear
 * the tape just before the step under test. That way tape assertions see only that step's output.
 * Later steps rely on counters that carry across calls on the same driver: document numbers, the
 * shift number and the cash in the drawer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;
using Newtonsoft.Json.Linq;
using UDSPARKLib;
using Xunit;

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// The plug-in's jobs, through the factory-created driver on the emulated register.
	/// </summary>
	public class Spark115JobTests
	{
		private const string Cashier = "Иванов";
		private const string FnNumber = "9999078900004217";

		[Fact]
		public void OpenSessionOpensTheShiftAndPrintsItsReport()
		{
			var driver = PluginHost.Started();

			// The opening report starts with four lines: the title, the shift, the cashier and the
			// cashier's taxpayer id.
			var result = driver.DoOpenSession(new OpenSessionTask { CashierName = Cashier, CashierTaxpayerId = "500100732259" }, null, null);

			Assert.Equal(Spark115Resources.Message_SessionOpened, result.Message);
			// The first shift is number 1 and its opening report is fiscal document 1, so the
			// first cheque in later tests is document 2.
			Assert.Equal(1, result.Session);
			Assert.Equal(1, result.DocumentNumber);
			var tape = SparkRegister.Tape;
			Assert.Equal(new[] { "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Line("СМЕНА №", "1"), Line("КАССИР", Cashier), Line("ИНН КАССИРА", "500100732259") }, tape.Take(4));
			Assert.Contains(Line("ФД", "1"), tape);
		}

		[Fact]
		public void FullCashierNameSettingNamesTheCashierByTheUsersFullName()
		{
			var cashierId = Guid.NewGuid();
			PluginHost.Operations.AddUser(cashierId, "Иван", "Петров");
			// Sets the only boolean setting to true; Single throws if the settings ever hold no
			// boolean setting or more than one.
			var driver = PluginHost.Started(settings => settings.Settings.OfType<DeviceBooleanSetting>().Single().Value = true);

			driver.DoOpenSession(new OpenSessionTask { CashierName = "ivan", CashierId = cashierId }, null, null);

			// The cashier is printed as surname then first name of the stored user, not as the
			// task's CashierName "ivan".
			Assert.Contains(Line("КАССИР", "Петров Иван"), SparkRegister.Tape);
		}

		[Fact]
		public void OpenSessionOnAnOpenShiftKeepsIt()
		{
			var driver = Opened();
			// Clearing first lets the empty-tape check prove that the second open printed nothing.
			SparkRegister.ClearTape();

			var result = driver.DoOpenSession(new OpenSessionTask { CashierName = Cashier }, null, null);

			Assert.Equal(Spark115Resources.Message_ShiftAlreadyOpened, result.Message);
			Assert.Equal(1, result.Session);
			// The document number stays at 1 because nothing new was issued.
			Assert.Equal(1, result.DocumentNumber);
			Assert.Empty(SparkRegister.Tape);
		}

		[Fact]
		public void SaleChequeWithTaxesIsPaidByCardAndCash()
		{
			var driver = Opened();
			SparkRegister.ClearTape();

			// 120 + 2 x 45.50 = 211; card 100 + cash 150 = 250 gives 39 change, so the drawer
			// keeps 150 - 39 = 111.
			var result = Do(driver, CoffeeAndBread());

			Assert.Equal(Spark115Resources.Message_FiscalReceiptCompleted, result.Message);
			Assert.Equal(2, result.DocumentNumber);
			Assert.Equal(111m, result.CashSum);
			// VAT is taken out of tax-inclusive sums: 120 x 20 / 120 = 20 and 91 x 10 / 110 =
			// 8.2727, which rounds to 8.27.
			Assert.Equal(new[] { ("1", 120m, 20m), ("2", 91m, 8.27m) },
				result.ChequeVatTotalizers.Select(vat => (vat.TaxId, vat.TaxableSum, vat.TaxAmount)));
			var tape = SparkRegister.Tape;
			Assert.Equal(new[]
			{
				"КАССОВЫЙ ЧЕК", "ПРИХОД", "Заказ №57", "Стол №4",
				"Кофе", Line("1.000 X 120.00", "120.00"), Line("НДС 20%", "20.00"),
				"Хлеб", Line("2.000 X 45.50", "91.00"), Line("НДС 10%", "8.27"),
				Line("ИТОГ", "211.00"), Line("БЕЗНАЛИЧНЫМИ", "100.00"), Line("НАЛИЧНЫМИ", "150.00"), Line("СДАЧА", "39.00"),
				Line("СНО", "ОСН"), Line("КАССИР", Cashier), Line("ЧЕК №", "1"), Line("СМЕНА №", "1")
			}, tape.Take(18));
			// The tape ends with four lines: FN, FD, the fiscal sign line (checked in the next
			// test) and the cut.
			Assert.Equal(new[] { Line("ФН", FnNumber), Line("ФД", "2") }, tape.Skip(tape.Count - 4).Take(2));
			Assert.Equal("[CUT]", tape[tape.Count - 1]);
		}

		[Fact]
		public void SaleChequeStoresItsFiscalDataOnTheOrder()
		{
			var orderId = Guid.NewGuid();
			PluginHost.Operations.AddOrder(orderId);
			var task = CoffeeAndBread();
			task.OrderId = orderId;

			Do(Opened(), task);

			// The driver writes the cheque's FN, FD, fiscal sign and time as JSON into the order's
			// "FiscalData" external data.
			var data = JObject.Parse(PluginHost.Operations.GetOrderExternalData(orderId, "FiscalData").Value);
			Assert.Equal(FnNumber, (string)data["FN"]);
			Assert.Equal("2", (string)data["FD"]);
			Assert.Matches("^[0-9]{10}$", (string)data["FPD"]);
			Assert.Equal(Line("ФП", (string)data["FPD"]), SparkRegister.Tape[SparkRegister.Tape.Count - 2]);
			// The stored time has only minute precision, which is why the window reaches two
			// minutes back.
			var fiscalDateTime = DateTime.ParseExact((string)data["FiscalDateTime"], "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
			Assert.InRange(fiscalDateTime, DateTime.Now.AddMinutes(-2), DateTime.Now);
		}

		[Fact]
		public void RefundCountsTheRefundAndPaysTheCashOut()
		{
			var driver = Opened();
			Do(driver, CoffeeAndBread());
			SparkRegister.ClearTape();

			// A refund pays 91 in cash out of the 111 left by the sale, leaving 20, and is
			// document 3.
			var result = Do(driver, new ChequeTask { CashierName = Cashier, IsRefund = true, Sales = { Sale("Хлеб", 45.50m, 2m, 10m) }, CashPayment = 91m });

			Assert.Equal(20m, result.CashSum);
			Assert.Equal(3, result.DocumentNumber);
			// Refund totalizers are negative: -91 taxable and -8.27 VAT.
			Assert.Equal(("2", -91m, -8.27m), result.ChequeVatTotalizers.Select(vat => (vat.TaxId, vat.TaxableSum, vat.TaxAmount)).Single());
			Assert.Equal("ВОЗВРАТ ПРИХОДА", SparkRegister.Tape[1]);
			var status = Status(driver, CashRegisterStatusField.RefundsCount, CashRegisterStatusField.RefundsSum, CashRegisterStatusField.SalesCount);
			Assert.Equal(1, status.RefundsCount);
			Assert.Equal(91d, status.RefundsSum);
			// The refund adds to the refund counters and leaves the sales count at 1.
			Assert.Equal(1, status.SalesCount);
		}

		[Fact]
		public void XReportPrintsTheShiftCounters()
		{
			var driver = Opened();
			Do(driver, CoffeeAndBread());
			SparkRegister.ClearTape();

			var result = driver.DoXReport(new XReportTask { CashierName = Cashier }, null, null);

			Assert.Equal(Spark115Resources.Message_XReportPrinted, result.Message);
			// The X-report leaves the document number at the sale's 2.
			Assert.Equal(2, result.DocumentNumber);
			var tape = SparkRegister.Tape;
			Assert.Equal(new[] { "X-ОТЧЕТ", Line("СМЕНА №", "1"), Line("СМЕНА", "ОТКРЫТА") }, tape.Take(3));
			Assert.Contains(Line("СУММА ПРИХОДА", "211.00"), tape);
			Assert.Contains(Line("БЕЗНАЛИЧНЫМИ", "100.00"), tape);
			Assert.Contains(Line("НАЛИЧНЫХ В КАССЕ", "111.00"), tape);
		}

		[Fact]
		public void ZReportClosesTheShiftAndZeroesTheCash()
		{
			var driver = Opened();
			Do(driver, CoffeeAndBread());
			SparkRegister.ClearTape();

			var result = driver.DoZReport(null, new ZReportTask { CashierName = Cashier }, null, null);

			Assert.Equal(Spark115Resources.Message_ZReportPrinted, result.Message);
			// The drawer reads 0 after closing, while the report itself prints the 111 held
			// before.
			Assert.Equal(0m, result.CashSum);
			// SessionStatus is 0 for a closed shift here and 1 for an open one in the status test
			// below.
			Assert.Equal(0, Status(driver, CashRegisterStatusField.SessionStatus).SessionStatus);
			Assert.Equal("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", SparkRegister.Tape[0]);
			Assert.Contains(Line("НАЛИЧНЫХ В КАССЕ", "111.00"), SparkRegister.Tape);
			Assert.Equal(3, result.DocumentNumber);
		}

		[Fact]
		public void ZReportOnAClosedShiftPrintsNothing()
		{
			var driver = Opened();
			driver.DoZReport(null, new ZReportTask { CashierName = Cashier }, null, null);
			SparkRegister.ClearTape();

			var result = driver.DoZReport(null, new ZReportTask { CashierName = Cashier }, null, null);

			Assert.Equal(Spark115Resources.Message_ShiftAlreadyClosed, result.Message);
			// Still 2: the first Z-report's number, with no new document issued.
			Assert.Equal(2, result.DocumentNumber);
			Assert.Empty(SparkRegister.Tape);
		}

		[Fact]
		public void PayInAndPayOutChangeTheCash()
		{
			var driver = Opened();

			var payIn = driver.DoPayIn(new PayInTask { CashierName = Cashier, Sum = 500m }, null, null);
			var payOut = driver.DoPayOut(new PayOutTask { CashierName = Cashier, Sum = 120.50m }, null, null);

			Assert.Equal((500m, Spark115Resources.Message_CashInSucceeded), (payIn.CashSum, payIn.Message));
			// 500 - 120.50 = 379.50 in the drawer after both operations.
			Assert.Equal((379.50m, Spark115Resources.Message_CashOutSucceeded), (payOut.CashSum, payOut.Message));
			Assert.Contains(Line("НАЛИЧНЫХ В КАССЕ", "379.50"), SparkRegister.Tape);
		}

		[Fact]
		public void PayOutBeyondTheCashIsRefused()
		{
			var driver = Opened();
			driver.DoPayIn(new PayInTask { CashierName = Cashier, Sum = 100m }, null, null);

			// Paying out 100.01 from 100.00 fails with code 33.
			var error = Assert.Throws<DeviceException>(() => driver.DoPayOut(new PayOutTask { CashierName = Cashier, Sum = 100.01m }, null, null));

			Assert.Equal(33, error.Code);
			// The refused pay-out leaves the cash untouched.
			Assert.Equal(100m, driver.GetCashRegisterData().CashSum);
		}

		[Fact]
		public void PrintTextPrintsFontsCodesAndCuts()
		{
			var driver = PluginHost.Started();
			var document = new Document(new XElement("doc",
				new XElement("f0", "Меню дня"),
				new XElement("f1", "Борщ и котлета по-киевски"),
				new XElement("f2", "Итого"),
				new XElement("barcode", "4607001234567"),
				new XElement("qrcode", new XAttribute("size", "large"), "https://example.ru/r/57"),
				new XElement("pagecut"),
				new XElement("f0", "Копия")));

			// f0 prints plain; f1 and f2 print with the "[W]" prefix and wrap at 21 characters,
			// half the 42-character width. For example "Борщ и котлета по-кие" is exactly 21
			// characters. Each pagecut and the end of the document add "[CUT]".
			var result = driver.PrintText(new PrintTextTask { CashierName = Cashier, Document = document }, null, null);

			Assert.Equal(Spark115Resources.Message_TextPrinted, result.Message);
			Assert.Equal(new[]
			{
				"Меню дня", "[W] Борщ и котлета по-кие", "[W] вски", "[W] Итого",
				"[BARCODE 110] 4607001234567", "[QR 7] https://example.ru/r/57", "[CUT]", "Копия", "[CUT]"
			}, SparkRegister.Tape);
		}

		[Fact]
		public void DrawerReadsOpenUntilItIsPushedShut()
		{
			var driver = PluginHost.Started();
			Assert.False(driver.IsDrawerOpened());

			// The drawer reads open from OpenDrawer until the emulator's CloseDrawer.
			driver.OpenDrawer(null, null);
			Assert.True(driver.IsDrawerOpened());

			SparkRegister.CloseDrawer();
			Assert.False(driver.IsDrawerOpened());
		}

		[Fact]
		public void StatusReadsTheRegistrationAndTheSession()
		{
			var status = Status(Opened(), CashRegisterStatusField.SerialNumber, CashRegisterStatusField.OfdKkmRegistrationNumber,
				CashRegisterStatusField.OfdTaxpayerIdNumber, CashRegisterStatusField.RegisterDateTime,
				CashRegisterStatusField.SessionStatus, CashRegisterStatusField.SessionNumber);

			Assert.Equal("00000000421701", status.SerialNumber);
			Assert.Equal("0000000001012345", status.OfdKkmRegistrationNumber);
			Assert.Equal("770123456703", status.OfdTaxpayerIdNumber);
			Assert.True(status.HaveRegisterDateTime);
			Assert.InRange(status.RegisterDateTime.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
			Assert.Equal(1, status.SessionStatus);
			Assert.Equal(1, status.SessionNumber);
			// Only requested fields are filled, so the unrequested SalesCount stays null.
			Assert.Null(status.SalesCount);
		}

		[Fact]
		public void StatusCountsTheSalesAndPaymentsOfTheShift()
		{
			var driver = Opened();
			Do(driver, CoffeeAndBread());
			// The Z-report and reopening put a second shift between the two identical sales.
			driver.DoZReport(null, new ZReportTask { CashierName = Cashier }, null, null);
			driver.DoOpenSession(new OpenSessionTask { CashierName = Cashier }, null, null);
			Do(driver, CoffeeAndBread());

			var status = Status(driver, CashRegisterStatusField.SalesCount, CashRegisterStatusField.SalesSum,
				CashRegisterStatusField.SalesSumTotal, CashRegisterStatusField.CashPaymentSum, CashRegisterStatusField.NonCashPaymentsSum,
				CashRegisterStatusField.OfdDocumentNumber, CashRegisterStatusField.OfdBufferedDocuments);

			// SalesCount and SalesSum cover only the current shift; SalesSumTotal adds both
			// shifts: 211 + 211 = 422.
			Assert.Equal(1, status.SalesCount);
			Assert.Equal(211d, status.SalesSum);
			Assert.Equal(422d, status.SalesSumTotal);
			Assert.Equal(111d, status.CashPaymentSum);
			Assert.Equal(100d, status.NonCashPaymentsSum);
			// Documents run: open 1, cheque 2, Z-report 3, open 4, cheque 5. All five are counted
			// as buffered.
			Assert.Equal(5, status.OfdDocumentNumber);
			Assert.Equal(5, status.OfdBufferedDocuments);
		}

		[Fact]
		public void StatusCountsAReceiptCancelledByTheNextCheque()
		{
			var driver = Opened();
			var unpaid = new ChequeTask { CashierName = Cashier, Sales = { Sale("Кофе", 120m, 1m, 20m) }, CashPayment = 50m };
			// Paying 50 for a 120 cheque fails with code 32 and leaves the receipt unfinished.
			Assert.Equal(32, Assert.Throws<DeviceException>(() => Do(driver, unpaid)).Code);

			var next = Do(driver, new ChequeTask { CashierName = Cashier, Sales = { Sale("Хлеб", 45.50m, 2m, 10m) }, CashPayment = 91m });

			// The unfinished receipt is cancelled rather than numbered, so the next cheque is
			// still document 2.
			Assert.Equal(2, next.DocumentNumber);
			var status = Status(driver, CashRegisterStatusField.CancelCount, CashRegisterStatusField.CancelSum, CashRegisterStatusField.SalesCount);
			Assert.Equal(1, status.CancelCount);
			Assert.Equal(120d, status.CancelSum);
			Assert.Equal(1, status.SalesCount);
		}

		[Fact]
		public void HeaderLinesRoundTripAndHeadTheNextReceipt()
		{
			var driver = Opened();
			var lines = new Dictionary<string, string> { { "0", "ООО Ромашка" }, { "1", "г. Москва, ул. Ленина 1" } };

			driver.DirectIo(new DirectIoTask { CommandCode = "SetHeaderLines", Parameters = lines }, null, null);
			// GetHeaderLines fills in a value for each key it is given; the keys are the line
			// indexes.
			var read = driver.DirectIo(new DirectIoTask { CommandCode = "GetHeaderLines", Parameters = lines.ToDictionary(line => line.Key, line => "") }, null, null);
			SparkRegister.ClearTape();
			Do(driver, CoffeeAndBread());

			Assert.Equal(lines, read.Parameters);
			// The stored header lines come before the cheque title on the next receipt.
			Assert.Equal(new[] { "ООО Ромашка", "г. Москва, ул. Ленина 1", "КАССОВЫЙ ЧЕК" }, SparkRegister.Tape.Take(3));
		}

		[Fact]
		public void SetHeaderLinesWithABadLineKeyWritesNothing()
		{
			var driver = PluginHost.Started();
			var lines = new Dictionary<string, string> { { "2", "Касса 2" }, { "10", "Лишняя" } };

			var error = Assert.Throws<DeviceException>(() => driver.DirectIo(new DirectIoTask { CommandCode = "SetHeaderLines", Parameters = lines }, null, null));

			// Key "10" is refused with the formatted invalid-line message.
			Assert.Equal(string.Format(Spark115Resources.Error_InvalidLineNumberFormat, "10"), error.Message);
			var read = driver.DirectIo(new DirectIoTask { CommandCode = "GetHeaderLines", Parameters = new Dictionary<string, string> { { "2", "" } } }, null, null);
			// Line "2" stays empty, so the keys are checked before anything is written.
			Assert.Equal("", read.Parameters["2"]);
		}

		[Fact]
		public void FiscalTagsOfASaleHoldItsTotalSignAndItems()
		{
			var driver = Opened();
			var cheque = Do(driver, CoffeeAndBread());

			var document = Tags(driver, cheque.DocumentNumber.Value);

			Assert.Equal(3, document.Tag);
			Assert.Equal("1", Tag(document, 1054));
			// 211.00 appears as "21100", in hundredths.
			Assert.Equal("21100", Tag(document, 1020));
			Assert.Equal(FnNumber, Tag(document, 1041));
			Assert.Matches("^[0-9A-F]{12}$", Tag(document, 1077));
			var dateTime = DateTime.ParseExact(Tag(document, 1012), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			Assert.InRange(dateTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
			// Each item tag 1059 holds its name in child tag 1030, in sale order.
			Assert.Equal(new[] { "Кофе", "Хлеб" }, document.Tags.Where(tag => tag.Code == 1059).Select(item => item.ChildTags.Single(tag => tag.Code == 1030).Value));
		}

		[Fact]
		public void FiscalTagsHoldTheAdditionalUserData()
		{
			var driver = Opened();
			var task = CoffeeAndBread();
			task.FillAdditionalUserData = true;
			task.DepartmentCode = "12";

			var cheque = Do(driver, task);

			var userData = Tags(driver, cheque.DocumentNumber.Value).Tags.Single(tag => tag.Code == 1084);
			// The 1084 user data holds the pair that is also printed as one line on the tape.
			Assert.Equal(new[] { (1085, "#57@"), (1086, "#1203@") }, userData.ChildTags.Select(tag => (tag.Code, tag.Value)));
			Assert.Contains(Line("#57@", "#1203@"), SparkRegister.Tape);
		}

		[Fact]
		public void ReloadDriverKeepsTheDriverRunningOnTheSameRegister()
		{
			var driver = Opened();
			Do(driver, CoffeeAndBread());

			// Reloading keeps the driver running and keeps the register's shift, document number
			// and cash.
			driver.DirectIo(new DirectIoTask { CashierName = Cashier, CommandCode = "ReloadDriver" }, null, null);

			Assert.Equal(State.Running, driver.GetDeviceInfo().State);
			var data = driver.GetCashRegisterData();
			Assert.Equal((1, 2, 111m), (data.Session, data.DocumentNumber, data.CashSum));
			// Numbering continues from the reloaded state.
			Assert.Equal(3, Do(driver, CoffeeAndBread()).DocumentNumber);
		}

		[Fact]
		public void ChequeWithoutAnOpenShiftIsRefusedAndNotCounted()
		{
			var driver = PluginHost.Started();

			// A cheque without an open shift fails with code 41.
			var error = Assert.Throws<DeviceException>(() => Do(driver, CoffeeAndBread()));

			Assert.Equal(41, error.Code);
			var status = Status(driver, CashRegisterStatusField.SalesCount, CashRegisterStatusField.CancelCount, CashRegisterStatusField.OfdDocumentNumber);
			// The refused cheque counts as neither a sale nor a cancellation and gets no document
			// number.
			Assert.Equal((0, 0, 0), (status.SalesCount, status.CancelCount, status.OfdDocumentNumber));
			// No ClearTape is called here, so this also relies on a plain start leaving the tape
			// empty.
			Assert.Empty(SparkRegister.Tape);
		}

		[Fact]
		public void ChequeRoundsItsTotalAndPrintsCustomerRequisitesAndTheDiscount()
		{
			var driver = Opened();
			SparkRegister.ClearTape();
			var pizza = Sale("Пицца", 100m, 1m, 20m);
			pizza.DiscountSum = 2m;
			var task = new ChequeTask
			{
				CashierName = Cashier, Sales = { pizza }, DiscountSum = 3m, RoundSum = 0.30m, CashPayment = 100m,
				OfdEmail = "guest@example.ru", CustomerDetailsInfo = new CustomerDetailsInfo { Name = "ООО Ромашка", Code = "7701234567" }
			};

			var result = Do(driver, task);

			// Only the 0.30 rounding comes off the 100.00 total: 99.70 is due, and cash 100 gives
			// 0.30 change, so the drawer keeps 99.70.
			Assert.Equal(99.70m, result.CashSum);
			AssertBlock(Line("СКИДКА", "0.30"), Line("ИТОГ", "99.70"), Line("НАЛИЧНЫМИ", "100.00"), Line("СДАЧА", "0.30"));
			AssertBlock(Line("КАССИР", Cashier), Line("АДРЕС ПОКУПАТЕЛЯ", "guest@example.ru"),
				Line("ПОКУПАТЕЛЬ", "ООО Ромашка"), Line("ИНН ПОКУПАТЕЛЯ", "7701234567"));
			// The cheque's and the item's discounts (3.00 + 2.00) printed before the rounding.
			AssertBlock(Line("НДС 20%", "16.67"), Line("Скидка", "5.00"), Line("СКИДКА", "0.30"));
		}

		[Fact]
		public void ChequeTakesOtherPaymentTypesAndPrintsTextsAfterThem()
		{
			var driver = Opened();
			SparkRegister.ClearTape();
			var task = new ChequeTask
			{
				CashierName = Cashier, Sales = { Sale("Банкет", 1000m, 1m, 20m) },
				CardPayments = { new ChequePayment { Sum = 150m, PaymentRegisterId = "3" } },
				PrepaymentSum = 400m, CreditSum = 300m, ConsiderationSum = 100m, CashPayment = 100m,
				TextBeforeCheque = new Document(new XElement("doc", new XElement("f0", "Бронь №12"))),
				TextAfterCheque = new Document(new XElement("doc", new XElement("f0", "Спасибо!")))
			};

			// Card 150 + advance 400 + credit 300 + consideration 100 + cash 100 = 1050 against a
			// total of 1000, so 50 change; the drawer keeps 100 - 50 = 50.
			var result = Do(driver, task);

			Assert.Equal(50m, result.CashSum);
			// A card payment with PaymentRegisterId "3" prints that id after the label. The before
			// and after texts print after the payments and before the change.
			AssertBlock(Line("ИТОГ", "1000.00"), Line("БЕЗНАЛИЧНЫМИ 3", "150.00"), Line("АВАНС", "400.00"), Line("КРЕДИТ", "300.00"),
				Line("ВСТРЕЧНОЕ ПРЕДОСТАВЛЕНИЕ", "100.00"), Line("НАЛИЧНЫМИ", "100.00"), "Бронь №12", "Спасибо!", Line("СДАЧА", "50.00"));
			// Only the card payment counts as non-cash; advance, credit and consideration do not.
			Assert.Equal(150d, Status(driver, CashRegisterStatusField.NonCashPaymentsSum).NonCashPaymentsSum);
		}

		/// <summary>
		/// Starts a driver and opens shift 1 with opening report document 1; most tests count
		/// documents on from here.
		/// </summary>
		private static ICashRegister Opened()
		{
			var driver = PluginHost.Started();
			driver.DoOpenSession(new OpenSessionTask { CashierName = Cashier }, null, null);
			return driver;
		}

		/// <summary>
		/// 120.00 at 20% and 2 x 45.50 at 10% (211.00), paid 100.00 by card and 150.00 in cash.
		/// </summary>
		private static ChequeTask CoffeeAndBread() => new ChequeTask
		{
			CashierName = Cashier, OrderNumber = 57, TableNumber = 4,
			Sales = { Sale("Кофе", 120m, 1m, 20m), Sale("Хлеб", 45.50m, 2m, 10m) },
			CardPayments = { new ChequePayment { Sum = 100m, IsDefaultNonCash = true } }, CashPayment = 150m
		};

		/// <summary>
		/// The sum is price times amount, e.g. 45.50 x 2 = 91; every sale built here is taxable.
		/// </summary>
		private static ChequeSale Sale(string name, decimal price, decimal amount, decimal vat) =>
			new ChequeSale { Name = name, Price = price, Amount = amount, Sum = price * amount, Vat = vat, IsTaxable = true };

		/// <summary>
		/// Passes PluginHost.Operations so the driver can write fiscal data onto orders.
		/// </summary>
		private static CashRegisterResult Do(ICashRegister driver, ChequeTask task) =>
			driver.DoCheque(task, null, null, PluginHost.Operations);

		private static CashRegisterStatus Status(ICashRegister driver, params CashRegisterStatusField[] fields) =>
			driver.GetCashRegisterStatus(new GetCashRegisterStatusTask { CashierName = Cashier, StatusFields = fields.ToList() });

		/// <summary>
		/// The cast throws if the driver does not implement IFfdCashRegister; the document is
		/// looked up by its FD number.
		/// </summary>
		private static FiscalTagsResult Tags(ICashRegister driver, int fdNumber) =>
			((IFfdCashRegister)driver).GetDocumentFiscalTags(new GetFiscalTagsTask(fdNumber, Guid.NewGuid(), Cashier, Guid.Empty, null), null);

		/// <summary>
		/// Single throws if the tag is missing or appears more than once at the top level.
		/// </summary>
		private static string Tag(FiscalTagsResult document, int code) => document.Tags.Single(tag => tag.Code == code).Value;

		/// <summary>
		/// The label on the left and the value on the right of a 42-character tape line.
		/// </summary>
		private static string Line(string left, string right) =>
			left + new string(' ', Math.Max(1, 42 - left.Length - right.Length)) + right;

		/// <summary>
		/// The lines follow one another on the tape.
		/// </summary>
		private static void AssertBlock(params string[] lines)
		{
			// IndexOf finds the first occurrence, so when the first line repeats, only the block
			// after its first appearance is checked.
			var tape = SparkRegister.Tape.ToList();
			Assert.Contains(lines[0], tape);
			Assert.Equal(lines, tape.Skip(tape.IndexOf(lines[0])).Take(lines.Length));
		}
	}
}
