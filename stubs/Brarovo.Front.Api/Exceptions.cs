// Stand-in for the POS front's plug-in API (the host program, not rebuilt): exceptions.
using System;

namespace Brarovo.Front.Api.Exceptions
{
	/// <summary>
	/// A device error that the host shows to the user.
	/// </summary>
	public class DeviceException : Exception
	{
		public DeviceException(string message)
			: base(message)
		{
		}

		public DeviceException(string format, params object[] args)
			: base(string.Format(format, args))
		{
		}

		public DeviceException(int code, string message)
			: base(message)
		{
			Code = code;
		}

		public int Code { get; }
	}
}
