// Stand-in for the POS front's plug-in API (the host program, not rebuilt): orders and sessions.
using System;

namespace Brarovo.Front.Api.Data.Orders
{
	public interface IOrder
	{
		Guid Id { get; }
	}

	public interface ICafeSession
	{
	}
}
