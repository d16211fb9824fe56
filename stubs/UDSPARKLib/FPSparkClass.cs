// Stand-in for the register's COM driver and the register itself (a device, not rebuilt, emulated); this
// file is the driver: FPSparkClass passes each call to the one emulated register of the process
// (SparkRegister) and keeps the outcome of its last call. Methods return 0, or 1 on a device error;
// GetExtendedErrorCode, GetExtendedErrorComment and GetLastError then tell it. ChkShift and ChkCDrw answer
// with their status values.
using System;

namespace UDSPARKLib
{
	public class FPSparkClass : IFPSpark
	{
		/// <summary>
		/// A fixed version text that GetTextDeviceInfo(500) gives in this stub, whatever driver is
		/// installed; the real driver reports its own version.
		/// </summary>
		private const string DriverVersion = "1.0.0.0";
		private const int DriverVersionInfo = 500;
		private const int RegistrationInfo = 0;
		private const int ServiceReadDescriptor = -103;
		private const int ServiceWriteDescriptor = -102;

		private int lastResult;
		private int lastExtendedError;

		/// <summary>
		/// Opens no connection in this stub, since the emulated register is always at hand: it only
		/// sets the last result and extended error back to success, where the real driver sets up
		/// its link to the device here.
		/// </summary>
		public int InitDevice()
		{
			return Run(device => { });
		}

		public int DeinitDevice()
		{
			return Run(device => { });
		}

		public int SetNPOS(int posNumber)
		{
			return Run(device => device.SetPosNumber(posNumber));
		}

		public int SetAccessKey(string accessKey)
		{
			// The register takes any access key.
			return Run(device => { });
		}

		public int SetCashier(string type, string serial, string name)
		{
			return Run(device => device.OfferCashier(type, serial, name));
		}

		public int RegCashier(string serial)
		{
			return Run(device => device.RegisterCashier(serial));
		}

		public int SetTaxSystem(int taxSystem)
		{
			return Run(device => device.SetTaxSystem(taxSystem));
		}

		public int SetDescriptor(int descriptor, string value)
		{
			switch (descriptor)
			{
				case ServiceReadDescriptor:
					return Run(device => device.ServiceRead(value));
				case ServiceWriteDescriptor:
					return Run(device => device.ServiceWrite(value));
				default:
					return Run(device => device.SetLabel(descriptor, value));
			}
		}

		public string GetTextDeviceInfo(int info)
		{
			var text = string.Empty;
			Run(device =>
			{
				switch (info)
				{
					case DriverVersionInfo:
						text = DriverVersion;
						break;
					case ServiceReadDescriptor:
						text = device.ServiceReply;
						break;
					case RegistrationInfo:
						text = device.RegistrationInfo();
						break;
					default:
						text = device.InfoRegister(info);
						break;
				}
			});
			return text;
		}

		public int GetExtendedErrorCode()
		{
			return lastExtendedError;
		}

		public string GetExtendedErrorComment(int code)
		{
			return SparkErrors.Comment(code);
		}

		public int GetLastError(ref int errorCode)
		{
			errorCode = lastResult;
			return 0;
		}

		public int ChkShift()
		{
			return Query(device => device.ShiftStatus());
		}

		public int OpenShift(int posNumber, string password)
		{
			return Run(device => device.OpenShift(posNumber));
		}

		public int CloseShift()
		{
			return Run(device => device.CloseShift());
		}

		public int TotalRep()
		{
			return Run(device => device.XReport());
		}

		public int StartDocSB(int documentType)
		{
			return Run(device => device.StartReceipt(documentType));
		}

		public int PrintExtraDocData2(string orderNumber, string tableNumber, string data3, string data4)
		{
			return Run(device => device.ExtraDocData(orderNumber, tableNumber));
		}

		public int AddReq(int reqNum, string value)
		{
			return Run(device => device.AddRequisite(reqNum, value));
		}

		public int AddAgentItem(int agentType, string data1, string name, string data3, string data4, string data5,
			string phone, string data7, string data8, string data9, string taxpayerId)
		{
			return Run(device => device.AddAgent(agentType, name, phone, taxpayerId));
		}

		public int Item2(int quantity, int price, string name, int taxId, int itemCategory, int transferType)
		{
			return Run(device => device.AddItem(quantity, price, name, taxId, itemCategory, transferType));
		}

		public int AbsoluteCorrection(int sum)
		{
			return Run(device => device.Correction(sum));
		}

		public int AddPay(int paymentType, string sum)
		{
			return Run(device => device.AddPayment(paymentType, sum));
		}

		public int EndDocSB()
		{
			return Run(device => device.CloseReceipt());
		}

		public int CancelDoc()
		{
			return Run(device => device.Cancel());
		}

		public int CashIn(int paymentType, string sum)
		{
			return Run(device => device.CashIn(paymentType, sum));
		}

		public int CashOut(int paymentType, string sum)
		{
			return Run(device => device.CashOut(paymentType, sum));
		}

		public int OpenCDrw()
		{
			return Run(device => device.OpenDrawer());
		}

		public int ChkCDrw()
		{
			return Query(device => device.DrawerOpen ? -3 : -2);
		}

		public int StartFreeDoc()
		{
			return Run(device => device.StartFreeDocument());
		}

		public int PrintText(int font, string text)
		{
			return Run(device => device.PrintText(font, text));
		}

		public int PrintBarCode(int type, int size, string data)
		{
			return Run(device => device.PrintBarcode(type, size, data));
		}

		public int EndFreeDoc()
		{
			return Run(device => device.EndFreeDocument());
		}

		private int Run(Action<SparkDevice> action)
		{
			return Query(device =>
			{
				action(device);
				return 0;
			});
		}

		private int Query(Func<SparkDevice, int> action)
		{
			lock (SparkRegister.Sync)
			{
				try
				{
					var result = action(SparkRegister.Device);
					lastResult = 0;
					lastExtendedError = SparkErrors.None;
					return result;
				}
				catch (SparkDeviceError error)
				{
					lastResult = 1;
					lastExtendedError = error.Code;
					return 1;
				}
			}
		}
	}
}
