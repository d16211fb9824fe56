// Stand-in for the POS front's plug-in API (the host program, not rebuilt): the device interfaces.
using System;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Users;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
	public interface IDevice
	{
		Guid DeviceId { get; }

		string DeviceName { get; }

		void Start();

		void Stop();

		void Setup(DeviceSettings newSettings);

		void RemoveDevice();

		DeviceInfo GetDeviceInfo();
	}

	public interface ICashRegister : IDevice
	{
		CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context,
			IOperationService operationService);

		CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);

		CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);

		CashRegisterResult DoZReport([CanBeNull] ICafeSession cafeSession, ZReportTask task, IUser cashier,
			IViewManager viewManager);

		CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);

		CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);

		CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);

		CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager);

		void OpenDrawer(IUser cashier, IViewManager viewManager);

		bool IsDrawerOpened();

		CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);

		CashRegisterResult GetCashRegisterData();

		QueryInfoResult GetQueryInfo();

		CashRegisterDriverParameters GetCashRegisterDriverParameters();

		DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager);

		void CustomerDisplayIdle(TimeSpan timeToIdle);

		void CustomerDisplayText(CustomerDisplayTextTask task);
	}

	/// <summary>
	/// A cash register that works with fiscal documents.
	/// </summary>
	public interface IFfdCashRegister : ICashRegister
	{
		FiscalTagsResult GetDocumentFiscalTags(GetFiscalTagsTask task, IUser cashier);

		CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier);

		void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager);

		void DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager);
	}

	/// <summary>
	/// A cash register that can find and configure its own connection settings.
	/// </summary>
	public interface IAutosearchCashRegister : ICashRegister
	{
		AutosearchDeviceSettingsResult SearchSettings(AutosearchDeviceSettingsTask task);

		ConfigureDeviceSettingsResult ConfigureSettings(ConfigureDeviceSettingsTask task);
	}

	/// <summary>
	/// The start of a cash register plug-in: the host creates its devices through it.
	/// </summary>
	public interface ICashRegisterFactory
	{
		string CodeName { get; }

		CashRegisterSettings DefaultSettings { get; }

		ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
	}
}
