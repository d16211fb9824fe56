/*
 * Declares the Windows call that returns the active ANSI code page.
 */
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Driver
{
	#region WinAPI

	internal class WinApi
	{
		[DllImport("kernel32.dll")]
		public static extern uint GetACP();
	}

	#endregion
}
