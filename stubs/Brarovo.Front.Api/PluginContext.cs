// Stand-in for the POS front's plug-in API (the host program, not rebuilt): the root namespace.
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Users;

namespace Brarovo.Front.Api
{
	/// <summary>
	/// The host's services for plug-ins; the host sets both before it creates a device.
	/// </summary>
	public static class PluginContext
	{
		public static ILog Log { get; set; }

		public static IOperationService Operations { get; set; }
	}

	public interface ILog
	{
		void Info(string message);

		void Warn(string message);

		void Error(string message);

		void Error(string message, Exception exception);
	}

	/// <summary>
	/// Writes each entry as one line that starts with its level, e.g. "INFO message".
	/// </summary>
	public class TextWriterLog : ILog
	{
		private readonly TextWriter writer;

		public TextWriterLog(TextWriter writer = null)
		{
			this.writer = TextWriter.Synchronized(writer ?? Console.Error);
		}

		public void Info(string message)
		{
			writer.WriteLine("INFO " + message);
		}

		public void Warn(string message)
		{
			writer.WriteLine("WARN " + message);
		}

		public void Error(string message)
		{
			writer.WriteLine("ERROR " + message);
		}

		public void Error(string message, Exception exception)
		{
			writer.WriteLine("ERROR " + message + " " + exception);
		}
	}

	public interface IOperationService
	{
		CashRegisterInfo GetCashRegisterInfoById(Guid deviceId);

		IUser TryGetUserById(Guid userId);

		UserFullName GetUserFullName(IUser user);

		IOrder TryGetOrderById(Guid orderId);

		void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);

		ICredentials GetDefaultCredentials();
	}

	public interface IOperationDataContext
	{
	}

	/// <summary>
	/// The host's data kept in memory: the Add methods fill it, and GetOrderExternalData reads back
	/// what a plug-in stored on an order.
	/// </summary>
	public class InMemoryOperationService : IOperationService
	{
		private readonly Dictionary<Guid, CashRegisterInfo> cashRegisters = new Dictionary<Guid, CashRegisterInfo>();
		private readonly Dictionary<Guid, User> users = new Dictionary<Guid, User>();
		private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
		private readonly ICredentials defaultCredentials = new Credentials();

		public void AddCashRegister(Guid deviceId, int number)
		{
			cashRegisters[deviceId] = new CashRegisterInfo { Number = number };
		}

		public IUser AddUser(Guid userId, string firstName, string lastName)
		{
			var user = new User { FullName = new UserFullName { FirstName = firstName, LastName = lastName } };
			users[userId] = user;
			return user;
		}

		public IOrder AddOrder(Guid orderId)
		{
			var order = new Order { Id = orderId };
			orders[orderId] = order;
			return order;
		}

		/// <summary>
		/// Returns null when nothing is stored under the key.
		/// </summary>
		public ExternalDataItem GetOrderExternalData(Guid orderId, string key)
		{
			return orders[orderId].ExternalData.TryGetValue(key, out var item) ? item : null;
		}

		public CashRegisterInfo GetCashRegisterInfoById(Guid deviceId)
		{
			return cashRegisters[deviceId];
		}

		public IUser TryGetUserById(Guid userId)
		{
			return users.TryGetValue(userId, out var user) ? user : null;
		}

		public UserFullName GetUserFullName(IUser user)
		{
			return ((User)user).FullName;
		}

		public IOrder TryGetOrderById(Guid orderId)
		{
			return orders.TryGetValue(orderId, out var order) ? order : null;
		}

		public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials)
		{
			orders[order.Id].ExternalData[key] = item;
		}

		public ICredentials GetDefaultCredentials()
		{
			return defaultCredentials;
		}

		private class User : IUser
		{
			public UserFullName FullName { get; set; }
		}

		private class Order : IOrder
		{
			public Guid Id { get; set; }

			public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
		}

		private class Credentials : ICredentials
		{
		}
	}
}
