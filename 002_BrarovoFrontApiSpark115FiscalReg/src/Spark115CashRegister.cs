/*
 * Drives a fiscal printer through the IFPSpark COM driver to serve the host's cash register calls:
 * cheques, X and Z reports, shift opening, cash in and out, text printing, status queries and a
 * few direct commands. Start creates and initialises the driver. Cheque, report, text, shift, cash
 * and status tasks first run PrepareTask, which restarts a driver left stopped by a failed reload
 * and resends access key, cashier and POS number. Driver return codes go through TrySeveralTimes
 * and ResetErrorOrThrow to be retried, recovered from or answered by a driver reload.
 * CheckFatalError then turns a remaining extended error into a DeviceException. Counters are
 * sliced at fixed offsets from a briefly cached registration-info string.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using UDSPARKLib;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Spark115FiscalRegister.Driver;
using Brarovo.Front.Api.Spark115FiscalRegister.Ffd;
using Brarovo.Front.Api.Spark115FiscalRegister.Helpers;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;
using Brarovo.Front.Api.Spark115FiscalRegister.Services;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Users;
using static Brarovo.Front.Api.Spark115FiscalRegister.Driver.Spark115Defs;

namespace Brarovo.Front.Api.Spark115FiscalRegister
{
    /// <summary>
    /// One instance serves one device, identified by DeviceId. Its fields remember what was last
    /// sent to the device: cashier, POS number, taxation system and the electronic-only flag.
    /// PrepareTask and the setters compare against them and call the driver only on a change.
    /// DeinitDevice resets those caches so that everything is sent again after the driver is
    /// restarted.
    /// </summary>
    [UsedImplicitly]
    internal class Spark115CashRegister : IFfdCashRegister, IAutosearchCashRegister
    {
        /// <summary>
        /// Перезагрузка драйвера
        /// </summary>
        private const string ReloadDriverCommand = "ReloadDriver";

        /// <summary>
        /// Получение строк заголовка чека
        /// </summary>
        private const string GetHeaderLinesCommand = "GetHeaderLines";

        /// <summary>
        /// Установка строк заголовка чека
        /// </summary>
        private const string SetHeaderLinesCommand = "SetHeaderLines";

        /// <summary>
        /// Receipt width in characters used when the configured Font0Width is null or below 7 (see
        /// GetFontWidthOrDefault). PrintXElement treats any configured width above this value as a
        /// wide receipt and prints its text with driver font 8 instead of 0.
        /// </summary>
        internal const int DefaultFont0Width = 42;

        /// <summary>
        /// True only between a successful InitDevice in StartDriverInternal and the next
        /// DeinitDevice. It decides whether DeinitDevice calls the driver's own DeinitDevice,
        /// whether StartDriverInternal is a no-op, and what isReloading becomes when a reload
        /// fails.
        /// </summary>
        private bool inited;
        /// <summary>
        /// The electronic-only value last applied by SetElectronicOnly. It is consulted only while
        /// lastElectronicOnlyInited is true. StartDriverInternal clears that flag, so the device
        /// status is read again after every start.
        /// </summary>
        private bool lastElectronicOnly;
        private bool lastElectronicOnlyInited;
        private Spark115Settings settings;
        /// <summary>
        /// Set by SetCashierOnce after RegCashier succeeds. DeinitDevice clears it, and so does the
        /// cashier-error branch of ResetErrorOrThrow, so the next SetCashierOnce registers the
        /// cashier again even when the name is unchanged.
        /// </summary>
        private bool isCashierSet;
        /// <summary>
        /// True while ResetErrorOrThrow is reloading the driver. While it is set, no nested reload
        /// starts, even when StartDriverInternal hits an error through SetPosNumber. If the reload
        /// fails with the driver uninitialised, the flag stays set and the next PrepareTask calls
        /// StartDriverInternal.
        /// </summary>
        private bool isReloading;
        /// <summary>
        /// True only while Start runs. ResetErrorOrThrow does not reload the driver during that
        /// time, so an error in the first start propagates out of Start instead of triggering a
        /// stop and start inside it.
        /// </summary>
        private bool isStarting;
        /// <summary>
        /// The taxation system last accepted by SetTaxSystem. DoCheque falls back to it when the
        /// task has none. TrySetTaxationSystem skips the driver call when the requested number
        /// equals it. Setup resets it to 0 and DeinitDevice to -1.
        /// </summary>
        private int lastTaxationSystemNumber;
        /// <summary>
        /// POS number last sent with SetNPOS. -1 marks "not sent yet": the constructor and
        /// DeinitDevice set it, so the first SetPosNumber after a start sends whatever
        /// GetCashNumber returns, unless that number is also -1.
        /// </summary>
        private int lastPosNumber;
        /// <summary>
        /// The cashier name as it was passed to the driver, after AdjustInputEncoding.
        /// SetCashierOnce compares against it, and the cashier-error recovery in ResetErrorOrThrow
        /// re-registers it.
        /// </summary>
        private string lastCashierName;
        /// <summary>
        /// Only ReloadDriver is advertised through GetQueryInfo. DirectIo also dispatches
        /// GetHeaderLines and SetHeaderLines, which a caller can send without seeing them in this
        /// list.
        /// </summary>
        private readonly List<SupportedCommand> supportedCommands = new List<SupportedCommand>
        {
            new SupportedCommand(ReloadDriverCommand, Spark115Resources.Spark115DeviceName),
        };

        /// <summary>
        /// Raw driver reply for EExtDeviceInfo.RegInfoCode. GetCashRegisterData,
        /// GetCashRegisterStatus, ReadFnDocumentNumber and GetTextDeviceDateTimeValue read
        /// fixed-width fields out of it by offset. Null or empty means it must be read again.
        /// Otherwise the paired stopwatch limits how long it is reused.
        /// </summary>
        private string registrationInfoCached;
        /// <summary>
        /// Restarted after each successful read. GetCachedOrReadFnRegistrationInfo compares its raw
        /// ElapsedTicks with 1500. These are Stopwatch ticks, so the wall-clock length of the reuse
        /// window depends on Stopwatch.Frequency.
        /// </summary>
        private readonly Stopwatch registrationInfoCachedStopWatch = new Stopwatch();

        /// <summary>
        /// Raw reply to the "Sh" read command. ReadCancelCount and ReadCancelSum slice it. It is
        /// cached with its own stopwatch under the same rules as the registration info, and must be
        /// at least 95 characters long to be kept.
        /// </summary>
        private string cancelInfoCached;
        private readonly Stopwatch cancelInfoCachedStopWatch = new Stopwatch();

        /// <summary>
        /// Text shown by GetDeviceInfo while the state is Stopped. SetState replaces it on every
        /// call, with an empty string by default, so in this class it is empty after each
        /// transition.
        /// </summary>
        private string statusMessage = String.Empty;

        private State state = State.Stopped;

        /// <summary>
        /// The COM driver. It is null until the first start and after DeinitDevice(true) releases
        /// it. DeinitDevice(false), used by reloads, keeps the object, and StartDriverInternal then
        /// reuses it instead of creating another.
        /// </summary>
        private IFPSpark sparkDriver;

        private readonly ILog log = PluginContext.Log;

        private IFPSpark GetDriver()
        {
            return sparkDriver;
        }

        /// <summary>
        /// VAT rates offered to the host through GetQueryInfo and used for the cheque totalizers.
        /// The first argument is the tax id, which CalcChequeVatTotalizers parses with int.Parse,
        /// so every id here must be an integer string. The two flags are read back there as
        /// IsTaxable and IsCalculated.
        /// </summary>
        public static readonly List<FiscalRegisterTaxItem> VatTable = new List<FiscalRegisterTaxItem>
        {
            new FiscalRegisterTaxItem("0", false, false, 0m, Spark115Resources.Vat_NoTaxable),
            new FiscalRegisterTaxItem("1", true, false, 20m, Spark115Resources.Vat_20),
            new FiscalRegisterTaxItem("2", true, false, 10m, Spark115Resources.Vat_10),
            new FiscalRegisterTaxItem("3", true, false, 0m, Spark115Resources.Vat_0),
            new FiscalRegisterTaxItem("4", true, true, 20m, Spark115Resources.Vat_20_120),
            new FiscalRegisterTaxItem("5", true, true, 10m, Spark115Resources.Vat_10_110)
        };

        /// <summary>
        /// Payment ids reported to the host. DoCheque passes the same numbers to AddPay: 8 for
        /// cash, also used by CashIn and CashOut, 5 for PrepaymentSum, 7 for CreditSum and 6 for
        /// ConsiderationSum. Other non-cash payments are sent as 1, or as their numeric
        /// PaymentRegisterId.
        /// </summary>
        public static readonly List<FiscalRegisterPaymentType> PaymentTypes = new List<FiscalRegisterPaymentType>
        {
            new FiscalRegisterPaymentType { Id = "8", Name = Spark115Resources.PaymentType_Cash },
            new FiscalRegisterPaymentType { Id = "1", Name = Spark115Resources.PaymentType_ElectronicCash },
            new FiscalRegisterPaymentType { Id = "2", Name = Spark115Resources.PaymentType_NonCash2 },
            new FiscalRegisterPaymentType { Id = "3", Name = Spark115Resources.PaymentType_NonCash3 },
            new FiscalRegisterPaymentType { Id = "4", Name = Spark115Resources.PaymentType_NonCash4 },
            new FiscalRegisterPaymentType { Id = "5", Name = Spark115Resources.PaymentType_Prepayment },
            new FiscalRegisterPaymentType { Id = "6", Name = Spark115Resources.PaymentType_Other },
            new FiscalRegisterPaymentType { Id = "7", Name = Spark115Resources.PaymentType_Credit }
        };

        /// <summary>
        /// Maps the "size" attribute of a qrcode element to the width argument of PrintBarCode. The
        /// dictionary uses the default ordinal comparer, so a size in different case, such as
        /// "Large", counts as unknown and falls back to defaultQrSize.
        /// </summary>
        private static readonly Dictionary<string, int> QrCodeSizes = new Dictionary<string, int>
        {
            { "tiny", 3 },
            { "small", 4 },
            { "normal", 5 },
            { "large", 7 },
            { "extralarge", 8 }
        };

        /// <summary>
        /// Width passed to PrintBarCode for a QR code whose size attribute is missing or not a key
        /// of QrCodeSizes. It equals the "normal" entry.
        /// </summary>
        private static int defaultQrSize = 5;

        /// <summary>
        /// Shape of the JSON that DoCheque stores as order external data under the key
        /// "FiscalData". FN and FPD come from tags 1041 and 1077 of the closed document, FD is its
        /// document number, and FiscalDateTime is tag 1012 reformatted.
        /// </summary>
        private class FiscalData
        {
            public string FN { get; set; }
            public string FD { get; set; }
            public string FPD { get; set; }
            public string FiscalDateTime { get; set; }
        }


        #region ICashRegister Members \ Информация о фискальном регистраторе

        /// <summary>
        /// Host identifier of this device. GetCashNumber uses it to look up the register number,
        /// which is sent as the POS number, used when opening a shift and written into descriptor
        /// 1086.
        /// </summary>
        public Guid DeviceId { get; }

        public string DeviceName => Spark115Resources.Spark115DeviceName;

        /// <summary>
        /// EncodeSparkString and DecodeSparkString convert the header-line text of the
        /// SetHeaderLines and GetHeaderLines commands between this encoding and driverEncoding.
        /// </summary>
        private static readonly Encoding sparkEncoding = new SparkEncoding();
        /// <summary>
        /// Windows-1251, the encoding in which the header-line strings are passed to and from the
        /// driver.
        /// </summary>
        private static readonly Encoding driverEncoding = Encoding.GetEncoding(1251);
        /// <summary>
        /// Static, so it is shared by every instance. Each successful Start overwrites it from that
        /// driver's version string, and NeedConvertEncoding reads it for all instances.
        /// </summary>
        private static bool isNewVersionWithEncodingFix = false;

        /// <param name="deviceId">Identifier of current device.</param>
        /// <param name="cashRegisterSettings"></param>
        /// <exception cref="ArgumentNullException"><paramref name="cashRegisterSettings" /> is <c>null</c>.</exception>
        public Spark115CashRegister(Guid deviceId, CashRegisterSettings cashRegisterSettings)
        {
            // These resets run before the null check. The finalizer also runs for an instance
            // whose constructor threw. In that case there is no driver yet, so DeinitDevice only
            // resets fields.
            inited = false;
            lastElectronicOnlyInited = false;
            lastElectronicOnly = false;

            lastCashierName = string.Empty;
            isCashierSet = false;
            lastTaxationSystemNumber = 0;
            lastPosNumber = -1;
            isReloading = false;
            isStarting = false;

            SetState(State.Stopped);

            if (cashRegisterSettings == null)
            {
                throw new ArgumentNullException(nameof(cashRegisterSettings));
            }

            DeviceId = deviceId;
            settings = new Spark115Settings(cashRegisterSettings);

            log.Info("Spark115CashRegister()");
        }

        /// <summary>
        /// Runs on the finalizer thread when the instance is collected without RemoveDevice.
        /// DeinitDevice(true) deinitialises a driver that is still inited and releases the COM
        /// object.
        /// </summary>
        ~Spark115CashRegister()
        {
            log.Info("~Spark115CashRegister()");
            DeinitDevice(true);
        }

        /// <summary>
        /// Процедура возвращает данные о сумме в денежном ящике,
        /// об порядковом номере ФР, открытой на текущий момент
        /// смене и порядковом номере последнего документа.
        /// </summary>
        /// <returns></returns>
        public CashRegisterResult GetCashRegisterData()
        {
            // The register read into cashSum is divided by rub, so a reading of 123450 gives
            // 1234.50. An unparsable register yields null, and the lifted division keeps it null.
            const int rub = 100;

            log.Info("GetCashRegisterData()");
            // The cached string is refreshed only when it is absent or older than the reuse
            // window. The three values below are trimmed fixed-width slices of it: 4 characters at
            // 29, 8 at 43 and 14 at 86. The two numeric slices become null when they do not parse.
            GetCachedOrReadFnRegistrationInfo();
            var session = GetIntValue(registrationInfoCached, 29, 4);
            int? documentNumber = GetIntValue(registrationInfoCached, 43, 8);
            var serialNumber = GetStrValue(registrationInfoCached, 86, 14);

            var cashSum = GetDecimalRegister(28) / rub;

            // Direct commands are sent by writing the command text to the read descriptor and then
            // reading the reply from the same descriptor. A write failure throws before the reply
            // is read. The reply is handed to ParsePStatus, whose flag becomes the result's
            // needPrintExtract.
            int retValue = SetDescriptor(EAdditionalDescriptor.ReadDescriptionCmd, "Se");
            CheckFatalError(retValue, false);
            var descriptorSe = GetTextDeviceInfo(EAdditionalDescriptor.ReadDescriptionCmd);
            log.Info("GetCashRegisterData() Se.response= " + descriptorSe);

            bool? needPrintExtract = ParsePStatus(descriptorSe);

            var result = new CashRegisterResult(cashSum, null, session, serialNumber, documentNumber, null, null, null, null, null, needPrintExtract);
            log.Info($"GetCashRegisterData() CsparkDriver has completed a cash operation, s/n: {result.SerialNumber},\n                session: {result.Session},\n                cashSum: {result.CashSum},\n                totalIncomeSum: {result.TotalIncomeSum},\n                document: {result.DocumentNumber},\n                nearPaperEnd: {result.NearPaperEnd}");
            return result;
        }

        /// <summary>
        /// Every task method returns through this overload so that the result carries fresh
        /// counters. A null message leaves the Message property of the freshly built result as it
        /// is.
        /// </summary>
        public CashRegisterResult GetCashRegisterData(string message)
        {
            var result = GetCashRegisterData();
            if (message != null)
                result.Message = message;
            return result;
        }

        /// <summary>
        /// Запрос состояния устройства отображаемого на вкладке плагина.
        /// Загружает состояние устройства, комментарий к плагину и настроики
        /// </summary>
        /// <returns></returns>
        public DeviceInfo GetDeviceInfo()
        {
            var comment = string.Empty;

            // Stopped shows the message passed to SetState, if any, otherwise the generic stopped
            // text. Running shows the started text. Stopping and any other state leave the comment
            // empty.
            switch (state)
            {
                case State.Stopped:
                    comment = !string.IsNullOrWhiteSpace(statusMessage)
                        ? statusMessage
                        : Spark115Resources.DeviceStopped;
                    break;
                case State.Running:
                    comment = Spark115Resources.DeviceStarted;
                    break;
                default:
                    break;
            }

            return new DeviceInfo
            {
                State = state,
                Comment = comment,
                Settings = settings.CashRegisterSettings
            };
        }

        /// <summary>
        /// Функция первоначальной инициализации устройства.
        /// </summary>
        /// <remarks>
        /// Вызывается при загрузке плагина драйвера.
        /// </remarks>
        public void Start()
        {
            // isStarting keeps ResetErrorOrThrow from reloading the driver while the first start
            // runs. It is cleared on both paths before any exception leaves Start, so later errors
            // can trigger reloads again.
            isStarting = true;
            try
            {
                // Passing true means a failed first start releases the COM object. Reloads pass
                // false and keep it.
                StartDriverInternal(true);
                // Runs only after InitDevice has succeeded, because it reads the driver version
                // through the driver. Its result sets the static flag that NeedConvertEncoding,
                // and with it AdjustInputEncoding, depends on.
                CheckIsNewVersionWithEncodingFix();
                isStarting = false;
            }
            catch
            {
                isStarting = false;
                throw;
            }
        }

        /// <summary>
        /// Прекращение работы устройства.
        /// </summary>
        public void Stop()
        {
            // Passing true releases the COM object, so a later Start creates a new driver
            // instance.
            StopDriverInternal(true);
        }

        #endregion

        #region IDevice Members

        /// <summary>
        /// Настройка устройства.
        /// Вызывается с панели "устройства" при сохранении настроек драйвера устройства.
        /// </summary>
        /// <param name="newSettings"></param>
        public void Setup(DeviceSettings newSettings)
        {
            log.Info("Setup()");

            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings));
            }

            // A DeviceSettings that is not a CashRegisterSettings makes this cast throw
            // InvalidCastException.
            var newCashSettings = (CashRegisterSettings)newSettings;

            settings = new Spark115Settings(newCashSettings);
            // Setup normalises the width so that PrintXElement and DoCheque can read
            // Font0Width.Value.Value. A null or too small value becomes 42.
            settings.Font0Width.Value = GetFontWidthOrDefault(settings.Font0Width.Value);

            // Setting the cache to 0 means that a later cheque whose task has no taxation system
            // uses 0. Because that equals the cache, no SetTaxSystem call is made for it.
            lastTaxationSystemNumber = 0;
            log.Info("Setup() - Ok");
        }

        /// <summary>
        /// Удаление устройства. Останавливает работу драйвера.
        /// </summary>
        public void RemoveDevice()
        {
            log.Info("RemoveDevice()");
            Stop();
            log.Info("RemoveDevice() - Ok");
        }

        /// <summary>
        /// Shared preamble of cheque, report, text, shift, cash and status tasks, run before any
        /// document is started. It restarts a driver that a failed reload left stopped, then sends
        /// the access key, cashier and POS number, the cashier's taxpayer id when required, and the
        /// electronic-only flag. The cashier, POS number and electronic-only flag reach the driver
        /// only when they differ from the cached values.
        /// </summary>
        private void PrepareTask(CashRegisterTask task)
        {
            log.Info("PrepareTask()");

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // isReloading can stay true only when a reload failed with the driver uninitialised.
            // StartDriverInternal(false) reuses the COM object that was kept.
            if (isReloading)
            {
                StartDriverInternal(false);
            }

            SetAccessKey(settings.AccessKey.Value);
            // GetCashierName may substitute the user's full name, shortened to 35 characters, when
            // PrintFullCashierNameSetting is on. SetCashier does not throw on failure: it logs and
            // returns false, and the task continues.
            SetCashier(GetCashierName(task));
            // The POS number is looked up from the host by DeviceId on every task. SetPosNumber
            // returns at once when it equals lastPosNumber.
            SetPosNumber(GetCashNumber());

            // Sent as a requisite only when the helper requires it for this task and a value is
            // present. AddReq only logs a driver failure, so a rejected value does not stop the
            // task.
            if (CashRegisterHelper.NeedSetTaxpayerId(task) && !string.IsNullOrEmpty(task.CashierTaxpayerId))
            {
                log.Info("PrepareTask() - Set CashierTaxpayerId: " + task.CashierTaxpayerId);
                AddReq(EAdditionalRequisite.CashierTinReq, task.CashierTaxpayerId);
            }

            // Null means the task says nothing about electronic-only, and the device's current
            // setting is left as it is.
            var isElectronicOnly = CashRegisterHelper.TryGetIsElectronicOnly(task);
            if (isElectronicOnly.HasValue)
            {
                log.Info($"PrepareTask() - Set IsElectronicOnly: {isElectronicOnly.Value}");
                SetElectronicOnly(isElectronicOnly.Value);
            }

            log.Info("PrepareTask() - Ok");
        }

        /// <summary>
        /// Pаспечатка фискального чека продажи или возврата товаров/услуг.
        /// В данной функции выполняется передача данных о чеке в ККМ, в ОФД,
        /// обработка той или иной версии ФФД (где заложены данные по НДС посчету и прочее)
        /// Помимо этого устанавливется товарная категория
        /// </summary>
        /// <param name="chequeTask">Параметры чека таски для закрытия чека in</param>
        /// <param name="viewManager">Тип вывода оповещений при ошибках обработки чека in</param>
        /// <param name="context">Тип доступа к обьекту для сохранения данных out</param>
        /// <param name="operationService">Тип доступа к сервису для сохранения данных out</param>
        /// <returns>Чек в формате CashRegisterResult out</returns>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, 
            IOperationDataContext context, IOperationService operationService)
        {
            log.Info("DoCheque()");

            // Steps in order: prepare, taxation system, customer requisites, StartDocSB, order and
            // table text, optional user-data descriptor, items, comparison of totals, discount and
            // surcharge lines, rounding correction, payments, free text, EndDocSB, then counters
            // and fiscal tags. Once the document is open, failures are checked with resetOnError
            // true, so CheckFatalError cancels the document before throwing.
            PrepareTask(chequeTask);

            foreach (var chequeSale in chequeTask.Sales)
            {
                if (string.IsNullOrEmpty(chequeSale.Comment))
                {
                    Common.GetItemCategory(chequeSale);
                    Common.GetTransferType(chequeSale);
                }
            }

            // Without a taxation system in the task the cached value is used. TrySetTaxationSystem
            // then sees no change and does not call the driver, so the device keeps its current
            // system.
            var taxationSystem = lastTaxationSystemNumber;
            if (chequeTask.TaxationSystem != null)
            {
                var taxSystem = chequeTask.TaxationSystem;
                taxationSystem = Common.GetTaxationSystem(taxSystem.Value);
            }

            SetTaxationSystem(taxationSystem);

            // Only one customer address is sent. When both are present the email wins, and the
            // phone number is used only when the email is empty.
            if (!string.IsNullOrEmpty(chequeTask.OfdEmail) ||
                !string.IsNullOrEmpty(chequeTask.OfdPhoneNumber))
            {
                var addressValue = !string.IsNullOrEmpty(chequeTask.OfdEmail) ? chequeTask.OfdEmail : chequeTask.OfdPhoneNumber;
                AddReq(EAdditionalRequisite.CustomerAddressReq, addressValue);
            }

            var isRefund = chequeTask.IsRefund || chequeTask.IsProductRefund;
            if(isRefund)
            {
                log.Info($"DoCheque(). IsRefund: {chequeTask.IsRefund}, IsProductRefund: {chequeTask.IsProductRefund}");
            }
            // The driver document type is 2 for a refund or product refund and 1 for a sale.
            var documentType = isRefund ? 2 : 1;

            int startDocSbErrorCode = 0;
            log.Info($"DoCheque() - StartDocSb. DocumentType: {documentType}");
            // The lambda stores each driver code in a captured local. TrySeveralTimes returns
            // silently even after three recovered failures, so CheckFatalError must inspect the
            // last code afterwards. Every retried driver call below follows the same pattern.
            TrySeveralTimes(() =>
            {
                return startDocSbErrorCode = GetDriver().StartDocSB(documentType);
            });

            // resetOnError is false here, so a failed StartDocSB throws without calling CancelDoc.
            // The later checks pass true and cancel the open document.
            CheckFatalError(startDocSbErrorCode, false);
            // The order number is right-padded with spaces to 12 characters: order 42 becomes "42"
            // followed by 10 spaces. Longer numbers are passed unchanged.
            var orderNumberStr = chequeTask.OrderNumber.ToString();
            if (orderNumberStr.Length < 12)
            {
                orderNumberStr += new string(' ', 12 - orderNumberStr.Length);
            }
            // Table numbers up to 999 are right-padded to 3 characters, so 7 becomes "7" plus two
            // spaces. Larger numbers keep the unpadded string set just above.
            var tableNumber = chequeTask.TableNumber;
            string tableNumberStr = tableNumber.ToString();
            if (tableNumber <= 999)
            {
                tableNumberStr = chequeTask.TableNumber.ToString();
                if (tableNumberStr.Length < 3)
                {
                    tableNumberStr += new string(' ', 3 - tableNumberStr.Length);
                }
            }

            log.Info($"DoCheque() - PrintExtraDocData2 (orderNum = {orderNumberStr}, price = {tableNumber})");
            // Order and table text go in the first two fields, and the last two fields are passed
            // empty.
            GetDriver().PrintExtraDocData2(orderNumberStr, tableNumberStr, "", "");

            if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo?.Name))
            {
                // Customer names go through AdjustInputEncoding like other printed text. The
                // customer tax id below is passed unchanged.
                AddReq(EAdditionalRequisite.CustomerNameReq, AdjustInputEncoding(chequeTask.CustomerDetailsInfo.Name));
            }

            if (!string.IsNullOrEmpty(chequeTask.CustomerDetailsInfo?.Code))
            {
                AddReq(EAdditionalRequisite.CustomerTinReq, chequeTask.CustomerDetailsInfo.Code);
            }

            if (chequeTask.FillAdditionalUserData)
            {
                log.Info("DoCheque() FillAdditionalUserData");
                // The two values are framed by "#" and "@". Order 42 gives "#42@", 4 characters.
                // Department "A" on register 3 gives "#A03@", since D2 pads the register number to
                // two digits.
                var descriptor1085_Value = $"#{chequeTask.OrderNumber}@";
                var cashRegisterNumber = GetCashNumber();
                var cashRegisterNumberStr = cashRegisterNumber.ToString("D2");
                var descriptor1086_Value = "#" + chequeTask.DepartmentCode + cashRegisterNumberStr + "@";

                var descriptor1085_Length = descriptor1085_Value.Length;
                var descriptor1086_Length = descriptor1086_Value.Length;

                log.Info($"DoCheque(). Descriptor 1085 = {descriptor1085_Value}, Length = {descriptor1085_Length}");
                log.Info($"DoCheque(). Descriptor 1086 = {descriptor1086_Value}, Length = {descriptor1086_Length}");
                // The buffer is "Su", then fixed text copied unchanged, then the 1085 value, more
                // fixed text, and the 1086 value. Each value is preceded by its length as two
                // bytes, low byte first, and every byte and character is written as two characters
                // by CharToBcd48String.
                var buffer = "Su";

                buffer += "(03<043=04";
                // A length of 4 is written as "04" for the low byte and "00" for the high byte.
                // The characters of "#42@" then become "23", "34", "32" and "40".
                buffer += CharToBcd48String((char)(descriptor1085_Length & 0xFF));
                buffer += CharToBcd48String((char)((descriptor1085_Length >> 8) & 0xFF));
                for (var i = 0; i < descriptor1085_Length; i++)
                {
                    buffer += CharToBcd48String(descriptor1085_Value[i]);
                }

                buffer += "3>04";

                buffer += CharToBcd48String((char)(descriptor1086_Length & 0xFF));
                buffer += CharToBcd48String((char)((descriptor1086_Length >> 8) & 0xFF));

                for (var i = 0; i < descriptor1086_Length; i++)
                {
                    buffer += CharToBcd48String(descriptor1086_Value[i]);
                }

                log.Info("DoCheque() descriptor value = " + buffer);
                SetDescriptor(EAdditionalDescriptor.WriteDescriptionCmd, buffer);
            }

            // The expected cheque total in coins, accumulated from the items' Sum values and
            // compared below with the receipt total the device reports.
            long totalSum = 0;
            // These are lifted nullable additions. If the task's DiscountSum is null, or any item
            // adds a null, the total becomes null, the "> 0" test below is false, and no discount
            // line is printed. The same holds for the surcharge.
            decimal? totalDiscountSum = chequeTask.DiscountSum;
            decimal? totalIncreaseSum = chequeTask.IncreaseSum;

            foreach (var item in chequeTask.Sales)
            {
                int errorCodeAccurate = 0;
                var taxId = Helpers.CashRegisterHelper.GetTaxId(VatTable, item);
                // The helper chooses whether the item is sent as a single unit and returns,
                // through the out parameters, the quantity and price that are actually passed to
                // Item2.
                var useSingleQuantity = Helpers.CashRegisterHelper.GetUseSingleQuantity(item, out var quantity, out var price);

                var itemName = AdjustInputEncoding(item.Name);
                // The name is truncated after AdjustInputEncoding. The 64-character limit
                // therefore applies to the adjusted string, which has the same length as the
                // input.
                if (itemName.Length > 64)
                {
                    itemName = itemName.Substring(0, 64);
                }

                var itemCategory = Common.GetItemCategory(item);
                var transferType = Common.GetTransferType(item);
                log.Info(
                    $"DoCheque() - Item (quantity={quantity}, Price={price}, Name=\"{itemName}\", " +
                    $"TaxPercent={item.Vat}, TaxId={taxId}, UseSingleQuantityWorkaround={useSingleQuantity}, " +
                    $"ItemCategory={itemCategory}, TransferType={transferType}, Sum={item.Sum}, Contractor={item.Contractor})");

                // An item without Sum is still sent to the device but adds nothing here. The
                // comparison with the device total below can then fail and cancel the cheque.
                if (item.Sum != null)
                {
                    totalSum += Helpers.CashRegisterHelper.ToCoins(item.Sum.Value);
                }

                var contractor = item.Contractor;
                if (!string.IsNullOrEmpty(contractor?.Name)
                    || !string.IsNullOrEmpty(contractor?.TaxpayerId)
                    || !string.IsNullOrEmpty(contractor?.PhoneNumber))
                {
                    // A tax id is right-padded with spaces to 12 characters, so a 10-digit id gets
                    // two trailing spaces. An empty id stays as it is.
                    var inn = contractor?.TaxpayerId;
                    if (!string.IsNullOrEmpty(inn))
                    {
                        inn = inn.PadRight(12, ' ');
                    }
                    
                    // устанавливаем реквизиты предмета расчёта
                    if (GetDriver().AddAgentItem(5, "", AdjustInputEncoding(contractor?.Name),
                        "", "", "", contractor?.PhoneNumber, "", "", "", inn) != 0)
                    {
                        // Only logged: the item itself is still registered with Item2 below.
                        log.Warn("DoCheque() - Failed to set contractor attributes");
                    }
                }
                
                int itemCategoryValue = -1;
                if (itemCategory != 1) // 1 is a default value in our driver
                {
                    itemCategoryValue = itemCategory;
                }

                int transferTypeValue = -1;
                if (transferType != 4) // 4 is a default value in our driver
                {
                    transferTypeValue = transferType;
                }

                // Quantity and price are converted to the driver's integer units. Category and
                // transfer type are -1 when they equal the driver defaults noted above.
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().Item2(
                        Helpers.CashRegisterHelper.ToIntQuantity(quantity),
                        Helpers.CashRegisterHelper.ToCoins(price),
                        itemName,
                        taxId,
                        itemCategoryValue,
                        transferTypeValue);
                });

                CheckFatalError(errorCodeAccurate, true);
                totalDiscountSum += item.DiscountSum;
                totalIncreaseSum += item.IncreaseSum;
            }

            // A null reading means the device total could not be read or parsed. The open cheque
            // is cancelled before the exception is thrown.
            var totalSumGot = GetIntRegister(EExtDeviceInfo.ReceiptTotal);
            if (totalSumGot == null)
            {
                log.Error("DoCheque() - GetIntRegister failed to read total sum from FR");
                ResetFiscalPrinter();
                throw new DeviceException(Spark115Resources.Error_TotalSum);
            }

            // With item sums of 1050 and 225 coins, the device must report 1275. Any difference
            // cancels the cheque and throws before a payment is registered.
            if (totalSumGot.Value != totalSum)
            {
                log.Error($"DoCheque() - Calculated sum: {totalSum} does not match actual sum: {totalSumGot.Value}");
                ResetFiscalPrinter();
                throw new DeviceException(Spark115Resources.Error_CalculatedDataIsNotMatchActual);
            }

            log.Info($"DoCheque() - TotalSum: {totalSum}");

            if (!chequeTask.IsOfdElectronicChequeOnly)
            {
                var discountByNameText = Spark115Resources.DiscountText;
                var surchargeByNameText = Spark115Resources.SurchargeText;
                // Width of font 0 in characters. The discount and surcharge lines are laid out to
                // it by GetJustifiedText with two decimal places.
                var width = (int)settings.Font0Width.Value.Value;
                if (totalDiscountSum != null && totalDiscountSum > 0)
                {
                    var discountString = CashRegisterHelper.GetJustifiedText(discountByNameText,
                        totalDiscountSum.Value, 2, width);
                    XElement elem = new XElement("doc", new XElement("f0", discountString));
                    // isFiscal is true, so PrintXElement prints the line inside the open cheque
                    // and does not open or close a free document.
                    PrintXElement(elem, true);
                }

                if (totalIncreaseSum != null && totalIncreaseSum > 0)
                {
                    var surchargeString = CashRegisterHelper.GetJustifiedText(surchargeByNameText,
                        totalIncreaseSum.Value, 2, width);
                    XElement elem = new XElement("doc", new XElement("f0", surchargeString));
                    PrintXElement(elem, true);
                }
            }

            if (chequeTask.RoundSum != null && chequeTask.RoundSum.Value != 0
            ) //подрассчитать сумму для округления и корректировки окончательной суммы чека
            {
                // The sign is inverted: a RoundSum of 0.30 is sent as the negative of its coin
                // value, and a negative RoundSum becomes a positive correction.
                var sumInCoins = CashRegisterHelper.ToCoins(chequeTask.RoundSum.Value);

                int errorCodeAccurate = 0;
                log.Info($"DoCheque() - AbsoluteCorrection(sum = {sumInCoins}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AbsoluteCorrection(-sumInCoins);
                });
                CheckFatalError(errorCodeAccurate, true);
            }

            bool paymentAdded = false;

            // For refunds the free text is printed before the payments are added. For sales it is
            // printed after them, further below.
            if (!chequeTask.IsOfdElectronicChequeOnly && isRefund)
            {
                Document document = chequeTask.TextBeforeCheque;
                if (document != null)
                {
                    log.Info("DoCheque() - TextBeforeCheque");
                    PrintXElement((XElement)document, true);
                }

                Document document1 = chequeTask.TextAfterCheque;
                if (document1 != null)
                {
                    log.Info("DoCheque() - TextAfterCheque");
                    PrintXElement((XElement)document1, true);
                }
            }

            foreach (ChequePayment cardPayment in chequeTask.CardPayments)
            {
                int errorCodeAccurate = 0;
                // Each card payment becomes one AddPay with its sum in coins, formatted as a plain
                // integer string.
                var sumInCoins = CashRegisterHelper.ToCoins(cardPayment.Sum);

                //PaymentRegisterId is not a payment number, is should be retrieved from fiscal registrator
                int paymentNumber = 1;
                // When PaymentRegisterId is not an integer, int.TryParse sets paymentNumber to 0,
                // and 0 is what AddPay receives.
                if (!cardPayment.IsDefaultNonCash)
                {
                    //have to extract payment number as a single digit manually since device does not desires to deal with it on its own
                    int.TryParse(cardPayment.PaymentRegisterId, out paymentNumber);
                }

                log.Info($"DoCheque() - AddPay(paymentNumber = {paymentNumber}, sum={cardPayment.Sum}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AddPay(paymentNumber, sumInCoins.ToString());
                });
                CheckFatalError(errorCodeAccurate, true);
                paymentAdded = true;
            }

            // Prepayment uses id 5, which is PaymentType_Prepayment in PaymentTypes.
            if (chequeTask.PrepaymentSum > 0)
            {
                int errorCodeAccurate = 0;
                var sumInCoins = CashRegisterHelper.ToCoins(chequeTask.PrepaymentSum);
                log.Info($"DoCheque() - AddPay(paymentNumber = {5} (prepayment), sum = {chequeTask.PrepaymentSum}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AddPay(5, sumInCoins.ToString());
                });
                CheckFatalError(errorCodeAccurate, true);
                paymentAdded = true;
            }

            // Credit uses id 7, which is PaymentType_Credit in PaymentTypes.
            if (chequeTask.CreditSum > 0)
            {
                int errorCodeAccurate = 0;
                var sumInCoins = CashRegisterHelper.ToCoins(chequeTask.CreditSum);
                log.Info($"DoCheque() - AddPay(paymentNumber = {7} (credit), sum = {chequeTask.CreditSum}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AddPay(7, sumInCoins.ToString());
                });
                CheckFatalError(errorCodeAccurate, true);
                paymentAdded = true;
            }

            // ConsiderationSum uses id 6, which is PaymentType_Other in PaymentTypes.
            if (chequeTask.ConsiderationSum > 0)
            {
                int errorCodeAccurate = 0;
                var sumInCoins = CashRegisterHelper.ToCoins(chequeTask.ConsiderationSum);
                log.Info($"DoCheque() - AddPay(paymentNumber = {6} (credit), sum = {chequeTask.ConsiderationSum}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AddPay(6, sumInCoins.ToString());
                });
                CheckFatalError(errorCodeAccurate, true);
                paymentAdded = true;
            }

            // A cash line with id 8 is added whenever there is cash, and also when no other
            // payment was added. A cheque with no payments at all therefore gets AddPay(8) with
            // the coin string of a zero CashPayment.
            if (chequeTask.CashPayment > 0 || !paymentAdded)
            {
                int errorCodeAccurate = 0;
                var cashSumInCoins = CashRegisterHelper.ToCoins(chequeTask.CashPayment);
                log.Info($"DoCheque() - AddPay(paymentNumber = {8} (credit), sum = {chequeTask.CashPayment}");
                TrySeveralTimes(() =>
                {
                    return errorCodeAccurate = GetDriver().AddPay(8, cashSumInCoins.ToString());
                });
                CheckFatalError(errorCodeAccurate, true);
            }

            // For a sale, the free text is printed after the payments and before EndDocSB, so it
            // stays inside the fiscal document.
            if (!chequeTask.IsOfdElectronicChequeOnly && !isRefund)
            {
                Document document = chequeTask.TextBeforeCheque;
                if (document != null)
                {
                    PrintXElement((XElement)document, true);
                }

                Document document1 = chequeTask.TextAfterCheque;
                if (document1 != null)
                {
                    PrintXElement((XElement)document1, true);
                }
            }

            // The cache is dropped before closing, so that GetCashRegisterData below reads
            // counters that include this cheque and does not reuse a string read earlier.
            ResetFnRegistrationInfoCached();
            log.Info("DoCheque() - EndDocSB()");

            int endDocSbErrorCode = 0;
            TrySeveralTimes(() =>
            {
                return endDocSbErrorCode = GetDriver().EndDocSB();
            });
            CheckFatalError(endDocSbErrorCode, true);

            // The counters are read after EndDocSB. The VAT totalizers are computed locally from
            // the task, not read from the device.
            var result = GetCashRegisterData(Spark115Resources.Message_FiscalReceiptCompleted);
            result.ChequeVatTotalizers = CalcChequeVatTotalizers(chequeTask);
            var orderId = chequeTask.OrderId;
            // The number of the document just closed. It is used to fetch its fiscal tags and to
            // fill FD in the external data.
            var fdNumberTag = GetTextDeviceInfo(EExtDeviceInfo.FnDocumentNumber);

            if (int.TryParse(fdNumberTag, NumberStyles.Number, CultureInfo.InvariantCulture, out var fdNumber))
            {
                log.Info($"DoCheque() - fdNumber: {fdNumber}");
                var order = operationService.TryGetOrderById(orderId);
                if (order != null)
                {
                    try
                    {
                        // Reuses the public GetDocumentFiscalTags. A new random task id is
                        // generated, and the cashier fields are copied from the cheque task.
                        var getDocumentTask = new GetFiscalTagsTask(fdNumber, Guid.NewGuid(), chequeTask.CashierName, chequeTask.CashierId, chequeTask.CashierTaxpayerId);
                        var documentResult = GetDocumentFiscalTags(getDocumentTask, operationService.TryGetUserById(chequeTask.CashierId));

                        var purchaseSignByteString = CashRegisterHelper.GetTag(documentResult, 1077); // FiscalSign
                        var fnNumberTag = CashRegisterHelper.GetTag(documentResult, 1041);
                        var dateTimeTag = CashRegisterHelper.GetTag(documentResult, 1012);

                        // FPD turns the hex tag text into a 10-digit decimal string.
                        // FiscalDateTime is reformatted to minute precision by
                        // ConvertTlvToExternalDateTimeFormat.
                        var fiscalData = new FiscalData
                        {
                            FN = fnNumberTag,
                            FD = fdNumber.ToString(CultureInfo.InvariantCulture),
                            FPD = ConvertTlvByteArrayToFpd(purchaseSignByteString),
                            FiscalDateTime = ConvertTlvToExternalDateTimeFormat(dateTimeTag)
                        };
                        log.Info("DoCheque() - AddOrderExternalData: " + JsonConvert.SerializeObject(fiscalData));
                        operationService.AddOrderExternalData("FiscalData",
                            new ExternalDataItem(JsonConvert.SerializeObject(fiscalData), true), order,
                            operationService.GetDefaultCredentials());
                    }
                    catch (Exception ex)
                    {
                        // By this point the cheque is already closed on the device. Any failure
                        // while reading tags or storing data is logged only, and the result is
                        // still returned.
                        log.Error("DoCheque() - Failed to get document number for check", ex);
                    }
                }
                else
                {
                    log.Warn($"Failed to write ExternalData. Order with {orderId} is not exist");
                }
            }
            else
            {
                log.Warn("DoCheque() - Failed to get fd number. Invalid string: " + fdNumberTag);
            }
            log.Info("DoCheque() - Ok");
            return result;
        }

        /// <summary>
        /// Fills only the requested fields. Most come from the registration string, read once
        /// before the loop, or from individual driver registers. A field the switch does not handle
        /// is logged and left at its default value in the result.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            log.Info("GetCashRegisterStatus()");
            PrepareTask(task);

            var statusFields = task.StatusFields;

            var result = new CashRegisterStatus();

            GetCachedOrReadFnRegistrationInfo();

            foreach (var statusField in statusFields)
            {
                log.Info($"GetCashRegisterStatus(): {statusField}");
                
                switch (statusField)
                {
                    case CashRegisterStatusField.RegisterDateTime:

                        // Built from the date and time fields of the cached registration string.
                        // HaveRegisterDateTime is false when either field does not parse.
                        result.RegisterDateTime = GetTextDeviceDateTimeValue();
                        result.HaveRegisterDateTime = result.RegisterDateTime != null;
                        log.Info($"GetCashRegisterStatus() - RegisterDateTime: {result.RegisterDateTime}");
                        break;
                    case CashRegisterStatusField.OfdBufferedDocuments:

                        result.OfdBufferedDocuments = GetIntRegister(EExtDeviceInfo.FnBufferedDocumentsCount);
                        log.Info($"GetCashRegisterStatus() - OfdBufferedDocuments: {result.OfdBufferedDocuments}");
                        break;
                    case CashRegisterStatusField.OfdKkmRegistrationNumber:

                        result.OfdKkmRegistrationNumber = GetStrValue(registrationInfoCached, ETextDeviceInfo.RegNumberOffset, 20);
                        log.Info($"GetCashRegisterStatus() - KkmRegistrationNumber: {result.OfdKkmRegistrationNumber}");
                        break;
                    case CashRegisterStatusField.OfdTaxpayerIdNumber:

                        result.OfdTaxpayerIdNumber = GetStrValue(registrationInfoCached, ETextDeviceInfo.RegTaxpayerNumberOffset, 12);
                        log.Info($"GetCashRegisterStatus() - TaxpayerIdNumber: {result.OfdTaxpayerIdNumber}");
                        break;
                    case CashRegisterStatusField.OfdDocumentNumber:

                        result.OfdDocumentNumber = ReadFnDocumentNumber();
                        log.Info($"GetCashRegisterStatus() - OfdDocumentNumber: {result.OfdDocumentNumber}");
                        break;
                    case CashRegisterStatusField.SessionStatus:

                        var shiftStatus = GetShiftStatus();

                        // Expired and any unknown status map to 2, open maps to 1 and closed to 0.
                        result.SessionStatus = shiftStatus switch
                        {
                            EShiftStatus.StatusOpened => 1,
                            EShiftStatus.StatusClosed => 0,
                            _ => 2
                        };

                        log.Info($"GetCashRegisterStatus() - SessionStatus: {result.SessionStatus}");
                        break;
                    case CashRegisterStatusField.SerialNumber:

                        result.SerialNumber = GetStrValue(registrationInfoCached, ETextDeviceInfo.SerialNumberOffset, 14);
                        log.Info($"GetCashRegisterStatus() - SerialNumber: {result.SerialNumber}");
                        break;
                    case CashRegisterStatusField.SessionNumber:

                        result.SessionNumber = GetIntValue(registrationInfoCached, ETextDeviceInfo.SessionNumberOffset, 4);
                        log.Info($"GetCashRegisterStatus() - SessionNumber: {result.SessionNumber}");
                        break;
                    case CashRegisterStatusField.SalesSumTotal:

                        result.SalesSumTotal = (double?)GetDecimalFromCoinsRegister(EExtDeviceInfo.RegSalesSumTotal);
                        log.Info($"GetCashRegisterStatus() - SalesSumTotal: {result.SalesSumTotal}");
                        break;
                    case CashRegisterStatusField.SalesSum:

                        result.SalesSum = (double?)GetDecimalFromCoinsRegister(EExtDeviceInfo.RegSalesSum);
                        log.Info($"GetCashRegisterStatus() - SalesSum: {result.SalesSum}");
                        break;
                    case CashRegisterStatusField.RefundsCount:

                        result.RefundsCount = GetIntRegister(EExtDeviceInfo.RegRefundsCount);
                        log.Info($"GetCashRegisterStatus() - RefundsCount: {result.RefundsCount}");
                        break;
                    case CashRegisterStatusField.RefundsSum:

                        result.RefundsSum = (double?)GetDecimalFromCoinsRegister(EExtDeviceInfo.RegRefundsSum);
                        log.Info($"GetCashRegisterStatus() - RefundsSum: {result.RefundsSum}");
                        break;
                    case CashRegisterStatusField.CancelCount:
                        // Each cancel field makes sure the "Sh" reply is cached. When both cancel
                        // fields are requested, the second one reuses the reply while it is inside
                        // the reuse window.
                        GetCachedOrReadCancelInfo();
                        result.CancelCount = ReadCancelCount(cancelInfoCached);
                        log.Info($"GetCashRegisterStatus() - CancelCount: {result.CancelCount}");
                        break;
                    case CashRegisterStatusField.CancelSum:
                        GetCachedOrReadCancelInfo();
                        result.CancelSum =
                            (double?)CashRegisterHelper.FromCoins(ReadCancelSum(cancelInfoCached));
                        log.Info($"GetCashRegisterStatus() - CancelSum: {result.CancelSum}");
                        break;
                    case CashRegisterStatusField.CashPaymentSum:

                        result.CashPaymentSum = (double?)GetDecimalFromCoinsRegister(EExtDeviceInfo.RegCashSum);
                        log.Info($"GetCashRegisterStatus() - CashPaymentSum: {result.CashPaymentSum}");
                        break;
                    case CashRegisterStatusField.NonCashPaymentsSum:

                        // Sums the registers from RegPaymentType1 up to enum value 24. If any
                        // register cannot be read or parsed, the whole total becomes null and the
                        // loop stops.
                        result.NonCashPaymentsSum = 0;
                        for (var nonCashPaymentType = EExtDeviceInfo.RegPaymentType1; (int)nonCashPaymentType <= 24; nonCashPaymentType++)
                        {
                            var nonCashPaymentSum = GetDecimalFromCoinsRegister(nonCashPaymentType);
                            if (nonCashPaymentSum == null)
                            {
                                result.NonCashPaymentsSum = null;
                                break;
                            }
                            result.NonCashPaymentsSum += (double)nonCashPaymentSum.Value;
                            log.Info($"GetCashRegisterStatus() - NonCashPaymentType: {nonCashPaymentType}, NonCashPaymentSum: {nonCashPaymentSum}");
                        }

                        log.Info($"GetCashRegisterStatus() - NonCashPaymentsSum: {result.NonCashPaymentsSum}");
                        break;
                    case CashRegisterStatusField.SalesCount:

                        result.SalesCount = GetIntRegister(EExtDeviceInfo.RegSalesCount);
                        log.Info($"GetCashRegisterStatus() - SalesCount: {result.SalesCount}");

                        break;
                    default:
                        log.Info($"GetCashRegisterStatus() - Unsupported status field: {statusField}");
                        break;
                }
            }

            log.Info("GetCashRegisterStatus() - Ok");
            return result;
        }

        /// <summary>
        /// Печать Х - отчета.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("DoXReport()");

            PrepareTask(task);

            int errorCodeAccurate = 0;
            // TotalRep prints the X report. A failure is checked without cancelling a document,
            // because none is open.
            TrySeveralTimes(() =>
            {
                return errorCodeAccurate = GetDriver().TotalRep();
            });
            CheckFatalError(errorCodeAccurate, false);

            var result =
                GetCashRegisterData(Spark115Resources.Message_XReportPrinted);
            log.Info("DoXReport() - Ok");
            return result;
        }

        /// <summary>
        /// Печать Z - отчета (закрытие смены). Если смена уже закрыта, отчет не печатается
        /// </summary>
        /// <param name="cafeSession"></param>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoZReport([CanBeNull] ICafeSession cafeSession, ZReportTask task, IUser cashier,
            IViewManager viewManager)
        {
            log.Info("DoZReport()");

            PrepareTask(task);

            // As in DoCheque, the cached registration info is cleared so that the data read after
            // the shift closes is fresh.
            ResetFnRegistrationInfoCached();
            int ret = 0;
            // Up to three attempts. A failure with extended code 43 counts as "already closed" and
            // returns normally. A recovered error is retried. On success, ResetErrorOrThrow
            // returns false and ends the loop. An unrecoverable error throws from inside
            // ResetErrorOrThrow.
            for (var i = 0; i < 3; i++)
            {
                log.Info($"DoZReport() - Try to close shift - {i}");
                ret = GetDriver().CloseShift();
                if (ret != 0 && GetDriver().GetExtendedErrorCode() == 43)
                {
                    log.Info("DoZReport() - Shift already closed");
                    return GetCashRegisterData(Spark115Resources.Message_ShiftAlreadyClosed);
                }
                if(!ResetErrorOrThrow(ret, false))
                {
                    break;
                }
            }

            // Reached after success, or after three recovered failures. In the second case the
            // last CloseShift code is turned into an exception.
            CheckFatalError(ret, false);

            log.Info("DoZReport() - Ok");
            return GetCashRegisterData(Spark115Resources.Message_ZReportPrinted);
        }

        /// <summary>
        ///  Печать текстового документа
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("PrintText()");

            PrepareTask(task);

            // Printed as a non-fiscal free document. A null document makes PrintXElement return
            // before it prints anything.
            PrintXElement((XElement)task.Document, false);

            log.Info("PrintText() - Ok");
            return GetCashRegisterData(Spark115Resources.Message_TextPrinted);
        }

        /// <summary>
        /// Открытие смены, перед открытием смены необходимо получить её статус
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("DoOpenSession()");

            PrepareTask(task);

            var shiftStatus = GetShiftStatus();

            // An expired shift counts as open here, so no OpenShift is attempted and the "already
            // opened" message is returned.
            if (shiftStatus == EShiftStatus.StatusOpened || shiftStatus == EShiftStatus.StatusExpired)
            {
                log.Info("DoOpenSession() - Session already opened");
                return GetCashRegisterData(Spark115Resources.Message_ShiftAlreadyOpened);
            }

            // The cache is dropped before opening, so the data returned afterwards reflects the
            // new shift.
            ResetFnRegistrationInfoCached();
            OpenShift();

            log.Info("DoOpenSession() - Ok");
            return GetCashRegisterData(Spark115Resources.Message_SessionOpened);
        }

        /// <summary>
        /// Внесение денег в кассу кассиром(изменение состояния ящика)
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("DoPayIn()");

            PrepareTask(task);

            int errorCodeAccurate = 0;
            var sumInCoinsString =
                CashRegisterHelper.ToCoins(task.Sum).ToString(CultureInfo.InvariantCulture);
            TrySeveralTimes(() =>
            {
                // Id 8 is the cash payment type in PaymentTypes. The sum is sent in coins as an
                // invariant-culture string.
                return errorCodeAccurate = GetDriver().CashIn(8, sumInCoinsString);
            });
            CheckFatalError(errorCodeAccurate, false);

            log.Info("DoPayIn() - Ok");
            return GetCashRegisterData(Spark115Resources.Message_CashInSucceeded);
        }

        /// <summary>
        /// Выплата денег из кассы кассиром(изменение состояния ящика)
        /// </summary>
        /// <param name="task"></param>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("DoPayOut()");

            PrepareTask(task);

            int errorCodeAccurate = 0;
            var sumInCoinsString =
                CashRegisterHelper.ToCoins(task.Sum).ToString(CultureInfo.InvariantCulture);
            TrySeveralTimes(() =>
            {
                return errorCodeAccurate = GetDriver().CashOut(8, sumInCoinsString);
            });
            CheckFatalError(errorCodeAccurate, false);

            log.Info("DoPayOut() - Ok");

            return GetCashRegisterData(Spark115Resources.Message_CashOutSucceeded);
        }

        /// <summary>
        /// Открыть выдвижной ящик.
        /// </summary>
        /// <param name="cashier"></param>
        /// <param name="viewManager"></param>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            log.Info("OpenDrawer()");
            // Runs without PrepareTask, so cashier and access key are not resent before opening
            // the drawer.
            var ret = GetDriver().OpenCDrw();
            CheckFatalError(ret, false);
            log.Info("OpenDrawer() - Ok");
        }

        public bool IsDrawerOpened()
        {
            log.Info("IsDrawerOpened()");
            // ChkCDrw reports the drawer state through its return value. -3 means open and -2
            // means closed. Any other value throws. GetLastError is checked first, through
            // CheckFatalError(false).
            int ret = GetDriver().ChkCDrw();
            CheckFatalError(false);
            const int errNum = -2;
            const int terminalErr = -3;
            if (ret != errNum && ret != terminalErr)
            {
                log.Error($"IsDrawerOpened() - Unexpected result: {ret}");
                throw new DeviceException(Spark115Resources.Error_CashDrawer);
            }

            bool result = ret == terminalErr;
            log.Info("IsDrawerOpened() - Ok");
            return result;
        }

        public QueryInfoResult GetQueryInfo()
        {
            log.Info("GetQueryInfo()");

            // The static lists are handed out by reference, so a caller that changes them changes
            // them for every instance.
            var result = new QueryInfoResult();
            result.PaymentTypesInfo = PaymentTypes;
            result.CapQueryElectronicJournalByLastSession = false;
            result.TaxesInfo = VatTable;
            result.SupportedCommands = supportedCommands;

            log.Info("GetQueryInfo() - Ok");
            return result;
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
        {
            log.Info("DirectIo()");

            if (task.CommandCode == null)
            {
                throw new ArgumentException(nameof(task));
            }
            log.Info("DirectIo() command: " + task.CommandCode);

            // An unknown command returns an empty result and does not throw.
            switch (task.CommandCode)
            {
                case ReloadDriverCommand:
                    return ReloadDriverDirectIo(task);
                case GetHeaderLinesCommand:
                    return GetHeadersDirectIo(task);
                case SetHeaderLinesCommand:
                    return SetHeadersDirectIo(task);
                default:
                    log.Warn("DirectIo() - Unknown command: " + task.CommandCode);
                    return new DirectIoResult();
            }
        }

        /// <summary>
        /// Процедура посылает ККМ команду закрытия чека bill помеченного как предварительный.
        /// Не поддерживается.
        /// </summary>
        /// <param name="billTask"></param>
        /// <param name="viewManager"></param>
        /// <returns></returns>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            log.Info("DoBillCheque()");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Перевод дисплея покупателя в режим ожидания. Не поддерживается.
        /// </summary>
        /// <param name="timeToIdle"></param>
        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            log.Info("CustomerDisplayIdle()");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Вывод текста на дисплей покупателя. Не поддерживается.
        /// </summary>
        /// <param name="task"></param>
        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            log.Info("CustomerDisplayText()");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reports the printer's capabilities to the host. The font widths are derived from the
        /// normalised Font0Width, and fonts 1 and 2 share the wide width from GetWideFontWidth.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            var font0Width = (int) GetFontWidthOrDefault(settings.Font0Width.Value);

            var result = new CashRegisterDriverParameters();
            result.CanPrintText = true;
            result.CanPrintBarcode = true;
            result.CanPrintLogo = false;
            result.CanPrintQRCode = true;
            result.CanUseFontSizes = true;
            result.Font0Width = font0Width;
            result.Font1Width = CashRegisterHelper.GetWideFontWidth(font0Width);
            result.Font2Width = CashRegisterHelper.GetWideFontWidth(font0Width);
            result.IsCancellationSupported = false;
            result.IsBillTaskSupported = false;
            result.ZeroCashOnClose = true;
            result.PrintDetailedChequeWithPrepay = true;

            return result;
        }

        /// <summary>
        /// Запрос настроек устройства (например COM-порта) для тех устройств, которые умеют определять/подбирать настройки устройства автоматически.
        /// </summary>
        /// <param name="task">Объект с параметрами запроса.</param>
        /// <returns>Результат обработки задания.</returns>
        public AutosearchDeviceSettingsResult SearchSettings(AutosearchDeviceSettingsTask task)
        {
            log.Info("SearchSettings()");
            // Each detected COM setting becomes a string setting whose name and label are both the
            // dictionary key.
            var serialPortChecker = new SerialPortChecker(null);
            var deviceSettingList = serialPortChecker.GetComSettingsDictionary().Select<KeyValuePair<string, string>, DeviceSetting>(a =>
            {
                DeviceStringSetting deviceStringSetting = new DeviceStringSetting();
                deviceStringSetting.Name = a.Key;
                deviceStringSetting.Label = a.Key;
                deviceStringSetting.Value = a.Value;
                return deviceStringSetting;
            }).ToList();
            log.Info("SearchSettings() - Ok");
            return new AutosearchDeviceSettingsResult(deviceSettingList);
        }

        /// <summary>
        /// Настройка параметров устройства через служебное приложение.
        /// </summary>
        /// <param name="task">Объект с параметрами запроса.</param>
        /// <returns>Результат обработки задания.</returns>
        public ConfigureDeviceSettingsResult ConfigureSettings(ConfigureDeviceSettingsTask task)
        {
            log.Info("ConfigureSettings()");

            var registryKeyPaths = new[] { @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SparkSrvSvc" };
            // The service app is expected next to this plugin's assembly. It must pass
            // FileValidator before anything else happens.
            var servicePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Brarovo.Front.Api.CashRegisterServiceApp.exe");

            if (!new FileValidator(GetType()).IsFileValid(servicePath))
            {
                log.Error(@"Cash register service app file is not valid. Path: " + servicePath);
                return new ConfigureDeviceSettingsResult(false);
            }

            string sparkServicePath = null;
            try
            {
                // Takes the ImagePath of the first listed service key that has one. A missing
                // value or key gives null, and the loop moves on.
                foreach (var path in registryKeyPaths)
                {
                    var registryValue = RegistryHelper.GetStringRegistryValue(path, "ImagePath");
                    sparkServicePath = registryValue;
                    if (registryValue != null)
                    {
                        break;
                    }
                }
            }
            catch(SecurityException securityException)
            {
                log.Error("The current account doesn't have permission to access the registry section", securityException);
                return new ConfigureDeviceSettingsResult(false);
            }
            
            if (sparkServicePath == null)
            {
                log.Error("Can't get spark service path from registry");
                return new ConfigureDeviceSettingsResult(false);
            }

            // config.ini is expected in the directory that holds the service executable named in
            // ImagePath.
            var dataSettingsPath = Path.Combine(Path.GetDirectoryName(sparkServicePath), "config.ini");

            var arg = ServiceAppHelper.BuildServiceAppArgs("SparkSrvSvc", dataSettingsPath, task.Settings);
            // Blocks until the service app finishes. Item1 tells whether it ran, and Item2 holds
            // the execution status and exit code.
            var result = RunApplicationService.TryInvokeAsync(servicePath, arg).GetAwaiter().GetResult();
            var resultMessage =
                $"ResultStatus: {result.Item2.ExecutionResult}" +
                (result.Item1 ? $". ExitCode: {result.Item2.ExitCode}" : "");
            log.Info($"ConfigureSettings() - RunApplication. {resultMessage}");
            // Success requires that the app ran and exited with code 0.
            return new ConfigureDeviceSettingsResult(result.Item1 && result.Item2.ExitCode == 0);
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier)
        {
            throw new NotSupportedException();
        }

        public void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// step 3 in full FFD flow
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        /// <exception cref="DeviceException"></exception>
        public FiscalTagsResult GetDocumentFiscalTags(GetFiscalTagsTask task, IUser cashier)
        {
            log.Info($"GetDocumentFiscalTags(fdNumber={task.FdNumber})");

            var fiscalTags = new List<FiscalTag>();

            // Selects the document by its FD number, encoded by NumberToBcd48 with size 4. The
            // reply body is what follows "Suk" in the driver's answer.
            var response = SendDirectCmd("Suk" + ProtocolHelper.NumberToBcd48(task.FdNumber, 4), "Suk");

            // A body shorter than 20 characters is treated as "document not found" and thrown with
            // code -346.
            if (response.Length < 4 * 5)
            {
                SparkThrow(-346, Spark115Resources.Error_DocumentNotFound);
            }

            // The four characters at offset 8 of the body are decoded as an unsigned number and
            // returned as the document's tag.
            var tag = (int)ProtocolHelper.Bcd48ToUnsignedNumber(response.Substring(2 * 4, 4));
            // Each "Sul" returns the next TLV tag of the selected document. Reading stops at the
            // first reply shorter than 18 characters. A reply without the header throws from
            // SendDirectCmd.
            while (true)
            {
                response = SendDirectCmd("Sul", "Sul");
                if (response.Length < 18)
                {
                    break;
                }

                var fiscalTag = ProtocolHelper.ParseFiscalTag(response);
                fiscalTags.Add(fiscalTag);
            }

            log.Info("GetDocumentFiscalTags() - Ok");

            return new FiscalTagsResult(tag, fiscalTags);
        }

        /// <summary>
        /// Sends a raw command through descriptor -103 and reads the reply from the same
        /// descriptor. With an empty header the reply is ignored and an empty string is returned.
        /// Otherwise everything after the first ordinal match of the header is returned: "xxSKabc"
        /// with header "SK" gives "abc". No match throws with code -319.
        /// </summary>
        private string SendDirectCmd(string request, string expectedResponseHeader)
        {
            int retValue = GetDriver().SetDescriptor(-103, request);
            CheckFatalError(retValue, false);
            string response = GetDriver().GetTextDeviceInfo(-103);

            if (string.IsNullOrEmpty(expectedResponseHeader))
            {
                return string.Empty;
            }

            int pos = response.IndexOf(expectedResponseHeader, StringComparison.Ordinal);
            if (pos == -1)
            {
                SparkThrow(-319, Spark115Resources.Error_WrongKkmResponse);
            }

            return response.Substring(pos + expectedResponseHeader.Length,
                response.Length - pos - expectedResponseHeader.Length);
        }

        /// <summary>
        /// A reload without releasing the COM object: deinitialise, wait one second, initialise
        /// again. Cached pos number, taxation system and cashier are cleared by DeinitDevice and
        /// sent again.
        /// </summary>
        private DirectIoResult ReloadDriverDirectIo(DirectIoTask task)
        {
            StopDriverInternal(false);
            Thread.Sleep(1000);
            StartDriverInternal(false);
            log.Info("DirectIo() - ReloadDriver Ok");
            return new DirectIoResult();
        }

        /// <summary>
        /// Header line keys must be exactly one ASCII or Unicode digit, so "0" to "9" pass while
        /// "10" and "" fail.
        /// </summary>
        public bool IsSingleDigit(string input)
        {
            return input != null && input.Length == 1 && char.IsDigit(input[0]);
        }

        /// <summary>
        /// Every key is checked before any command is sent, so a bad key fails without partial
        /// reads. For key "3" the command is "SK3". The reply echoes the key first, and that echo
        /// is stripped before decoding from driverEncoding into sparkEncoding.
        /// </summary>
        private DirectIoResult GetHeadersDirectIo(DirectIoTask task)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (task.Parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in task.Parameters)
                {
                    if (!IsSingleDigit(parameter.Key))
                    {
                        throw new DeviceException(Spark115Resources.Error_InvalidLineNumberFormat, new object[] { parameter.Key });
                    }
                }
                foreach (KeyValuePair<string, string> item in task.Parameters)
                {
                    string response = DecodeSparkString(SendDirectCmd("SK" + item.Key, "SK"));
                    if (response.StartsWith(item.Key))
                    {
                        response = response.Substring(item.Key.Length);
                    }
                    result.Add(item.Key, response);
                }
            }
            return new DirectIoResult(null, result);
        }

        /// <summary>
        /// Every key is validated before any write, so a bad key leaves all header lines unchanged.
        /// Key "3" with text T sends "PH3" followed by T converted into Windows-1251 form. The
        /// empty header tells SendDirectCmd not to check the reply.
        /// </summary>
        private DirectIoResult SetHeadersDirectIo(DirectIoTask task)
        {
            if (task.Parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in task.Parameters)
                {
                    if (!IsSingleDigit(parameter.Key))
                    {
                        throw new DeviceException(Spark115Resources.Error_InvalidLineNumberFormat, new object[] { parameter.Key });
                    }
                }
                foreach (KeyValuePair<string, string> item in task.Parameters)
                {
                    string respons = EncodeSparkString(item.Value);
                    SendDirectCmd("PH" + item.Key + respons, "");
                }
            }
            return new DirectIoResult();
        }

        /// <summary>
        /// Prints the child elements of a document element line by line. Text is gathered in a
        /// buffer that is flushed before barcodes, at page cuts, near 16384 characters, and at the
        /// end. Non-fiscal prints run inside a free document that is opened here, and closed here
        /// or at a pagecut. Fiscal prints are added to the cheque already open.
        /// </summary>
        private void PrintXElement(XElement xElement, bool isFiscal)
        {
            log.Info($"PrintXElement(). IsFiscal: {isFiscal}");

            if (xElement == null)
            {
                return;
            }

            var width = (int)settings.Font0Width.Value.Value;

            //Note This is crazy hack.
            //banner in view designer settings is saying that receipt width is increased with following code
            //but actually have no idea where it is checked.
            //therefore I've decided to add such hack that enables expanded receipt
            //and prints everything with double width characters (at least attempts to)
            bool isWideReceipt = width > DefaultFont0Width;

            log.Info($"PrintXElement(). Width: {width}, IsWideReceipt: {isWideReceipt}");

            var opened = isFiscal;
            string buffer = string.Empty;

            // OpenDocument returns true only when it started a free document. For fiscal prints it
            // returns false, so the EndFreeDoc call at the end is skipped.
            opened = OpenDocument(isFiscal, opened);

            foreach (var element in xElement.Elements())
            {
                var lineInfo = element.Name.LocalName;
                var attributes = element.HasAttributes
                    ? element.Attributes()
                        .ToDictionary(a => a.Name.LocalName, a => a.Value)
                    : new Dictionary<string, string>();
                // Each element's local name selects the action. Its text is the content, and its
                // attributes, keyed by local name, carry options such as the QR size.
                opened = PrintLine(lineInfo, element.Value, attributes, isFiscal, opened, width, isWideReceipt, ref buffer);
            }

            //print accumulated text in buffer
            BufferReleaseAndPrint(ref buffer, isWideReceipt);
            // Closes the free document only when one is still open. A trailing pagecut has already
            // closed it.
            if (!isFiscal & opened)
            {
                int retCode = GetDriver().EndFreeDoc();
                CheckFatalError(retCode, true);
            }

            log.Info("PrintXElement() - Ok");
        }

        /// <summary>
        /// Handles one element and returns whether a free document is open afterwards. pagecut
        /// closes the current free document, and the next f0, f1 or f2 line opens a new one.
        /// </summary>
        private bool PrintLine(string fontTag, string line, Dictionary<string, string> attributes,
            bool isFiscal, bool isOpened,
            int width, bool isWideReceipt, ref string buffer)
        {
            var opened = isOpened;

            switch (fontTag)
            {
                case "pagecut":
                    // Pending text is flushed first so that it lands in the document being closed.
                    if (!isFiscal & isOpened)
                    {
                        BufferReleaseAndPrint(ref buffer, isWideReceipt);
                        int retCode = GetDriver().EndFreeDoc();
                        CheckFatalError(retCode, true);
                        opened = false;
                    }
                    break;
                case "f0":
                case "f1":
                case "f2":
                    if (!isFiscal && !isOpened)
                    {
                        // Up to three attempts to open a free document, with recoverable errors
                        // handled by ResetErrorOrThrow. The document is marked as open after the
                        // loop either way.
                        for (int count = 0; count < 3; count++)
                        {
                            int ret = GetDriver().StartFreeDoc();
                            if (!ResetErrorOrThrow(ret))
                            {
                                break;
                            }
                        }

                        opened = true;
                    }

                    PrintFontText(ref buffer, line, fontTag, isFiscal, width, isWideReceipt);
                    break;

                case "barcode":
                    PrintBarcode(ref buffer, line, isWideReceipt);
                    break;

                case "qrcode":
                    string qrCodeSize;
                    // A missing size is only logged. PrintQrCode then receives null and uses
                    // defaultQrSize.
                    if (!attributes.TryGetValue("size", out qrCodeSize))
                    {
                        log.Info($"Can't get size attribute from element. Name: {line}");
                    }
                    PrintQrCode(ref buffer, line, isWideReceipt, qrCodeSize);
                    break;

                default:
                    // Unknown tags are logged and skipped, and the open state is left unchanged.
                    log.Error(@"invalid tag: " + fontTag);
                    break;
            }

            return opened;
        }

        /// <summary>
        /// Starts a free document for non-fiscal prints that do not have one open yet. The
        /// StartFreeDoc code is not checked after the retries, and true is returned either way.
        /// </summary>
        private bool OpenDocument(bool isFiscal, bool isOpened)
        {
            var opened = false;
            if (!isFiscal && !isOpened)
            {
                TrySeveralTimes(() =>
                {
                    return GetDriver().StartFreeDoc();
                });
                opened = true;
            }

            return opened;
        }

        /// <summary>
        /// Splits the text into chunks of one printed line and adds them to the buffer. f0 uses the
        /// full width. f1 and f2 use the wide-font width, and each of their characters is preceded
        /// by U+007F.
        /// </summary>
        private void PrintFontText(ref string buffer, string lineInfo, string fontTag, bool isFiscal, int width, bool isWideReceipt)
        {
            string line = lineInfo;
            var expectedWidth = width;

            if (fontTag != "f0")
            {
                expectedWidth = CashRegisterHelper.GetWideFontWidth(width);
            }

            //cut in smaller parts, so we can print really long lines, which character bank >= buffer size
            while (!string.IsNullOrEmpty(line))
            {
                // With width 42, a 100-character line is split into chunks of 42, 42 and 16.
                var str = line.Substring(0, Math.Min(expectedWidth, line.Length));
                line = new string(line.Skip(expectedWidth).ToArray());
                var strLength = str.Length;
                if (fontTag != "f0")
                {
                    for (int i = 0; i < strLength; i++)
                    {
                        str = str.Insert(i * 2, "\u007F");
                    }
                }

                //add part to buffer
                BufferAdd(ref buffer, str);
                // Once the buffer exceeds 16384 characters it is printed and emptied, so long
                // texts are sent in several PrintText calls.
                if (IsBufferNearOverflow(buffer))
                {
                    BufferReleaseAndPrint(ref buffer, isWideReceipt);
                }
            }
        }

        private void PrintBarcode(ref string buffer, string line, bool isWideReceipt)
        {
            // Pending text is printed first, so the barcode appears after the text that precedes
            // it in the document.
            BufferReleaseAndPrint(ref buffer, isWideReceipt);
            int retCode = GetDriver().PrintBarCode(0, 110, line);
            CheckFatalError(retCode, true);
        }

        private void PrintQrCode(ref string buffer, string line, bool isWideReceipt, string size = null)
        {
            // A null size or one that is not a key of QrCodeSizes falls back to defaultQrSize.
            if (!(size != null && QrCodeSizes.TryGetValue(size, out var qrWidth)))
            {
                qrWidth = defaultQrSize;
            }
            BufferReleaseAndPrint(ref buffer, isWideReceipt);
            int retCode = GetDriver().PrintBarCode(1, qrWidth, line);
            CheckFatalError(retCode, true);
        }

        /// <summary>
        /// Joins lines with "\n". Non-breaking spaces become ordinary spaces before the line is
        /// stored.
        /// </summary>
        private void BufferAdd(ref string buffer, string newLine)
        {
            //Workaround for wide receipt printing. Convert non-breaking space to regular space. Otherwise driver fails.
            var convertedLine = newLine;
            convertedLine = convertedLine.Replace("\u00A0", " ");
            if (string.IsNullOrEmpty(buffer))
            {
                buffer = convertedLine;
            }
            else
            {
                buffer = buffer + "\n" + convertedLine;
            }
        }

        /// <summary>
        /// Sends the buffer as one PrintText call after encoding adjustment, using font 8 for wide
        /// receipts and 0 otherwise, then empties the buffer. The call runs through
        /// TrySeveralTimes, but its final code is not checked afterwards.
        /// </summary>
        private void BufferReleaseAndPrint(ref string buffer, bool isWideReceipt)
        {
            if (string.IsNullOrEmpty(buffer))
            {
                return;
            }

            string bufferWithEncodingAdjust = AdjustInputEncoding(buffer);

            TrySeveralTimes(() =>
                GetDriver()
                    .PrintText(isWideReceipt ? 8 : 0, bufferWithEncodingAdjust)
            );

            buffer = "";
        }

        /// <summary>
        /// True only when the buffer is strictly longer than 16384 characters.
        /// </summary>
        private bool IsBufferNearOverflow(string buffer)
        {
            const int bufferExportLimit = 16384;
            return (buffer.Length > bufferExportLimit);
        }

        /// <summary>
        /// Conversion is needed only when the system ANSI codepage is 1252 and the driver version
        /// has not been flagged by CheckIsNewVersionWithEncodingFix.
        /// </summary>
        private static bool NeedConvertEncoding => !isNewVersionWithEncodingFix && WinApi.GetACP() == 1252;

        /// <summary>
        /// Returns silently for code 0. Any other code throws a DeviceException carrying the code.
        /// -4 gets a fixed "StatusExpired" message, and every other code gets the given message.
        /// The call stack is logged first.
        /// </summary>
        private void SparkThrow(int nCode, string strMessage)
        {
            if (nCode == 0)
            {
                return;
            }

            StackTrace stackTrace = new StackTrace(true);
            log.Info($"SparkThrow - StackTrace: {stackTrace}");
            log.Info($"SparkThrow ({nCode})");

            if (nCode == -4)
            {
                throw new DeviceException(nCode, "SparkException - StatusExpired");
            }

            throw new DeviceException(nCode, strMessage);
        }

        /// <summary>
        /// Throws only when both the return code and the driver's extended error code are non-zero.
        /// An extended code of 0 is treated as success. With resetOnError, CancelDoc runs before
        /// the throw. The exception carries the extended code and the driver's comment after
        /// codepage conversion.
        /// </summary>
        private void CheckFatalError(int errorCode, bool resetOnError)
        {
            if (errorCode == 0)
            {
                return;
            }

            int extErrorCode = GetDriver().GetExtendedErrorCode();
            if (extErrorCode == 0)
            {
                return;
            }
            string errorComment = Rms55554FixCodepageWorkaround(GetDriver().GetExtendedErrorComment(extErrorCode));
            if (resetOnError)
            {
                GetDriver().CancelDoc();
            }

            log.Info($"SparkThrow() extendedErrorCode: {extErrorCode} errorComment: {errorComment}");
            SparkThrow(extErrorCode, errorComment);
        }

        /// <summary>
        /// For driver calls that do not return a code: reads the driver's last error code and
        /// checks it the same way.
        /// </summary>
        private void CheckFatalError(bool resetOnError)
        {
            var errorCode = 0;
            GetDriver().GetLastError(ref errorCode);

            CheckFatalError(errorCode, resetOnError);
        }
        
        /// <summary>
        /// The recovery policy behind the retry loops. It returns false for code 0, so the caller
        /// stops retrying. It returns true after a recovery step, so the caller tries again. In any
        /// other case it throws. The driver is reloaded for forced reloads, a negative extended
        /// code, extended codes 107 or 282, or return code 13, but never while a reload or Start is
        /// already under way.
        /// </summary>
        private bool ResetErrorOrThrow(int errorCode, bool forceReloadDriver = false)
        {
            if (errorCode == 0)
            {
                return false;
            }

            bool isCryptoCoprocessorCrashStatus = errorCode == 4;
            bool isDriverErrorCode = errorCode == 13;
            var extendedErrorCode = GetDriver().GetExtendedErrorCode();
            bool isDeviceErrorCode = extendedErrorCode == 282;
            bool isBusyStatus = extendedErrorCode == 91 ||
                                extendedErrorCode == 92 ||
                                extendedErrorCode == 94;

            bool isCashierError = extendedErrorCode == 46;
            bool isInvalidLength = extendedErrorCode == 40;
            bool isDriverInitError = extendedErrorCode < 0;
            bool dispatcherWorkStatus = extendedErrorCode == 107;

            log.Info($"ResetErrorOrThrow(). ErrorCode: {errorCode}, " +
                     $"ExtendedErrorCode: {extendedErrorCode}, " +
                     $"ForceReloadDriver: {forceReloadDriver}");
            log.Info($"ResetErrorOrThrow(). IsReloading: {isReloading}, " +
                     $"IsStarting: {isStarting}");

            // This guard stops the recursion Start → SetPosNumber → TrySeveralTimes →
            // ResetErrorOrThrow → reload, and also nested reloads.
            if ((!isReloading) &&
                (!isStarting) &&
                (forceReloadDriver ||
                 isDriverInitError ||
                 dispatcherWorkStatus ||
                 isDriverErrorCode ||
                 isDeviceErrorCode))
            {
                log.Warn("ResetErrorOrThrow() - Reloading driver");
                isReloading = true;
                try
                {
                    StopDriverInternal(false);
                    Thread.Sleep(1000);
                    StartDriverInternal(false);
                    isReloading = false;
                    return true;
                }
                catch
                {
                    // A driver left stopped keeps the flag set, so the next PrepareTask starts it again.
                    isReloading = !inited;
                    throw;
                }
            }

            // Extended codes 91, 92 and 94 cancel the current document and allow a retry.
            if (isBusyStatus)
            {
                log.Warn("ResetErrorOrThrow() - IsBusy status");
                var result = GetDriver().CancelDoc();
                CheckFatalError(result, false);
                return true;
            }

            // Extended code 46 re-registers the last cashier by force and allows a retry.
            if (isCashierError)
            {
                log.Warn("ResetErrorOrThrow() - IsCashierError status");
                isCashierSet = false;
                SetCashierOnce(lastCashierName, true);
                return true;
            }

            // Extended code 40 resends the configured access key and allows a retry.
            if (isInvalidLength)
            {
                log.Warn("ResetErrorOrThrow() - IsInvalidLength status");
                SetAccessKey(settings.AccessKey.Value);
                return true;
            }

            // Return code 4, whatever the extended code, cancels the current document and allows a
            // retry.
            if (isCryptoCoprocessorCrashStatus)
            {
                log.Warn("ResetErrorOrThrow() - IsCryptoCoprocessorCrash status");
                var result = GetDriver().CancelDoc();
                CheckFatalError(result, false);
                return true;
            }

            // CheckFatalError throws when there is an extended code. If the extended code is 0 it
            // returns, and this InvalidOperationException is thrown instead.
            CheckFatalError(errorCode, false);
            throw new InvalidOperationException("ResetErrorOrThrow() - unexpected state");
        }


        /// <summary>
        /// Функция получения информации ККМ:
        /// </summary>
        /// <param name="registerNumber"></param>
        /// <returns></returns>
        private decimal? GetDecimalRegister(int registerNumber)
        {
            // The register text is trimmed and parsed as a decimal in the current culture.
            // GetLastError is checked after the read, and text that does not parse yields null.
            var registerString = GetTextDeviceInfo(registerNumber).Trim();
            CheckFatalError(false);
            var result = decimal.TryParse(registerString, out var decRes);
            return result ? decRes : (decimal?)null;
        }

        /// <summary>
        /// Same as GetDecimalRegister, but parses an integer in the current culture. Blank or
        /// non-numeric text yields null.
        /// </summary>
        private int? GetIntRegister(int registerNumber)
        {
            var registerString = GetTextDeviceInfo(registerNumber).Trim();
            CheckFatalError(false);
            var result = int.TryParse(registerString, NumberStyles.Integer, CultureInfo.CurrentCulture,
                out int intRes);
            return result ? intRes : (int?)null;
        }

        /// <summary>
        /// Reads a register that holds coins and converts it to money with FromCoins, passing on a
        /// null reading.
        /// </summary>
        private decimal? GetDecimalFromCoinsRegister(EExtDeviceInfo registerNumber)
        {
            return CashRegisterHelper.FromCoins(GetDecimalRegister((int)registerNumber));
        }

        private decimal? GetDecimalRegister(EExtDeviceInfo registerNumber)
        {
            return GetDecimalRegister((int)registerNumber);
        }

        private int? GetIntRegister(EExtDeviceInfo registerNumber)
        {
            return GetIntRegister((int)registerNumber);
        }

        /// <summary>
        /// Reads a fixed-width field: the substring is trimmed and parsed as an integer.
        /// Non-numeric content gives null. A field reaching past the end of the string, or a null
        /// string, is logged and rethrown.
        /// </summary>
        private int? GetIntValue(string value, int offset, int length)
        {
            int? result;
            try
            {
                var converted = int.TryParse(value.Substring(offset, length).Trim(),
                    NumberStyles.Integer, CultureInfo.CurrentCulture,
                    out int intRes);
                result = converted ? intRes : (int?)null;
            }
            catch (ArgumentOutOfRangeException exception)
            {
                log.Error($"Can't get substring value from string: {value}, offset: {offset}, length: {length}",
                    exception);
                throw;
            }
            catch (Exception exception)
            {
                log.Error($"Error occured while getting data from string: {value}, offset: {offset}, length: {length}",
                    exception);
                throw;
            }
            return result;
        }

        private int? GetIntValue(string value, ETextDeviceInfo offset, int length)
        {
            return GetIntValue(value, (int)offset, length);
        }

        /// <summary>
        /// Trimmed fixed-width slice. A string too short for offset plus length throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string GetStrValue(string value, int offset, int length)
        {
            return value.Substring(offset, length).Trim();
        }

        private string GetStrValue(string value, ETextDeviceInfo offset, int length)
        {
            return GetStrValue(value, (int)offset, length);
        }

        /// <summary>
        /// Writes a command or value to a driver descriptor and returns the driver's code without
        /// checking it.
        /// </summary>
        private int SetDescriptor(int descriptor, string value)
        {
            return GetDriver().SetDescriptor(descriptor, value);
        }

        private int SetDescriptor(EAdditionalDescriptor descriptor, string value)
        {
            return SetDescriptor((int)descriptor, value);
        }

        /// <summary>
        /// Reads a driver descriptor as text. Callers check errors afterwards, through
        /// CheckFatalError(false) or by the reply's format.
        /// </summary>
        private string GetTextDeviceInfo(int descriptor)
        {
            return GetDriver().GetTextDeviceInfo(descriptor);
        }

        private string GetTextDeviceInfo(EAdditionalDescriptor descriptor)
        {
            return GetTextDeviceInfo((int)descriptor);
        }

        private string GetTextDeviceInfo(EExtDeviceInfo code)
        {
            return GetTextDeviceInfo((int)code);
        }

        /// <summary>
        /// Both fields are six digits. Parsing as int drops a leading zero, but the division
        /// arithmetic still splits the parts. The date is read as day, month and two-digit year,
        /// with the year taken as 2000 plus those two digits. The time 93015 gives 9:30:15. Null
        /// when either field does not parse.
        /// </summary>
        private DateTime? GetTextDeviceDateTimeValue()
        {
            var date = GetIntValue(registrationInfoCached, ETextDeviceInfo.CurrentDate, 6);
            var time = GetIntValue(registrationInfoCached, ETextDeviceInfo.CurrentTime, 6);

            if (date == null || time == null)
            {
                return null;
            }

            var d = date.Value;
            var t = time.Value;
            var year = 2000 + d % 100;
            var month = (d / 100) % 100;
            var day = d / 10000;

            var hour = t / 10000;
            var minutes = (t / 100) % 100;
            var seconds = t % 100;
            return new DateTime(year, month, day, hour, minutes, seconds);
        }

        /// <summary>
        /// Refills registrationInfoCached unless the cached string is still within the reuse
        /// window. A reply of "ERROR" stops retrying. Otherwise any last error forces
        /// ResetErrorOrThrow to reload the driver and read again, up to three times. A reply
        /// shorter than 85 characters clears the cache and throws.
        /// </summary>
        private void GetCachedOrReadFnRegistrationInfo()
        {
            if (!string.IsNullOrEmpty(registrationInfoCached))
            {
                var elapsedTicks = registrationInfoCachedStopWatch.ElapsedTicks;
                // ElapsedTicks is 0 only when the stopwatch has never been restarted, so a cached
                // string without a completed read is not trusted.
                if (elapsedTicks > 0 && elapsedTicks < 1500)
                {
                    log.Info($"ReadFnRegistrationInfo() - registrationInfoStr (cached): {registrationInfoCached}");
                    return;
                }
            }

            ResetFnRegistrationInfoCached();
            for (int repeatCounter = 0; repeatCounter < 3; repeatCounter++)
            {
                registrationInfoCached = GetTextDeviceInfo(EExtDeviceInfo.RegInfoCode);

                log.Info($"ReadFnRegistrationInfo() - registrationInfoStr: {registrationInfoCached}");
                if (registrationInfoCached == @"ERROR")
                {
                    break;
                }

                int lastError = 0;
                GetDriver().GetLastError(ref lastError);
                log.Info($"ReadFnRegistrationInfo() - GetLastError: {lastError}");

                // forceReloadDriver is true, so any non-zero last error reloads the driver, unless
                // a reload or start is already running. A last error of 0 ends the loop.
                if (!ResetErrorOrThrow(lastError, true))
                {
                    break;
                }
            }
            if (registrationInfoCached.Length < 85)
            {
                ResetFnRegistrationInfoCached();
                log.Error($"ReadFnRegistrationInfo() - Wrong kkm response");
                //Here is the actual reason of the problem
                CheckFatalError(false);
                throw new DeviceException(Spark115Resources.Error_WrongRegInfoResponse);
            }
            // The window restarts only after a read that passed the length check.
            registrationInfoCachedStopWatch.Restart();
        }

        /// <summary>
        /// Only the string is cleared. An empty string makes the next read go to the device,
        /// whatever the stopwatch shows.
        /// </summary>
        private void ResetFnRegistrationInfoCached()
        {
            registrationInfoCached = null;
        }

        /// <summary>
        /// Same caching as the registration info, for the "Sh" reply. The command is written to the
        /// read descriptor and the reply read back. A reply that is null or shorter than 95
        /// characters clears the cache and throws.
        /// </summary>
        private void GetCachedOrReadCancelInfo()
        {
            if (!string.IsNullOrEmpty(cancelInfoCached))
            {
                var elapsedTicks = cancelInfoCachedStopWatch.ElapsedTicks;
                if (elapsedTicks > 0 && elapsedTicks < 1500)
                {
                    log.Info($"ReadCancelInfo() - cancelInfoStr (cached): {cancelInfoCached}");
                    return;
                }
            }

            ResetCancelInfoCached();

            int errorCode = SetDescriptor(EAdditionalDescriptor.ReadDescriptionCmd, "Sh");
            CheckFatalError(errorCode, false);

            var response = GetTextDeviceInfo(EAdditionalDescriptor.ReadDescriptionCmd);
            log.Info($"GetCachedOrReadCancelInfo. Sh.response = {response}");
            cancelInfoCached = response;
            CheckFatalError(false);
            if (cancelInfoCached == null || cancelInfoCached.Length < 95)
            {
                ResetCancelInfoCached();
                log.Error($"ReadCancelInfo() - Wrong kkm response");
                throw new DeviceException(Spark115Resources.Error_WrongCancelInfoResponse);
            }
            cancelInfoCachedStopWatch.Restart();
        }

        private void ResetCancelInfoCached()
        {
            cancelInfoCached = null;
        }

        /// <summary>
        /// Uses the same slice as GetCashRegisterData, 8 characters at offset 43, but throws
        /// instead of returning null when it does not parse.
        /// </summary>
        private int ReadFnDocumentNumber()
        {
            GetCachedOrReadFnRegistrationInfo();
            var result = GetIntValue(registrationInfoCached, 43,
                8);
            if (result == null)
            {
                log.Error("Can't get document number from registration info");
                throw new DeviceException(Spark115Resources.Error_ReadDocumentNumber);
            }
            return result.Value;
        }

        /// <summary>
        /// Checks that the reply has at least 25 characters and "Se" at positions 1 and 2. It then
        /// joins the characters at 15 and 16 as high and low nibble, each minus '0', and tests bit
        /// 0x08. "08" gives 8, which is true, and "37" gives 0x37, which is false. A reply in any
        /// other format gives null.
        /// </summary>
        private bool? ParsePStatus(string seResponse)
        {
            log.Warn($"ParsePStatus() - seResponse = {seResponse}");
            if (seResponse.Length < 0x19)
            {
                log.Warn($"ParsePStatus() - seResponse.length = {seResponse.Length}");
                return null;
            }

            if (seResponse[1] != 'S' || seResponse[2] != 'e')
            {
                log.Warn($"ParsePStatus() unknown format");
                return null;
            }
            var h = Convert.ToByte(seResponse[0x0f]);
            var l = Convert.ToByte(seResponse[0x10]);
            return ((byte) ((h - 0x30) * 16 + (l - 0x30)) & 0x08) != 0;
        }

        /// <summary>
        /// Registers the cashier when the name changed, when no cashier is registered yet, or when
        /// forced, using SetCashier and then RegCashier. An empty name returns 0 and sends nothing.
        /// A driver error code is returned so that the retry wrapper can try to recover.
        /// </summary>
        private int SetCashierOnce(string cashierName, bool forceUpdateCashier = false)
        {
            log.Info($"SetCashierOnce() - cashier: {cashierName}");

            if (string.IsNullOrEmpty(cashierName))
            {
                return 0;
            }

            var isInvalidCashier = (!isCashierSet || lastCashierName != cashierName);

            if (isInvalidCashier || forceUpdateCashier)
            {
                const string serial = "00000";
                const string type = "01"; // тип кассира
                cashierName = AdjustInputEncoding(cashierName);
                var retValue = GetDriver().SetCashier(type, serial, cashierName);
                if (retValue != 0)
                {
                    log.Warn($"SetCashierOnce() - SetCashier Error: {retValue}");
                    return retValue;
                }
                retValue = GetDriver().RegCashier(serial);
                // Extended code 43 from RegCashier is not treated as an error, but the name is not
                // recorded either, so the next call registers again.
                bool ignoreError = retValue != 0 && GetDriver().GetExtendedErrorCode() == 43;
                if (retValue != 0 && (!ignoreError))
                {
                    log.Warn($"SetCashierOnce() - RegCashier Error: {retValue}");
                    return retValue;
                }

                if (!ignoreError)
                {
                    isCashierSet = true;
                    lastCashierName = cashierName;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns true when the driver accepts the key. Return code 13 is logged as an invalid
        /// key. Because TrySeveralTimes runs first, code 13 has already triggered a driver reload
        /// before this check.
        /// </summary>
        private bool SetAccessKey(string accessKey)
        {
            log.Info($"SetAccessKey() - AccessKey: {accessKey}");

            int error = 0;
            TrySeveralTimes(() =>
            {
                return error = GetDriver().SetAccessKey(accessKey);
            });
            if (error == 0)
            {
                log.Info("SetAccessKey() - Ok");
                return true;
            }

            if (error == 13)
            {
                log.Info("SetAccessKey() - Invalid access key");
                return false;
            }
            log.Warn($"SetAccessKey() - Error: {error}");
            return false;
        }

        /// <summary>
        /// Uses the variant of the retry loop that swallows recovery exceptions, so a cashier that
        /// cannot be registered only logs and returns false, and the task goes on.
        /// </summary>
        private bool SetCashier(string cashierName)
        {
            log.Info($"SetCashier() - cashier: {cashierName}");
            int error = 0;
            TrySeveralTimesExceptionsIgnore(() =>
            {
                return error = SetCashierOnce(cashierName);
            });
            if (error == 0)
            {
                log.Info("SetCashier() - Ok");
                return true;
            }

            log.Warn($"SetCashier() - unfixable Error: {error}");
            return false;
        }

        /// <summary>
        /// Calls the driver's DeinitDevice only when it is inited. With releaseDriver, the COM
        /// object is also released and dropped. The state caches are reset in every case, so POS
        /// number, taxation system and cashier are sent again after the next start.
        /// </summary>
        private void DeinitDevice(bool releaseDriver)
        {
            log.Info("DeinitDevice()");

            if (GetDriver() != null)
            {
                if (inited)
                {
                    log.Info("DeinitDevice() - DeinitDevice");
                    GetDriver().DeinitDevice();
                }

                if (releaseDriver)
                {
                    log.Info("DeinitDevice() - ReleaseDriver");
                    Marshal.ReleaseComObject(GetDriver());
                    sparkDriver = null;
                    isReloading = false;
                    log.Info("DeinitDevice() - ReleaseDriver Ok");
                }
            }

            inited = false;
            lastPosNumber = -1;
            lastTaxationSystemNumber = -1;
            isCashierSet = false;
        }

        /// <summary>
        /// Creates the COM object if needed, clears the electronic-only and registration caches,
        /// and calls InitDevice. It then marks the driver inited, sends the POS number and clears
        /// isReloading. A DeviceException in these steps deinitialises the driver, and releases it
        /// when releaseDriverOnError is set, before rethrowing.
        /// </summary>
        private void StartDriverInternal(bool releaseDriverOnError)
        {
            log.Info("StartDriverInternal()");

            // Re-entry while already initialised only updates the state. The COM object is created
            // only when there is none: a reload that stopped without releasing it reuses it.
            if (inited)
            {
                SetState(State.Running);
                return;
            }

            try
            {
                log.Info("StartDriverInternal() - CreateInstance");
                sparkDriver = sparkDriver ?? new FPSparkClass();
            }
            catch (Exception e)
            {
                log.Error($"StartDriverInternal() - CreateInstance failed", e);
                throw;
            }
            if (sparkDriver == null)
            {
                throw new DeviceException(Spark115Resources.Error_CantCreateDriverInstance);
            }

            log.Info("StartDriverInternal() - ResetFnRegistrationInfoCached");
            lastElectronicOnlyInited = false;
            ResetFnRegistrationInfoCached();
            try
            {
                var codepage = WinApi.GetACP();
                log.Info($"StartDriverInternal() - Default system codepage: {codepage}");

                int ret = GetDriver().InitDevice();
                log.Info($"StartDriverInternal() - InitDevice() returned: {ret}");

                if (ret != 0)
                {
                    log.Error("Can't init spark 115 device driver");
                    throw new DeviceException(Spark115Resources.Error_InitDeviceDriver);
                }
                inited = true;
                // SetPosNumber can hit driver errors. isStarting or isReloading is still true at
                // this point, so ResetErrorOrThrow does not start a nested reload.
                SetPosNumber(GetCashNumber());
                isReloading = false;
            }
            catch (DeviceException)
            {
                DeinitDevice(releaseDriverOnError);
                throw;
            }

            SetState(State.Running);
            log.Info("Start() - Ok");
        }

        /// <summary>
        /// Moves through Stopping to Stopped. The registration cache is cleared so that nothing
        /// read from the old session is reused after a restart.
        /// </summary>
        private void StopDriverInternal(bool releaseDriver)
        {
            log.Info("Stop()");

            SetState(State.Stopping);
            ResetFnRegistrationInfoCached();
            DeinitDevice(releaseDriver);
            SetState(State.Stopped);
            log.Info("Stop() - Ok");
        }

        /// <summary>
        /// for Ffd
        /// </summary>
        /// <returns></returns>
        private int GetCashNumber()
        {
            // The register number is fetched from the host on every call, so a changed number is
            // picked up by the next task.
            return PluginContext.Operations.GetCashRegisterInfoById(DeviceId).Number;
        }

        /// <summary>
        /// Replaces the status message every time, so a call without a message clears the previous
        /// one.
        /// </summary>
        private void SetState(State newState, string message = "")
        {
            state = newState;
            statusMessage = message;
        }

        /// <summary>
        /// Sends the number only when it differs from lastPosNumber. On the third attempt, i == 2,
        /// a failure goes straight to CheckFatalError with document cancellation and throws there.
        /// The cache is updated after the loop.
        /// </summary>
        private void SetPosNumber(int posNumber)
        {
            log.Info($"SetPosNumber() - posNumber: {posNumber}");

            if (lastPosNumber == posNumber)
            {
                return;
            }

            TrySeveralTimes((i) =>
            {
                var result = GetDriver().SetNPOS(posNumber);

                if (i == 2)
                {
                    CheckFatalError(result, true);
                }
                return result;
            });

            log.Info("SetPosNumber() - Ok");
            lastPosNumber = posNumber;
        }

        /// <summary>
        /// Returns 0 without calling the driver when the number equals the cache. The cache is
        /// updated only when SetTaxSystem returns 0.
        /// </summary>
        private int TrySetTaxationSystem(int newTaxationSystemNumber)
        {
            log.Info($"TrySetTaxationSystem() - number: {newTaxationSystemNumber}");

            if (lastTaxationSystemNumber == newTaxationSystemNumber)
            {
                return 0;
            }

            var result = GetDriver().SetTaxSystem(newTaxationSystemNumber);

            if (result == 0)
            {
                lastTaxationSystemNumber = newTaxationSystemNumber;
                log.Info("TrySetTaxationSystem() - Ok");
            }

            log.Info($"TrySetTaxationSystem() - errorCode: {result}");
            return result;
        }

        /// <summary>
        /// Retries TrySetTaxationSystem through ResetErrorOrThrow, then throws on the last failing
        /// code.
        /// </summary>
        private void SetTaxationSystem(int taxationSystemNumber)
        {
            log.Info("SetTaxationSystem()");

            int errorCode = 0;
            TrySeveralTimes(() =>
            {
                return errorCode = TrySetTaxationSystem(taxationSystemNumber);
            });
            CheckFatalError(errorCode, false);

            log.Info("SetTaxationSystem() - Ok");
        }

        /// <summary>
        /// Спрашивает у ККМ состояние смены
        /// </summary>
        /// <returns></returns>
        private EShiftStatus GetShiftStatus()
        {
            log.Info("GetShiftStatus()");
            var result = EShiftStatus.StatusClosed;
            // Up to three ChkShift calls. A result of open, expired or closed is returned at once.
            // A result with extended code 43 counts as closed. A zero result ends the loop and is
            // returned as it is. A positive result goes to ResetErrorOrThrow, and a third
            // recovered failure throws the extended error.
            for (int repeat = 0; repeat < 3; repeat++)
            {
                result = (EShiftStatus)GetDriver().ChkShift();
                log.Info($"GetShiftStatus() - ChkShift returned {result}");

                if (result < 0)
                {
                    if (result == EShiftStatus.StatusOpened || result == EShiftStatus.StatusExpired || result == EShiftStatus.StatusClosed)
                    {
                        return result;
                    }

                    if (GetDriver().GetExtendedErrorCode() == 43)
                    {
                        //Shift already closed by someone else
                        log.Info($"GetShiftStatus() - Shift closed error");
                        return EShiftStatus.StatusClosed;
                    }
                }
                else
                {
                    if(!ResetErrorOrThrow((int)result, false))
                    {
                        break;
                    }

                    if (repeat >= 2)
                    {
                        var errCode = GetDriver().GetExtendedErrorCode(); 
                        var errMessage = GetDriver().GetExtendedErrorComment(errCode);
                        log.Info($"GetShiftStatus() extendedErrorCode: {errCode}, errorComment: {errMessage}");
                        SparkThrow(errCode, errMessage);
                    }
                }
            }
            log.Info("GetShiftStatus() - Ok");

            return result;
        }

        /// <summary>
        /// Отркрытие смены, перед открытием смены следует выполнить проверку статуса 
        /// </summary>
        private void OpenShift()
        {
            log.Info("OpenShift()");

            log.Info("OpenShift() Set Descriptors");
            // Labels written to descriptors 42 and 81 before the shift opens, after encoding
            // adjustment. Their return codes are not checked.
            SetDescriptor(42, AdjustInputEncoding("Заказ №"));
            SetDescriptor(81, AdjustInputEncoding("Стол №"));

            var retValue = 0;
            for (int repeatCounter = 0; repeatCounter < 3; repeatCounter++)
            {
                log.Info("OpenShift() try OpenShift()");
                // The register number from the host and a zero cashier serial are passed to the
                // driver.
                retValue = GetDriver().OpenShift(GetCashNumber(), "00000");

                if (retValue != 0 && GetDriver().GetExtendedErrorCode() == 68)
                {
                    //error "shift already opened"
                    break;
                }

                if (!ResetErrorOrThrow(retValue))
                {
                    break;
                }
            }
            CheckFatalError(retValue, false);
            log.Info("OpenShift() - Ok");
        }

        /// <summary>
        /// An empty value sends nothing and returns 0. A driver failure is only logged, and the
        /// code is returned to callers, which ignore it.
        /// </summary>
        private int AddReq(int reqNum, string value)
        {
            log.Info($"AddReq() - Req: {reqNum}, Value: {value}");
            if(string.IsNullOrEmpty(value))
            {
                return 0;
            }
            int errorCode = GetDriver().AddReq(reqNum, value);
            if (errorCode != 0)
            {
                log.Warn($"AddReq() - Operation failed with code: {errorCode}");
            }
            log.Info("AddReq() - Ok");
            return errorCode;
        }

        private int AddReq(EAdditionalRequisite reqNum, string value)
        {
            return AddReq((int)reqNum, value);
        }

        /// <summary>
        /// Reads the device status with "S3" and takes the hex byte at offset 27. If bit 0x20 (64
        /// &gt;&gt; 1) differs from the request, the byte is written back with that bit changed. A
        /// reply shorter than 29 characters is logged and leaves the cache unset, so the next task
        /// reads again.
        /// </summary>
        private void SetElectronicOnly(bool isElectronicOnly)
        {
            log.Info($"SetElectronicOnly() - isElectronicOnly: {isElectronicOnly}");
            if (lastElectronicOnlyInited && lastElectronicOnly == isElectronicOnly)
            {
                return;
            }
            var retCode = SetDescriptor(EAdditionalDescriptor.ReadDescriptionCmd, "S3");
            CheckFatalError(retCode, false);
            var properties = GetTextDeviceInfo(EAdditionalDescriptor.ReadDescriptionCmd);
            log.Info($"SetElectronicOnly() - isElectronicOnly: {isElectronicOnly}, s3.response: {properties}");
            if (properties.Length < 29)
            {
                log.Warn("SetElectronicOnly() incorrect s3 status response");
                return;
            }
            // With a status of "A5", bit 0x20 is set. Asking for false clears the bit, giving
            // 0x85, and sends "PJ0385".
            var status = Convert.ToInt64(properties.Substring(27, 2), 16);
            bool currentIsElectronicOnly = (status & (64 >> 1)) > 0;
            if (isElectronicOnly != currentIsElectronicOnly)
            {
                byte c = isElectronicOnly ? (byte) (status | 64 >> 1) : (byte) (status & ~(64 >> 1));
                var val = new byte[] {c};
                var hexString = ToHexString(val, 1, "");
                var st = "PJ03" + hexString;
                log.Warn($"SetElectronicOnly() SetDescriptor: cmd={st}");
                retCode = SetDescriptor(EAdditionalDescriptor.WriteDescriptionCmd, st);
                CheckFatalError(retCode, false);
            }

            lastElectronicOnlyInited = true;
            lastElectronicOnly = isElectronicOnly;
            log.Info("SetElectronicOnly() - Ok");
        }

        /// <summary>
        /// Builds one totalizer for each VAT table rate that has at least one matching item with
        /// both Sum and Vat. Refund cheques subtract, so both totals come out negative. The VAT of
        /// each item is rounded by GetSumNdsRounding in coins and converted back before it is
        /// summed.
        /// </summary>
        private List<CashRegisterVatData> CalcChequeVatTotalizers(ChequeTask task)
        {
            var vatTotalizers = new List<CashRegisterVatData>();
            foreach (var vatRate in VatTable)
            {
                decimal totalSum = 0; 
                decimal totalVatSum = 0;
                var vatTableId = int.Parse(vatRate.TaxId);

                var haveTotalizers = false;
                foreach (var item in task.Sales)
                {
                    if (Helpers.CashRegisterHelper.GetTaxId(VatTable, item) != vatTableId) 
                    {
                        continue;
                    }
                    if (item.Sum == null || item.Vat == null)
                    {
                        log.Warn("Can't get tax data from sale item: " + item.Name);
                        continue;
                    }

                    var sumInCoins = item.Sum.Value;
                    var vatRatePercent = item.Vat.Value;
                    haveTotalizers = true;
                    var vatValueRounding = CashRegisterHelper.GetSumNdsRounding(sumInCoins, vatRatePercent);
                    var vatValueRubles =
                        Helpers.CashRegisterHelper.FromCoins(vatValueRounding);
                    if (task.IsRefund || task.IsProductRefund)
                    {
                        totalSum -= item.Sum.Value;
                        totalVatSum -= vatValueRubles;
                    }
                    else
                    {
                        totalSum += item.Sum.Value;
                        totalVatSum += vatValueRubles;
                    }
                }
                if (haveTotalizers)
                {
                    var vatTotalizer = new CashRegisterVatData(vatRate.TaxId, vatRate.IsTaxable, vatRate.IsCalculated, vatRate.TaxPercent,
                        vatRate.TaxName)
                    {
                        HaveTaxAmount = true,
                        HaveTaxableSum = true,
                        TaxableSum = totalSum,
                        TaxAmount = totalVatSum
                    };

                    vatTotalizers.Add(vatTotalizer);
                }
            }

            return vatTotalizers;
        }

        /// <summary>
        /// Null or anything below 7 becomes 42. Other values are kept, including fractions.
        /// </summary>
        private decimal GetFontWidthOrDefault(decimal? fontWidth)
        {
            if (fontWidth == null || fontWidth < 7)
            {
                return DefaultFont0Width;
            }
            return fontWidth.Value;
        }

        /// <summary>
        /// Cancels the open cheque. A failure to cancel throws without a second CancelDoc.
        /// </summary>
        private void ResetFiscalPrinter()
        {
            log.Info("ResetFiscalPrinter()");
            int ret = GetDriver().CancelDoc();
            CheckFatalError(ret, false);
            log.Info("ResetFiscalPrinter() - Ok");
        }

        /// <summary>
        /// Four characters at offset 79 of the "Sh" reply. For example "0&lt;00" gives 0x0C00, and
        /// the byte swap turns that into 0x000C = 12. A reply too short for the slice gives null.
        /// </summary>
        private int? ReadCancelCount(string response)
        {
            string countStr;
            try
            {
                countStr = response.Substring(79, 4);
            }
            catch (Exception e)
            {
                log.Error("ReadCancelInfo() Error occured while parse cancel count info from response: " + response, e);
                return null;
            }

            log.Info($"ReadCancelCount(). Source CancelCount text - " + countStr);
            var cancelCount = ReadIntFromBcd48(countStr);
            // ReadIntFromBcd48 packs the digits with the first character in the high nibble, while
            // the device sends this 2-byte field low byte first, so its two bytes are swapped.
            cancelCount = BinaryPrimitives.ReverseEndianness((ushort)cancelCount);
            log.Info($"ReadCancelCount(). CancelCount: {cancelCount}");

            return cancelCount;
        }


        private decimal? ReadCancelSum(string response)
        {
            string sumStr, sumFractionalStr;
            try
            {
                sumStr = response.Substring(83, 4);
                sumFractionalStr = response.Substring(87, 8);
            }
            catch (Exception e)
            {
                log.Error($"ReadCancelSum() Error occured while parse cancel sum info from response: " + response, e);
                return null;
            }

            log.Info($"ReadCancelSum(). Source CancelSum text values - " + sumStr + " - " + sumFractionalStr);
            
            // The fields hold the bytes low byte first. A high part of "0000" gives 0, and a low
            // part of "<0000000" gives 0xC0000000, swapped to 0x000000C0, so the sum is 192 coins.
            // The cast to uint keeps a low part with its top bit set from turning negative.
            var sum = ReadIntFromBcd48(sumStr);
            sum = BinaryPrimitives.ReverseEndianness((ushort)sum);
            var sumFractional = ReadIntFromBcd48(sumFractionalStr);
            sumFractional = BinaryPrimitives.ReverseEndianness(sumFractional);
            log.Info($"ReadCancelSum(). CancelSum values: {sum} - {sumFractional}");
            
            // The cancel sum is combined from two BCD-style fields: the 2-byte high part counts
            // units of 2^32 and the 4-byte low part is added; the result is in coins and is
            // converted by FromCoins in the caller.
            return sum * 4294967296m + (uint)sumFractional;
        }

        /// <summary>
        /// Each character minus '0' becomes a 4-bit digit, with the first character in the highest
        /// position. ':' to '?' give 10 to 15, so "0&lt;00" gives 0x0C00. Eight characters fill all
        /// 32 bits, and a first digit of 8 or more gives a negative int.
        /// </summary>
        private int ReadIntFromBcd48(string inputStr)
        {
            int result = 0;
            for (int i = inputStr.Length - 1; i >= 0; i--)
            {
                int digit = (inputStr[i] - '0');
                int shift =  4 * (inputStr.Length - 1 - i);
                result |= (digit << shift);
            }

            return result;
        }

        /// <summary>
        /// Splits the character code into a high and a low nibble and writes each as '0' plus that
        /// nibble. 35 becomes "23", and 12 becomes "0&lt;". This is the inverse of ReadIntFromBcd48
        /// for one byte.
        /// </summary>
        private string CharToBcd48String(char value)
        {
            var result = "";

            result += ((char)(value / 16 + '0')).ToString();
            result += ((char)(value % 16 + '0')).ToString();

            return result;
        }

        /// <summary>
        /// Writes the first size bytes as two uppercase hex digits each, joined by the delimiter.
        /// {0x85} with size 1 gives "85".
        /// </summary>
        private string ToHexString(byte[] input, int size, string delimiter)
        {
            StringBuilder sb = new StringBuilder();
            for (var i = 0; i < size; i++)
            {
                sb.Append(input[i].ToString("X2"));
                if (i + 1 < size)
                {
                    sb.Append(delimiter);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes the text into the given codepage and keeps each byte as a char with that code.
        /// </summary>
        private static string WideCharToAnsi(string source, int codePage)
        {
            var wideEncoding = Encoding.UTF8;
            var encoding = Encoding.GetEncoding(codePage);
            var txtBytes = wideEncoding.GetBytes(source);
            var dstBytes = Encoding.Convert(wideEncoding, encoding, txtBytes);
            // The ANSI bytes are kept one char each, so that AnsiToWideChar can read them in another codepage.
            return new string(dstBytes.Select(b => (char)b).ToArray());
        }

        /// <summary>
        /// Treats each char as one byte and decodes the bytes in the given codepage. Chars above
        /// 255 are cut to their low byte by the cast.
        /// </summary>
        private static string AnsiToWideChar(string source, int codePage)
        {
            var wideEncoding = Encoding.UTF8;
            var encoding = Encoding.GetEncoding(codePage);
            var txtBytes = source.Select(c => (byte)c).ToArray();
            var dstBytes = Encoding.Convert(encoding, wideEncoding, txtBytes);
            return wideEncoding.GetString(dstBytes);
        }

        /// <summary>
        /// Under a Windows-1251 ANSI codepage the driver's text is returned unchanged. Otherwise it
        /// is encoded back to bytes in the process default codepage, and those bytes are decoded as
        /// Windows-1251.
        /// </summary>
        private static string Rms55554FixCodepageWorkaround(string source)
        {
            if (WinApi.GetACP() == 1251)
            {
                return source;
            }

            return AnsiToWideChar(WideCharToAnsi(source, Encoding.Default.CodePage), 1251);
        }

        /// <summary>
        /// Takes the driver's string as Windows-1251 bytes and decodes those bytes with
        /// SparkEncoding.
        /// </summary>
        private static string DecodeSparkString(string source)
        {
            var bytes = driverEncoding.GetBytes(source);
            return sparkEncoding.GetString(bytes);
        }

        /// <summary>
        /// The inverse of DecodeSparkString: encodes with SparkEncoding and reads the bytes back as
        /// Windows-1251 text for the driver.
        /// </summary>
        private static string EncodeSparkString(string source)
        {
            var bytes = sparkEncoding.GetBytes(source);
            return driverEncoding.GetString(bytes);
        }

        /// <summary>
        /// Like TrySeveralTimes, but an exception thrown by ResetErrorOrThrow ends the loop
        /// silently. An exception from the action itself still propagates, because it is invoked
        /// outside the try.
        /// </summary>
        private void TrySeveralTimesExceptionsIgnore(Func<int> action, int tryCount = 3)
        {
            for (int i = 0; i < tryCount; i++)
            {
                var errorCode = action.Invoke();
                try
                {
                    if (!ResetErrorOrThrow(errorCode))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Calls the action up to tryCount times. It stops when the code is 0 or when
        /// ResetErrorOrThrow reports no retry, and ResetErrorOrThrow may throw. After the last
        /// attempt it returns without checking the final code, which callers check themselves.
        /// </summary>
        private void TrySeveralTimes(Func<int> action, int tryCount = 3)
        {
            for (int i = 0; i < tryCount; i++)
            {
                var errorCode = action.Invoke();
                if (!ResetErrorOrThrow(errorCode))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Same loop, but the zero-based attempt index is passed to the action, which SetPosNumber
        /// uses to treat its third attempt differently.
        /// </summary>
        private void TrySeveralTimes(Func<int, int> action, int tryCount = 3)
        {
            for (int i = 0; i < tryCount; i++)
            {
                var errorCode = action.Invoke(i);
                if (!ResetErrorOrThrow(errorCode))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts the three listed invariant-culture formats and outputs "yyyy-MM-ddTHH:mm", so
        /// seconds are dropped and a date alone gets T00:00. Any other input throws
        /// FormatException, which DoCheque catches and logs.
        /// </summary>
        private static string ConvertTlvToExternalDateTimeFormat(string datetime)
        {
            string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };

            DateTime parsedDate = DateTime.MinValue;
            bool isConverted = false;

            foreach (string format in formats)
            {
                if (DateTime.TryParseExact(datetime, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                {
                    isConverted = true;
                    break;
                }
            }

            if (!isConverted)
            {
                throw new FormatException("The datetime string is not in an expected format.");
            }

            string outputFormat = "yyyy-MM-ddTHH:mm";
            return parsedDate.ToString(outputFormat);
        }

        /// <summary>
        /// Skips the first four characters, parses the rest as hex into a long, and left-pads the
        /// decimal form to 10 digits. "xxxx0000FFFF" gives "0000065535". Input with four characters
        /// or fewer throws.
        /// </summary>
        private static string ConvertTlvByteArrayToFpd(string byteString)
        {
            return long.Parse(byteString.Substring(4), NumberStyles.HexNumber)
                .ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
        }

        /// <summary>
        /// Returns the login name unless PrintFullCashierNameSetting is on and the user has a name.
        /// The result fits in 35 characters. A last name of 20 and a first name of 15 give 36, so
        /// the form "Last F." is used, at 23 characters. A last name of 33 is used alone. A longer
        /// last name is cut to 34 characters plus ".". Any exception falls back to the login.
        /// </summary>
        public string GetCashierName(CashRegisterTask task, int cashierLength = 35)
        {
            string cashierName = task.CashierName;
            try
            {
                int cashierNameMaxLength = cashierLength;
                int borderLength = cashierLength - 3; //Represent "LastName F."
                int splitFirstLastNameLength = cashierLength - 1;

                if (!settings.PrintFullCashierNameSetting.Value)
                {
                    return cashierName;
                }
                IUser cashierInfo = PluginContext.Operations.GetUserById(task.CashierId);
                UserFullName userFullName = PluginContext.Operations.GetUserFullName(cashierInfo);

                bool noLastName = string.IsNullOrEmpty(userFullName.LastName);
                bool noFirstName = string.IsNullOrEmpty(userFullName.FirstName);

                if (noFirstName && noLastName)
                {
                    return cashierName;
                }

                if (noLastName)
                {
                    return (userFullName.FirstName.Length > cashierNameMaxLength) ?
                        userFullName.FirstName.Substring(0, splitFirstLastNameLength) + "." :
                        userFullName.FirstName;
                }

                if (noFirstName)
                {
                    return (userFullName.LastName.Length > cashierNameMaxLength) ?
                        userFullName.LastName.Substring(0, splitFirstLastNameLength) + "." :
                        userFullName.LastName;
                }

                if (userFullName.LastName.Length + userFullName.FirstName.Length + 1 <= cashierNameMaxLength)
                {
                    return userFullName.LastName + " " + userFullName.FirstName;
                }
                if (userFullName.LastName.Length <= borderLength)
                {
                    return userFullName.LastName + " " + userFullName.FirstName.Substring(0, 1) + ".";
                }
                if (userFullName.LastName.Length <= cashierNameMaxLength)
                {
                    return userFullName.LastName;
                }

                return userFullName.LastName.Substring(0, splitFirstLastNameLength) + ".";
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error {ex.Message} at GetCashierName.");
                PluginContext.Log.Info($"Using Cashier Login: " + cashierName);
                return cashierName;
            }
        }
        
        /// <summary>
        /// Does nothing unless NeedConvertEncoding. Otherwise every character whose Windows-1251
        /// byte is 192 or higher, or one of 168, 184 and 185, is replaced by the char with that
        /// byte's code, so byte 200 becomes U+00C8. The loop can use the same index for bytes and
        /// characters because Windows-1251 uses one byte per character.
        /// </summary>
        private static string AdjustInputEncoding(string input)
        {
            if (string.IsNullOrEmpty(input) || !NeedConvertEncoding)
            {
                return input;
            }

            var win1251 = Encoding.GetEncoding("Windows-1251");
            var bld = new StringBuilder();

            var codes = win1251.GetBytes(input);

            for (var i = 0; i < codes.Length; i++)
            {
                if (codes[i] >= 192 || codes[i] == 168 || codes[i] == 184 || codes[i] == 185)
                {
                    // Проблемные символы вместе с некоторыми английскими (2C, 2E, 3B и 3A кодировались странно)
                    bld.Append(Convert.ToChar(codes[i]));
                }
                else
                {
                    // копируем англ буквы как есть - если их закодировать не получится будет exception
                    bld.Append(input[i]);
                }
            }

            return bld.ToString();
        }

        /// <summary>
        /// Any digit anywhere in the driver's version text sets the static flag, which turns off
        /// the input conversion of AdjustInputEncoding for all instances.
        /// </summary>
        private void CheckIsNewVersionWithEncodingFix()
        {
            var driverVersion = GetTextDeviceInfo(EAdditionalDescriptor.DriverVersion);
            isNewVersionWithEncodingFix = driverVersion.Any(char.IsDigit);
            log.Info($"Driver version: {driverVersion}");
        }

        #endregion // IFfdCashRegister
    }
}
