// Stand-in for the register's COM driver and the register itself (a device, not rebuilt, emulated); this
// file is the register, which the driver stand-in (FPSparkClass) drives. One register per process, shared by
// every driver object; it keeps the shift, the open receipt, counters, cash, the drawer, header lines,
// settings, the documents of its fiscal storage and the printed tape, all computed from the calls.
// SparkRegister is the stand-in's own surface for the example host and the tests; the tape is also appended
// to the file named by the environment variable SPARK_TAPE_FILE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UDSPARKLib
{
	public static class SparkRegister
	{
		internal static readonly object Sync = new object();

		/// <summary>
		/// The whole register, its fiscal storage included, lives in process memory in this stub,
		/// so its documents, counters and cash are lost when the process ends or Reset replaces it;
		/// a real fiscal storage keeps every document it has made and cannot be wiped.
		/// </summary>
		private static SparkDevice device = new SparkDevice();

		internal static SparkDevice Device => device;

		/// <summary>
		/// The lines printed so far (a copy).
		/// </summary>
		public static IReadOnlyList<string> Tape
		{
			get
			{
				lock (Sync)
				{
					return device.TapeLines.ToArray();
				}
			}
		}

		/// <summary>
		/// Whether the paper is near its end (the register's paper sensor).
		/// </summary>
		public static bool PaperNearEnd
		{
			get
			{
				lock (Sync)
				{
					return device.PaperNearEnd;
				}
			}
			set
			{
				lock (Sync)
				{
					device.PaperNearEnd = value;
				}
			}
		}

		public static void ClearTape()
		{
			lock (Sync)
			{
				device.TapeLines.Clear();
			}
		}

		/// <summary>
		/// Someone pushes the cash drawer shut.
		/// </summary>
		public static void CloseDrawer()
		{
			lock (Sync)
			{
				device.DrawerOpen = false;
			}
		}

		/// <summary>
		/// Returns the register to a fresh state: no shift, no documents, zero counters and cash, no header
		/// lines, default settings, drawer shut, paper fine, empty tape.
		/// </summary>
		public static void Reset()
		{
			lock (Sync)
			{
				device = new SparkDevice();
			}
		}
	}

	internal sealed class SparkDeviceError : Exception
	{
		public SparkDeviceError(int code) : base(SparkErrors.Comment(code))
		{
			Code = code;
		}

		public int Code { get; }
	}

	/// <summary>
	/// The register's extended error codes.
	/// </summary>
	internal static class SparkErrors
	{
		public const int None = 0;
		public const int InvalidParameter = 30;
		public const int NoDocumentOpen = 31;
		public const int PaymentBelowTotal = 32;
		public const int NotEnoughCash = 33;
		public const int ReceiptAtPaymentStage = 34;
		public const int NonCashAboveTotal = 35;
		public const int UnknownCommand = 36;
		public const int ReceiptWithoutItems = 37;
		public const int ShiftNotOpened = 41;
		public const int ShiftClosed = 43;
		public const int NoCashier = 46;
		public const int ShiftAlreadyOpened = 68;
		public const int ShiftExpired = 86;
		public const int ReceiptOpenAtItems = 91;
		public const int ReceiptOpenAtPayments = 92;
		public const int FreeDocumentOpen = 94;

		private static readonly Dictionary<int, string> Comments = new Dictionary<int, string>
		{
			{ None, "No error" },
			{ InvalidParameter, "Invalid parameter" },
			{ NoDocumentOpen, "No document is open" },
			{ PaymentBelowTotal, "The payments are below the receipt total" },
			{ NotEnoughCash, "Not enough cash in the drawer" },
			{ ReceiptAtPaymentStage, "The receipt is at the payment stage" },
			{ NonCashAboveTotal, "The non-cash payments exceed the receipt total" },
			{ UnknownCommand, "Unknown command" },
			{ ReceiptWithoutItems, "The receipt has no items" },
			{ ShiftNotOpened, "The shift is not open" },
			{ ShiftClosed, "The shift is closed" },
			{ NoCashier, "No such cashier" },
			{ ShiftAlreadyOpened, "The shift is already open" },
			{ ShiftExpired, "The shift has been open for over 24 hours" },
			{ ReceiptOpenAtItems, "A receipt is open (items)" },
			{ ReceiptOpenAtPayments, "A receipt is open (payments)" },
			{ FreeDocumentOpen, "A non-fiscal document is open" }
		};

		public static string Comment(int code)
		{
			return Comments.TryGetValue(code, out var comment) ? comment : "Unknown error " + code;
		}
	}

	internal sealed class SparkDevice
	{
		/// <summary>
		/// Fixed identity: every emulated register prints and reports these same taxpayer,
		/// registration, serial and fiscal storage numbers, whereas a real register reports the
		/// ones it was registered with.
		/// </summary>
		internal const string TaxpayerNumber = "770123456703";
		internal const string RegistrationNumber = "0000000001012345";
		internal const string SerialNumber = "00000000421701";
		internal const string FnNumber = "9999078900004217";
		internal const int LineWidth = 42;

		private const string Cut = "[CUT]";
		private const int HeaderLineCount = 10;
		private const int OrderLabelDescriptor = 42;
		private const int TableLabelDescriptor = 81;
		private const int CashPayment = 8;
		private const byte ElectronicOnlyBit = 0x20;
		private const int DrawerOpenBit = 0x01;
		private const int PaperNearEndBit = 0x08;
		private const char WideMarker = '\u007F';

		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		private static readonly Encoding DeviceText = Encoding.GetEncoding(866);
		private static readonly Encoding DriverText = Encoding.GetEncoding(1251);

		/// <summary>
		/// The register's requisite numbers (AddReq) and the tags they are kept under.
		/// </summary>
		private static readonly Dictionary<int, int> RequisiteTags = new Dictionary<int, int>
		{
			{ 16, 1008 },
			{ 19, 1203 },
			{ 20, 1227 },
			{ 21, 1228 }
		};

		private static readonly Dictionary<int, string> RequisiteLabels = new Dictionary<int, string>
		{
			{ 1008, "АДРЕС ПОКУПАТЕЛЯ" },
			{ 1203, "ИНН КАССИРА" },
			{ 1227, "ПОКУПАТЕЛЬ" },
			{ 1228, "ИНН ПОКУПАТЕЛЯ" }
		};

		private static readonly string[] TaxSystemNames = { "ОСН", "УСН ДОХОД", "УСН ДОХОД-РАСХОД", "ЕСХН", "ПСН", "ЕНВД" };

		/// <summary>
		/// Tag 1055 bits of the taxation systems 0 to 5.
		/// </summary>
		private static readonly int[] TaxSystemBits = { 1, 2, 4, 16, 32, 8 };

		private static readonly string[] VatLabels = { "БЕЗ НДС", "НДС 20%", "НДС 10%", "НДС 0%", "НДС 20/120", "НДС 10/110" };

		private static readonly int[] VatPercents = { 0, 20, 10, 0, 20, 10 };

		/// <summary>
		/// Tag 1199 codes of the tax ids 0 to 5.
		/// </summary>
		private static readonly int[] VatCodes = { 6, 1, 2, 5, 3, 4 };

		private static readonly string[] PaymentLabels =
		{
			"", "БЕЗНАЛИЧНЫМИ", "БЕЗНАЛИЧНЫМИ 2", "БЕЗНАЛИЧНЫМИ 3", "БЕЗНАЛИЧНЫМИ 4", "АВАНС",
			"ВСТРЕЧНОЕ ПРЕДОСТАВЛЕНИЕ", "КРЕДИТ", "НАЛИЧНЫМИ"
		};

		internal readonly List<string> TapeLines = new List<string>();
		/// <summary>
		/// The paper sensor in this stub is only a flag that SparkRegister.PaperNearEnd sets, and
		/// no paper is ever used up; on a real register the sensor follows the roll in the printer.
		/// </summary>
		internal bool PaperNearEnd;
		internal bool DrawerOpen;

		private readonly string[] headerLines = Enumerable.Repeat(string.Empty, HeaderLineCount).ToArray();
		private readonly Dictionary<int, string> labels = new Dictionary<int, string>
		{
			{ OrderLabelDescriptor, string.Empty },
			{ TableLabelDescriptor, string.Empty }
		};

		private int posNumber;
		private int taxSystem;
		private byte printMode;
		private string offeredCashierType;
		private string offeredCashierSerial;
		private string offeredCashierName;
		private string cashierType = "00";
		private string cashierName = string.Empty;

		private bool shiftOpen;
		private DateTime shiftOpenedAt;
		private int session;
		private int receiptsInShift;
		private ShiftCounters shift = new ShiftCounters();
		private long cash;
		private long salesTotal;
		private long refundsTotal;
		private int nonFiscalTotal;

		private readonly List<FiscalDocument> documents = new List<FiscalDocument>();
		private FiscalDocument readDocument;
		private int readIndex;

		private Receipt receipt;
		private List<string> freeDocument;
		private readonly List<KeyValuePair<int, string>> pendingRequisites = new List<KeyValuePair<int, string>>();

		private string serviceReply = string.Empty;

		/// <summary>
		/// Documents, reports and service replies take their time from the computer's clock, cut to
		/// whole seconds, while a real register stamps them with its own clock.
		/// </summary>
		private static DateTime Now
		{
			get
			{
				var now = DateTime.Now;
				return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
			}
		}

		private bool ShiftExpired => shiftOpen && Now - shiftOpenedAt > TimeSpan.FromHours(24);

		private int LastDocumentNumber => documents.Count;

		#region Settings, cashier, descriptors

		public void SetPosNumber(int number)
		{
			if (number < 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			posNumber = number;
		}

		public void SetTaxSystem(int number)
		{
			if (number < 0 || number >= TaxSystemNames.Length)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			taxSystem = number;
		}

		public void OfferCashier(string type, string serial, string name)
		{
			if (string.IsNullOrEmpty(serial))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			offeredCashierType = type ?? string.Empty;
			offeredCashierSerial = serial;
			offeredCashierName = name ?? string.Empty;
		}

		public void RegisterCashier(string serial)
		{
			if (offeredCashierSerial == null || offeredCashierSerial != serial)
			{
				throw new SparkDeviceError(SparkErrors.NoCashier);
			}

			cashierType = offeredCashierType;
			cashierName = offeredCashierName;
		}

		public void SetLabel(int descriptor, string value)
		{
			if (!labels.ContainsKey(descriptor))
			{
				throw new SparkDeviceError(SparkErrors.UnknownCommand);
			}

			labels[descriptor] = value ?? string.Empty;
		}

		#endregion

		#region Service commands (descriptors -103 and -102)

		public string ServiceReply => serviceReply;

		/// <summary>
		/// A read command; its reply is kept for GetTextDeviceInfo(-103).
		/// </summary>
		public void ServiceRead(string command)
		{
			serviceReply = string.Empty;
			command = command ?? string.Empty;

			if (command == "Se")
			{
				serviceReply = StatusReply();
			}
			else if (command == "Sh")
			{
				serviceReply = ShiftReply();
			}
			else if (command == "S3")
			{
				serviceReply = SettingsReply();
			}
			else if (command.StartsWith("Suk", StringComparison.Ordinal))
			{
				serviceReply = OpenDocumentForReading(command.Substring(3));
			}
			else if (command == "Sul")
			{
				serviceReply = NextDocumentTag();
			}
			else if (command.StartsWith("SK", StringComparison.Ordinal))
			{
				var line = HeaderLineNumber(command.Substring(2), true);
				serviceReply = "SK" + line + headerLines[line];
			}
			else if (command.StartsWith("PH", StringComparison.Ordinal))
			{
				var line = HeaderLineNumber(command.Substring(2), false);
				headerLines[line] = command.Substring(3);
				serviceReply = "PH" + line;
			}
			else
			{
				throw new SparkDeviceError(SparkErrors.UnknownCommand);
			}
		}

		/// <summary>
		/// A write command: "PJ03" + hex byte sets the print mode byte; "Su" + 2 characters + tag 1084 + its
		/// children (tag, length, data) adds the user requisite to the open receipt.
		/// </summary>
		public void ServiceWrite(string command)
		{
			command = command ?? string.Empty;

			if (command.StartsWith("PJ", StringComparison.Ordinal))
			{
				if (command.Length != 6 || command.Substring(2, 2) != "03" ||
					!byte.TryParse(command.Substring(4, 2), NumberStyles.HexNumber, Inv, out var mode))
				{
					throw new SparkDeviceError(SparkErrors.InvalidParameter);
				}

				printMode = mode;
			}
			else if (command.StartsWith("Su", StringComparison.Ordinal))
			{
				AddUserRequisite(command.Substring(2));
			}
			else
			{
				throw new SparkDeviceError(SparkErrors.UnknownCommand);
			}
		}

		private static int HeaderLineNumber(string text, bool alone)
		{
			if (text.Length == 0 || !char.IsDigit(text[0]) || text[0] > '9' || (alone && text.Length != 1))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			return text[0] - '0';
		}

		private char ShiftChar()
		{
			return !shiftOpen ? '0' : ShiftExpired ? '2' : '1';
		}

		private int DocumentState()
		{
			if (receipt != null)
			{
				return receipt.PaymentStage ? 2 : 1;
			}

			return freeDocument != null ? 3 : 0;
		}

		/// <summary>
		/// Shift char, "Se", document state, receipt type, last FD, printer status, clock (25 characters).
		/// </summary>
		private string StatusReply()
		{
			var printer = (PaperNearEnd ? PaperNearEndBit : 0) | (DrawerOpen ? DrawerOpenBit : 0);
			return ShiftChar() + "Se" +
				Nibbles.FromNumber(DocumentState(), 1) +
				Nibbles.FromNumber(receipt?.Type ?? 0, 1) +
				Nibbles.FromNumber(LastDocumentNumber, 4) +
				Nibbles.FromNumber(printer, 1) +
				Nibbles.FromNumber(Tlv.ClockSeconds(Now), 4);
		}

		/// <summary>
		/// Shift char, "Sh", then the shift's counters (95 characters); the cancelled count at 79, the
		/// cancelled sum's high part at 83 and low part at 87.
		/// </summary>
		private string ShiftReply()
		{
			return ShiftChar() + "Sh" +
				Nibbles.FromNumber(session, 4) +
				Nibbles.FromNumber(receiptsInShift, 4) +
				Nibbles.FromNumber(shift.SalesCount, 4) +
				Nibbles.FromNumber(shift.SalesSum, 4) +
				Nibbles.FromNumber(shift.RefundsCount, 4) +
				Nibbles.FromNumber(shift.RefundsSum, 4) +
				Nibbles.FromNumber(shift.CashInSum, 4) +
				Nibbles.FromNumber(shift.CashOutSum, 4) +
				Nibbles.FromNumber(cash, 4) +
				Nibbles.FromNumber(shift.NonFiscalCount, 2) +
				Nibbles.FromNumber(shift.CancelCount, 2) +
				Nibbles.FromNumber(shift.CancelSum >> 32, 2) +
				Nibbles.FromNumber(shift.CancelSum & 0xFFFFFFFFL, 4);
		}

		/// <summary>
		/// Shift char, "S3", then 13 setting bytes in hex: POS number, taxation system, line width, 9 zero
		/// bytes, and the print mode byte at 27 (29 characters).
		/// </summary>
		private string SettingsReply()
		{
			var bytes = new byte[13];
			bytes[0] = (byte)(posNumber & 0xFF);
			bytes[1] = (byte)taxSystem;
			bytes[2] = LineWidth;
			bytes[12] = printMode;
			return ShiftChar() + "S3" + string.Concat(bytes.Select(b => b.ToString("X2", Inv)));
		}

		/// <summary>
		/// "Suk" + FD number, document type, tag count and length of the tags (4, 2, 2 and 2 nibble bytes);
		/// "Suk" alone when there is no such document.
		/// </summary>
		private string OpenDocumentForReading(string number)
		{
			if (number.Length != 8)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var fd = Nibbles.ToNumber(number);
			readDocument = fd >= 1 && fd <= documents.Count ? documents[(int)fd - 1] : null;
			readIndex = 0;
			if (readDocument == null)
			{
				return "Suk";
			}

			return "Suk" +
				Nibbles.FromNumber(readDocument.Number, 4) +
				Nibbles.FromNumber(readDocument.Type, 2) +
				Nibbles.FromNumber(readDocument.Tags.Count, 2) +
				Nibbles.FromNumber(readDocument.Length, 2);
		}

		/// <summary>
		/// "Sul" + FD number (4 nibble bytes) + the next tag (number, length, data); "Sul" alone after the
		/// last one.
		/// </summary>
		private string NextDocumentTag()
		{
			if (readDocument == null || readIndex >= readDocument.Tags.Count)
			{
				return "Sul";
			}

			return "Sul" + Nibbles.FromNumber(readDocument.Number, 4) + Nibbles.FromBytes(readDocument.Tags[readIndex++]);
		}

		private void AddUserRequisite(string body)
		{
			var current = RequireReceipt();
			// Two characters, then tag 1084 without a length, then its children.
			if (body.Length < 6 || Nibbles.ToNumber(body.Substring(2, 4)) != 1084)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var children = new List<byte[]>();
			var texts = new List<string>();
			var i = 6;
			while (i < body.Length)
			{
				if (i + 8 > body.Length)
				{
					throw new SparkDeviceError(SparkErrors.InvalidParameter);
				}

				var tag = (int)Nibbles.ToNumber(body.Substring(i, 4));
				var length = (int)Nibbles.ToNumber(body.Substring(i + 4, 4));
				if (i + 8 + 2 * length > body.Length)
				{
					throw new SparkDeviceError(SparkErrors.InvalidParameter);
				}

				var data = Nibbles.ToBytes(body.Substring(i + 8, 2 * length));
				children.Add(Tlv.Raw(tag, data));
				texts.Add(Tlv.DecodeText(data));
				i += 8 + 2 * length;
			}

			if (children.Count == 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			current.UserRequisite = Tlv.Container(1084, children);
			current.UserRequisiteLine = texts.Count == 2 ? Justify(texts[0], texts[1]) : string.Join(" ", texts);
		}

		#endregion

		#region Info registers

		/// <summary>
		/// Registration info (114 characters): cashier code 0-1, total income 3-18, fiscal documents 20-26,
		/// print mode 27-28, session 29-32, non-fiscal documents 34-41, FD number 43-50, taxpayer number
		/// 52-63, registration number 65-84, serial number 86-99, time HHMMSS 101-106, date DDMMYY 108-113.
		/// </summary>
		public string RegistrationInfo()
		{
			var now = Now;
			return Fit(cashierType, 2) + " " +
				Digits(salesTotal, 16) + " " +
				Digits(documents.Count, 7) +
				printMode.ToString("X2", Inv) +
				Digits(session, 4) + " " +
				Digits(nonFiscalTotal, 8) + " " +
				Digits(LastDocumentNumber, 8) + " " +
				Fit(TaxpayerNumber, 12) + " " +
				Fit(RegistrationNumber, 20) + " " +
				Fit(SerialNumber, 14) + " " +
				now.ToString("HHmmss", Inv) + " " +
				now.ToString("ddMMyy", Inv);
		}

		public string InfoRegister(int number)
		{
			long value;
			switch (number)
			{
				case 10:
					value = LastDocumentNumber;
					break;
				case 15:
					// No OFD is connected, so every document of the fiscal storage is still unsent.
					value = documents.Count;
					break;
				case 21:
				case 22:
				case 23:
				case 24:
				case 25:
				case 26:
				case 27:
					value = shift.Payments[number - 20];
					break;
				case 28:
					value = cash;
					break;
				case 29:
					value = shift.SalesCount;
					break;
				case 30:
					value = shift.SalesSum;
					break;
				case 31:
					value = shift.RefundsCount;
					break;
				case 32:
					value = shift.RefundsSum;
					break;
				case 33:
					value = receipt?.Items.Count ?? 0;
					break;
				case 34:
					value = receipt?.Total ?? 0;
					break;
				case 38:
					value = salesTotal;
					break;
				case 39:
					value = refundsTotal;
					break;
				default:
					throw new SparkDeviceError(SparkErrors.UnknownCommand);
			}

			return value.ToString(Inv);
		}

		private static string Digits(long value, int width)
		{
			var limit = 1L;
			for (var i = 0; i < width && i < 18; i++)
			{
				limit *= 10;
			}

			return (value % limit).ToString("D" + width, Inv);
		}

		private static string Fit(string value, int width)
		{
			return value.Length > width ? value.Substring(0, width) : value.PadRight(width);
		}

		#endregion

		#region Shift

		public int ShiftStatus()
		{
			return !shiftOpen ? -2 : ShiftExpired ? -4 : -3;
		}

		public void OpenShift(int number)
		{
			CheckNoDocumentOpen();
			if (shiftOpen)
			{
				throw new SparkDeviceError(SparkErrors.ShiftAlreadyOpened);
			}

			if (number < 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var now = Now;
			posNumber = number;
			session++;
			shiftOpen = true;
			shiftOpenedAt = now;
			receiptsInShift = 0;
			shift = new ShiftCounters();

			var tags = DocumentHeadTags(now);
			tags.AddRange(TakePendingRequisites().Select(r => Tlv.Text(r.Key, r.Value)));
			var document = AddDocument(FiscalDocument.ShiftOpenReport, tags);

			var lines = new List<string> { "ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Justify("СМЕНА №", session) };
			lines.AddRange(CashierLines(tags));
			lines.AddRange(FiscalFooter(now, document));
			Print(lines);
		}

		public void CloseShift()
		{
			CheckNoDocumentOpen();
			if (!shiftOpen)
			{
				throw new SparkDeviceError(SparkErrors.ShiftClosed);
			}

			var now = Now;
			var unsent = documents.Count;
			var tags = DocumentHeadTags(now);
			tags.Add(Tlv.Number(1097, unsent, 4));
			tags.AddRange(TakePendingRequisites().Select(r => Tlv.Text(r.Key, r.Value)));
			var document = AddDocument(FiscalDocument.ShiftCloseReport, tags);

			var lines = new List<string> { "ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", Justify("СМЕНА №", session) };
			lines.AddRange(CounterLines());
			lines.Add(Justify("НЕПЕРЕДАННЫХ ФД", unsent));
			lines.AddRange(CashierLines(tags));
			lines.AddRange(FiscalFooter(now, document));
			Print(lines);

			shiftOpen = false;
			shift = new ShiftCounters();
			cash = 0;
		}

		public void XReport()
		{
			CheckNoDocumentOpen();
			var lines = new List<string>
			{
				"X-ОТЧЕТ",
				Justify("СМЕНА №", session),
				Justify("СМЕНА", shiftOpen ? "ОТКРЫТА" : "ЗАКРЫТА"),
				Justify("ДАТА", Now.ToString("dd.MM.yy HH:mm", Inv))
			};
			lines.AddRange(CounterLines());
			lines.Add(Cut);
			Print(lines);
			CountNonFiscal();
		}

		#endregion

		#region Receipt

		public void StartReceipt(int type)
		{
			if (type != 1 && type != 2)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			CheckNoDocumentOpen();
			CheckShiftUsable();
			receipt = new Receipt(type);
			receipt.Requisites.AddRange(TakePendingRequisites());
		}

		public void ExtraDocData(string orderNumber, string tableNumber)
		{
			var current = RequireReceipt();
			if (!string.IsNullOrWhiteSpace(orderNumber))
			{
				current.Lines.Add(labels[OrderLabelDescriptor] + orderNumber.Trim());
			}

			if (!string.IsNullOrWhiteSpace(tableNumber))
			{
				current.Lines.Add(labels[TableLabelDescriptor] + tableNumber.Trim());
			}
		}

		public void AddRequisite(int number, string value)
		{
			if (!RequisiteTags.TryGetValue(number, out var tag) || string.IsNullOrEmpty(value))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var target = receipt?.Requisites ?? pendingRequisites;
			target.RemoveAll(r => r.Key == tag);
			target.Add(new KeyValuePair<int, string>(tag, value));
		}

		public void AddAgent(int type, string name, string phone, string taxpayerId)
		{
			var current = RequireItemStage();
			if (type < 1 || type > 7)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			current.NextAgent = new Agent(type, name ?? string.Empty, phone ?? string.Empty, taxpayerId ?? string.Empty);
		}

		public void AddItem(int quantity, int price, string name, int taxId, int itemCategory, int transferType)
		{
			var current = RequireItemStage();
			if (quantity <= 0 || price < 0 || taxId < 0 || taxId >= VatLabels.Length ||
				(itemCategory != -1 && (itemCategory < 1 || itemCategory > 255)) ||
				(transferType != -1 && (transferType < 1 || transferType > 7)))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var sum = (long)Math.Round((decimal)quantity * price / 1000m, MidpointRounding.AwayFromZero);
			var item = new Item(name ?? string.Empty, quantity, price, sum, taxId,
				itemCategory == -1 ? 1 : itemCategory, transferType == -1 ? 4 : transferType, current.NextAgent);
			current.NextAgent = null;
			current.Items.Add(item);
			current.Total += sum;

			current.Lines.Add(item.Name);
			current.Lines.Add(Justify(Quantity(quantity) + " X " + Money(price), Money(sum)));
			current.Lines.Add(taxId == 0 ? VatLabels[0] : Justify(VatLabels[taxId], Money(Vat(sum, taxId))));
			if (item.Agent != null)
			{
				AddIfAny(current.Lines, "ПОСТАВЩИК: ", item.Agent.Name);
				AddIfAny(current.Lines, "ТЕЛ. ПОСТАВЩИКА: ", item.Agent.Phone);
				AddIfAny(current.Lines, "ИНН ПОСТАВЩИКА: ", item.Agent.TaxpayerId.Trim());
			}
		}

		public void Correction(int sum)
		{
			var current = RequireItemStage();
			if (current.Total + sum < 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			current.Total += sum;
			if (sum != 0)
			{
				current.Lines.Add(Justify(sum < 0 ? "СКИДКА" : "НАДБАВКА", Money(Math.Abs((long)sum))));
			}
		}

		public void AddPayment(int type, string sumText)
		{
			var current = RequireReceipt();
			var sum = ParseSum(sumText);
			if (type < 1 || type > CashPayment || sum < 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			StartPayments(current);
			current.Payments[type] += sum;
			if (sum > 0)
			{
				current.Lines.Add(Justify(PaymentLabels[type], Money(sum)));
			}
		}

		public void CloseReceipt()
		{
			var current = RequireReceipt();
			if (current.Items.Count == 0)
			{
				throw new SparkDeviceError(SparkErrors.ReceiptWithoutItems);
			}

			var paid = current.Payments.Sum();
			var cashPaid = current.Payments[CashPayment];
			if (paid < current.Total)
			{
				throw new SparkDeviceError(SparkErrors.PaymentBelowTotal);
			}

			if (paid - cashPaid > current.Total)
			{
				throw new SparkDeviceError(SparkErrors.NonCashAboveTotal);
			}

			var change = paid - current.Total;
			var cashNet = cashPaid - change;
			var isSale = current.Type == 1;
			if (!isSale && cashNet > cash)
			{
				throw new SparkDeviceError(SparkErrors.NotEnoughCash);
			}

			var now = Now;
			receiptsInShift++;
			var sign = isSale ? 1 : -1;
			for (var type = 1; type <= CashPayment; type++)
			{
				shift.Payments[type] += sign * (type == CashPayment ? cashNet : current.Payments[type]);
			}

			cash += sign * cashNet;
			if (isSale)
			{
				shift.SalesCount++;
				shift.SalesSum += current.Total;
				salesTotal += current.Total;
			}
			else
			{
				shift.RefundsCount++;
				shift.RefundsSum += current.Total;
				refundsTotal += current.Total;
			}

			var tags = Tlv.Collect(Tlv.Number(1054, isSale ? 1 : 2, 1));
			tags.AddRange(DocumentHeadTags(now));
			tags.Add(Tlv.Number(1042, receiptsInShift, 4));
			tags.Add(Tlv.Number(1055, TaxSystemBits[taxSystem], 1));
			tags.AddRange(current.Requisites.Select(r => Tlv.Text(r.Key, r.Value)));
			tags.AddRange(current.Items.Select(ItemTag));
			if (current.UserRequisite != null)
			{
				tags.Add(current.UserRequisite);
			}

			tags.Add(Tlv.Vlv(1020, current.Total));
			tags.Add(Tlv.Vlv(1031, cashNet));
			tags.Add(Tlv.Vlv(1081, current.Payments[1] + current.Payments[2] + current.Payments[3] + current.Payments[4]));
			tags.Add(Tlv.Vlv(1215, current.Payments[5]));
			tags.Add(Tlv.Vlv(1216, current.Payments[7]));
			tags.Add(Tlv.Vlv(1217, current.Payments[6]));
			var document = AddDocument(FiscalDocument.Receipt, tags);
			receipt = null;

			if ((printMode & ElectronicOnlyBit) != 0)
			{
				return;
			}

			StartPayments(current);
			var lines = headerLines.Where(h => h.Length > 0).Select(h => DeviceText.GetString(DriverText.GetBytes(h))).ToList();
			lines.Add("КАССОВЫЙ ЧЕК");
			lines.Add(isSale ? "ПРИХОД" : "ВОЗВРАТ ПРИХОДА");
			lines.AddRange(current.Lines);
			if (change > 0)
			{
				lines.Add(Justify("СДАЧА", Money(change)));
			}

			lines.Add(Justify("СНО", TaxSystemNames[taxSystem]));
			AddIfAny(lines, "КАССИР", cashierName, true);
			lines.AddRange(current.Requisites.Select(r => Justify(RequisiteLabels[r.Key], r.Value)));
			if (current.UserRequisiteLine != null)
			{
				lines.Add(current.UserRequisiteLine);
			}

			lines.Add(Justify("ЧЕК №", receiptsInShift));
			lines.Add(Justify("СМЕНА №", session));
			lines.AddRange(FiscalFooter(now, document));
			Print(lines);
		}

		/// <summary>
		/// Drops the open receipt (counted as cancelled in the shift) or the open free document, and the
		/// requisites waiting for a document. Nothing open is no error.
		/// </summary>
		public void Cancel()
		{
			if (receipt != null)
			{
				shift.CancelCount++;
				shift.CancelSum += receipt.Total;
				receipt = null;
			}

			freeDocument = null;
			pendingRequisites.Clear();
		}

		private Receipt RequireReceipt()
		{
			if (receipt == null)
			{
				throw new SparkDeviceError(SparkErrors.NoDocumentOpen);
			}

			return receipt;
		}

		private Receipt RequireItemStage()
		{
			var current = RequireReceipt();
			if (current.PaymentStage)
			{
				throw new SparkDeviceError(SparkErrors.ReceiptAtPaymentStage);
			}

			return current;
		}

		private static void StartPayments(Receipt current)
		{
			if (!current.PaymentStage)
			{
				current.PaymentStage = true;
				current.Lines.Add(Justify("ИТОГ", Money(current.Total)));
			}
		}

		private static byte[] ItemTag(Item item)
		{
			var children = Tlv.Collect(
				Tlv.Text(1030, item.Name),
				Tlv.Vlv(1079, item.Price),
				Tlv.Fvln(1023, item.Quantity, 3),
				Tlv.Vlv(1043, item.Sum),
				Tlv.Number(1199, VatCodes[item.TaxId], 1),
				Tlv.Number(1212, item.Category, 1),
				Tlv.Number(1214, item.TransferType, 1));
			if (item.Agent != null)
			{
				children.Add(Tlv.Number(1222, 1 << (item.Agent.Type - 1), 1));
				var supplier = Tlv.Collect(Tlv.Text(1225, item.Agent.Name), Tlv.Text(1171, item.Agent.Phone));
				if (supplier.Count > 0)
				{
					children.Add(Tlv.Container(1224, supplier));
				}

				children.AddRange(Tlv.Collect(Tlv.Text(1226, item.Agent.TaxpayerId.Trim())));
			}

			return Tlv.Container(1059, children);
		}

		private static long Vat(long sum, int taxId)
		{
			var percent = VatPercents[taxId];
			return (long)Math.Round((decimal)sum * percent / (100 + percent), MidpointRounding.AwayFromZero);
		}

		#endregion

		#region Cash and drawer

		public void CashIn(int type, string sumText)
		{
			var sum = CheckCashOperation(type, sumText);
			cash += sum;
			shift.CashInSum += sum;
			PrintCashSlip("ВНЕСЕНИЕ", sum);
		}

		public void CashOut(int type, string sumText)
		{
			var sum = CheckCashOperation(type, sumText);
			if (sum > cash)
			{
				throw new SparkDeviceError(SparkErrors.NotEnoughCash);
			}

			cash -= sum;
			shift.CashOutSum += sum;
			PrintCashSlip("ВЫПЛАТА", sum);
		}

		public void OpenDrawer()
		{
			// In this stub the flag stays set until SparkRegister.CloseDrawer is called, as
			// nothing else clears it; on a real register the drawer sensor reports the drawer shut
			// by itself.
			DrawerOpen = true;
		}

		private long CheckCashOperation(int type, string sumText)
		{
			var sum = ParseSum(sumText);
			if (type != CashPayment || sum <= 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			CheckNoDocumentOpen();
			CheckShiftUsable();
			return sum;
		}

		private void PrintCashSlip(string title, long sum)
		{
			var lines = new List<string>
			{
				title,
				Justify("СУММА", Money(sum)),
				Justify("НАЛИЧНЫХ В КАССЕ", Money(cash))
			};
			AddIfAny(lines, "КАССИР", cashierName, true);
			lines.Add(Justify("ДАТА", Now.ToString("dd.MM.yy HH:mm", Inv)));
			lines.Add(Cut);
			Print(lines);
			CountNonFiscal();
		}

		#endregion

		#region Free documents and printing

		public void StartFreeDocument()
		{
			CheckNoDocumentOpen();
			freeDocument = new List<string>();
		}

		public void EndFreeDocument()
		{
			if (freeDocument == null)
			{
				throw new SparkDeviceError(SparkErrors.NoDocumentOpen);
			}

			var lines = freeDocument;
			freeDocument = null;
			lines.Add(Cut);
			Print(lines);
			CountNonFiscal();
		}

		/// <summary>
		/// '\n'-separated lines; a line whose characters are each preceded by '\u007F' is printed wide
		/// ("[W] " + the text).
		/// </summary>
		public void PrintText(int font, string text)
		{
			if ((font != 0 && font != 8) || text == null)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var lines = text.Replace("\r", string.Empty).Split('\n')
				.Select(l => l.IndexOf(WideMarker) >= 0 ? "[W] " + l.Replace(WideMarker.ToString(), string.Empty) : l);
			PrintInDocument(lines);
		}

		public void PrintBarcode(int type, int size, string data)
		{
			if ((type != 0 && type != 1) || size <= 0 || string.IsNullOrEmpty(data))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			PrintInDocument(new[] { (type == 0 ? "[BARCODE " : "[QR ") + size.ToString(Inv) + "] " + data });
		}

		/// <summary>
		/// Into the open receipt or free document; with none open the lines are printed at once.
		/// </summary>
		private void PrintInDocument(IEnumerable<string> lines)
		{
			if (receipt != null)
			{
				receipt.Lines.AddRange(lines);
			}
			else if (freeDocument != null)
			{
				freeDocument.AddRange(lines);
			}
			else
			{
				Print(lines);
			}
		}

		/// <summary>
		/// Printing never fails in this stub: the lines only go to TapeLines and, when the variable
		/// is set, to the tape file, whereas a real register's printer can run out of paper or jam.
		/// </summary>
		private void Print(IEnumerable<string> lines)
		{
			var printed = lines.ToList();
			TapeLines.AddRange(printed);
			var path = Environment.GetEnvironmentVariable("SPARK_TAPE_FILE");
			if (!string.IsNullOrEmpty(path))
			{
				File.AppendAllLines(path, printed, new UTF8Encoding(false));
			}
		}

		#endregion

		#region Helpers

		private void CheckNoDocumentOpen()
		{
			if (receipt != null)
			{
				throw new SparkDeviceError(receipt.PaymentStage ? SparkErrors.ReceiptOpenAtPayments : SparkErrors.ReceiptOpenAtItems);
			}

			if (freeDocument != null)
			{
				throw new SparkDeviceError(SparkErrors.FreeDocumentOpen);
			}
		}

		private void CheckShiftUsable()
		{
			if (!shiftOpen)
			{
				throw new SparkDeviceError(SparkErrors.ShiftNotOpened);
			}

			if (ShiftExpired)
			{
				throw new SparkDeviceError(SparkErrors.ShiftExpired);
			}
		}

		private void CountNonFiscal()
		{
			nonFiscalTotal++;
			shift.NonFiscalCount++;
		}

		private List<KeyValuePair<int, string>> TakePendingRequisites()
		{
			var taken = pendingRequisites.ToList();
			pendingRequisites.Clear();
			return taken;
		}

		/// <summary>
		/// The tags every document of this register starts with; the cashier's name when one is registered.
		/// </summary>
		private List<byte[]> DocumentHeadTags(DateTime now)
		{
			return Tlv.Collect(
				Tlv.Time(1012, now),
				Tlv.Number(1040, LastDocumentNumber + 1, 4),
				Tlv.Text(1041, FnNumber),
				Tlv.Number(1038, session, 4),
				Tlv.Text(1018, TaxpayerNumber),
				Tlv.Text(1037, RegistrationNumber),
				Tlv.Text(1021, cashierName));
		}

		private FiscalDocument AddDocument(int type, List<byte[]> tags)
		{
			var document = new FiscalDocument(LastDocumentNumber + 1, type, FnNumber, tags.Where(t => t != null).ToList());
			documents.Add(document);
			return document;
		}

		/// <summary>
		/// The cashier and the cashier's taxpayer number of a shift report.
		/// </summary>
		private IEnumerable<string> CashierLines(List<byte[]> tags)
		{
			var lines = new List<string>();
			AddIfAny(lines, "КАССИР", cashierName, true);
			var tin = tags.FirstOrDefault(t => t != null && t[0] + 256 * t[1] == 1203);
			if (tin != null)
			{
				lines.Add(Justify(RequisiteLabels[1203], Tlv.DecodeText(tin.Skip(4).ToArray())));
			}

			return lines;
		}

		private IEnumerable<string> CounterLines()
		{
			var lines = new List<string>
			{
				Justify("ЧЕКОВ ПРИХОДА", shift.SalesCount),
				Justify("СУММА ПРИХОДА", Money(shift.SalesSum)),
				Justify("ЧЕКОВ ВОЗВРАТА ПРИХОДА", shift.RefundsCount),
				Justify("СУММА ВОЗВРАТА ПРИХОДА", Money(shift.RefundsSum)),
				Justify("АННУЛИРОВАНО ЧЕКОВ", shift.CancelCount),
				Justify("СУММА АННУЛИРОВАННЫХ", Money(shift.CancelSum)),
				Justify("ВНЕСЕНИЙ", Money(shift.CashInSum)),
				Justify("ВЫПЛАТ", Money(shift.CashOutSum))
			};
			lines.Add(Justify(PaymentLabels[CashPayment], Money(shift.Payments[CashPayment])));
			for (var type = 1; type < CashPayment; type++)
			{
				lines.Add(Justify(PaymentLabels[type], Money(shift.Payments[type])));
			}

			lines.Add(Justify("НАЛИЧНЫХ В КАССЕ", Money(cash)));
			return lines;
		}

		/// <summary>
		/// The ФП printed here is the number this stub takes from a SHA-256 hash of the document's
		/// content; a real fiscal storage derives the fiscal sign with its own secret key.
		/// </summary>
		private static IEnumerable<string> FiscalFooter(DateTime now, FiscalDocument document)
		{
			return new[]
			{
				Justify("ДАТА", now.ToString("dd.MM.yy HH:mm", Inv)),
				Justify("РН ККТ", RegistrationNumber),
				Justify("ЗН ККТ", SerialNumber),
				Justify("ИНН", TaxpayerNumber),
				Justify("ФН", FnNumber),
				Justify("ФД", document.Number),
				Justify("ФП", document.SignNumber.ToString(Inv).PadLeft(10, '0')),
				Cut
			};
		}

		private static void AddIfAny(List<string> lines, string label, string value, bool justified = false)
		{
			if (!string.IsNullOrEmpty(value))
			{
				lines.Add(justified ? Justify(label, value) : label + value);
			}
		}

		private static long ParseSum(string text)
		{
			if (!long.TryParse(text, NumberStyles.AllowLeadingSign, Inv, out var sum))
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			return sum;
		}

		/// <summary>
		/// The label on the left and the value on the right of a line of the register's width (one space
		/// between them at least).
		/// </summary>
		private static string Justify(string left, string right)
		{
			return left + new string(' ', Math.Max(1, LineWidth - left.Length - right.Length)) + right;
		}

		private static string Justify(string left, long value)
		{
			return Justify(left, value.ToString(Inv));
		}

		private static string Money(long coins)
		{
			return (coins / 100m).ToString("0.00", Inv);
		}

		private static string Quantity(long thousandths)
		{
			return (thousandths / 1000m).ToString("0.000", Inv);
		}

		#endregion

		private sealed class ShiftCounters
		{
			public int SalesCount;
			public long SalesSum;
			public int RefundsCount;
			public long RefundsSum;
			public int CancelCount;
			public long CancelSum;
			public long CashInSum;
			public long CashOutSum;
			public int NonFiscalCount;
			public readonly long[] Payments = new long[CashPayment + 1];
		}

		private sealed class Receipt
		{
			public Receipt(int type)
			{
				Type = type;
			}

			public int Type { get; }
			public List<string> Lines { get; } = new List<string>();
			public List<Item> Items { get; } = new List<Item>();
			public long[] Payments { get; } = new long[CashPayment + 1];
			public List<KeyValuePair<int, string>> Requisites { get; } = new List<KeyValuePair<int, string>>();
			public long Total { get; set; }
			public bool PaymentStage { get; set; }
			public Agent NextAgent { get; set; }
			public byte[] UserRequisite { get; set; }
			public string UserRequisiteLine { get; set; }
		}

		private sealed class Item
		{
			public Item(string name, int quantity, int price, long sum, int taxId, int category, int transferType, Agent agent)
			{
				Name = name;
				Quantity = quantity;
				Price = price;
				Sum = sum;
				TaxId = taxId;
				Category = category;
				TransferType = transferType;
				Agent = agent;
			}

			public string Name { get; }
			public int Quantity { get; }
			public int Price { get; }
			public long Sum { get; }
			public int TaxId { get; }
			public int Category { get; }
			public int TransferType { get; }
			public Agent Agent { get; }
		}

		private sealed class Agent
		{
			public Agent(int type, string name, string phone, string taxpayerId)
			{
				Type = type;
				Name = name;
				Phone = phone;
				TaxpayerId = taxpayerId;
			}

			public int Type { get; }
			public string Name { get; }
			public string Phone { get; }
			public string TaxpayerId { get; }
		}
	}
}
