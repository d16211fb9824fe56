using Microsoft.Win32;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Helpers
{
	internal static class RegistryHelper
	{
		/// <summary>
		/// Returns null when the key or the value does not exist, or the value is not a string.
		/// </summary>
		public static string GetStringRegistryValue(string keyPath, string valueName)
		{
			return Registry.GetValue(keyPath, valueName, null) as string;
		}
	}
}
