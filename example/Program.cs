/*
 * Runs the driver against an in-memory host. PluginContext is filled first, because the driver
 * reads it as static state. The same InMemoryOperationService is also passed to DoCheque, so what
 * the driver stores on the order can be read back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Spark115FiscalRegister;
using UDSPARKLib;

namespace Brarovo.Front.Api.Spark115Example
{
	/// <summary>
	/// Does the front's part: sets up the host stand-in, creates the driver through the plug-in's
	/// factory, starts it, opens a session, prints one cheque and an X report, and prints each result
	/// and the register's tape.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			// TextWriter.Null drops every entry, so errors the driver logs don't show here.
			PluginContext.Log = new TextWriterLog(TextWriter.Null);
			var operations = new InMemoryOperationService();
			PluginContext.Operations = operations;

			var deviceId = Guid.NewGuid();
			// The in-memory service indexes its dictionary directly, so GetCashRegisterInfoById
			// throws for a device not added here.
			operations.AddCashRegister(deviceId, 1);
			var orderId = Guid.NewGuid();
			// AddOrderExternalData and GetOrderExternalData both throw for an order id not added
			// here.
			operations.AddOrder(orderId);

			var factory = new Spark115CashRegisterFactory();
			var driver = factory.Create(deviceId, factory.DefaultSettings);
			driver.Start();
			var info = driver.GetDeviceInfo();
			Console.WriteLine($"Start: {info.State}, {info.Comment}");

			Print("DoOpenSession", driver.DoOpenSession(new OpenSessionTask { CashierName = "Петров И." }, null, null));

			// Sales come to 2 × 180 = 360 plus 95.50, 455.50 in all; payments are 300 by card and
			// 200 in cash.
			var cheque = new ChequeTask
			{
				CashierName = "Петров И.",
				OrderId = orderId,
				OrderNumber = 57,
				TableNumber = 4,
				Sales = new List<ChequeSale>
				{
					new ChequeSale { Name = "Капучино", Price = 180m, Amount = 2m, Sum = 360m, Vat = 20m, IsTaxable = true },
					new ChequeSale { Name = "Круассан", Price = 95.50m, Amount = 1m, Sum = 95.50m, Vat = 10m, IsTaxable = true }
				},
				CardPayments = new List<ChequePayment> { new ChequePayment { Sum = 300m, IsDefaultNonCash = true } },
				CashPayment = 200m
			};
			Print("DoCheque", driver.DoCheque(cheque, null, null, operations));
			// With nothing stored under the key the item is null, and ?. leaves only the prefix
			// printed.
			Console.WriteLine("Fiscal data on the order: " + operations.GetOrderExternalData(orderId, "FiscalData")?.Value);

			Print("DoXReport", driver.DoXReport(new XReportTask { CashierName = "Петров И." }, null, null));

			Console.WriteLine();
			Console.WriteLine("Tape:");
			foreach (var line in SparkRegister.Tape)
			{
				Console.WriteLine(line);
			}
		}

		private static void Print(string job, CashRegisterResult result)
		{
			Console.WriteLine($"{job}: {result.Message}; session {result.Session}, document {result.DocumentNumber}, " +
							  $"cash {result.CashSum}, serial number {result.SerialNumber}");
		}
	}
}
