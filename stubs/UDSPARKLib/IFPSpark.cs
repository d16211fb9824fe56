// Stand-in for the register's COM driver interface (a device driver, not rebuilt): the members the plug-in calls.
namespace UDSPARKLib
{
	public interface IFPSpark
	{
		int InitDevice();
		int DeinitDevice();
		int SetNPOS(int posNumber);
		int SetAccessKey(string accessKey);
		int SetCashier(string type, string serial, string name);
		int RegCashier(string serial);
		int SetTaxSystem(int taxSystem);
		int SetDescriptor(int descriptor, string value);
		string GetTextDeviceInfo(int info);
		int GetExtendedErrorCode();
		string GetExtendedErrorComment(int code);
		int GetLastError(ref int errorCode);
		int ChkShift();
		int OpenShift(int posNumber, string password);
		int CloseShift();
		int TotalRep();
		int StartDocSB(int documentType);
		int PrintExtraDocData2(string orderNumber, string tableNumber, string data3, string data4);
		int AddReq(int reqNum, string value);
		int AddAgentItem(int agentType, string data1, string name, string data3, string data4, string data5,
			string phone, string data7, string data8, string data9, string taxpayerId);
		int Item2(int quantity, int price, string name, int taxId, int itemCategory, int transferType);
		int AbsoluteCorrection(int sum);
		int AddPay(int paymentType, string sum);
		int EndDocSB();
		int CancelDoc();
		int CashIn(int paymentType, string sum);
		int CashOut(int paymentType, string sum);
		int OpenCDrw();
		int ChkCDrw();
		int StartFreeDoc();
		int PrintText(int font, string text);
		int PrintBarCode(int type, int size, string data);
		int EndFreeDoc();
	}
}
