using System;
using System.Text;

using Brarovo.Front.Api.Data.Device.Settings;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Helpers
{
	/// <summary>
	/// Builds the command line for the helper that restarts services and edits configuration.
	/// </summary>
	internal class ServiceAppHelper
	{
		public const char BundledArgsDelimiter = ';';
		public const char BundledPairDelimiter = '=';

		public const string StopServiceArg = "/stopservice:";
		public const string StartServiceArg = "/startservice:";
		public const string ModifyConfigFileArg = "/configargs:";

		public const string FilepathArg = "filepath";

		public static string BuildServiceAppArgs(string serviceName = null, string configFilePath = null, System.Collections.Generic.List<DeviceSetting> modifyConfigFileArgs = null)
		{
			var resultArgs = new StringBuilder();

			// A service name always produces a stop and then a start of that same service, in that
			// order.
			if (serviceName != null)
			{
				resultArgs.Append(StopServiceArg).Append(serviceName);
				resultArgs.Append(' ');
				resultArgs.Append(StartServiceArg).Append(serviceName);
			}

			// The config part is written only when both a path and a list are given. An empty list
			// still writes the filepath pair.
			if (configFilePath != null && modifyConfigFileArgs != null)
			{
				if (resultArgs.Length != 0)
				{
					resultArgs.Append(' ');
				}

				resultArgs.Append('"').Append(ModifyConfigFileArg).Append(FilepathArg).Append(BundledPairDelimiter).Append(configFilePath);

				foreach (var configSetting in modifyConfigFileArgs)
				{
					// Settings are separated by ';' and each is written as name=value, so a value
					// that contains ';' or '=' breaks the pairing.
					resultArgs.Append(BundledArgsDelimiter);

					string settingValue;

					switch (configSetting)
					{
						case DeviceBooleanSetting boolConfigSetting:
							settingValue = boolConfigSetting.Value.ToString();
							break;
						case DeviceCustomEnumSetting customEnumSetting: 
							// Multiple enum values are joined with ',' inside one setting value.
							settingValue = String.Join(",", customEnumSetting.Values);
							break;
						case DeviceNumberSetting numberConfigSetting:
							settingValue = numberConfigSetting.Value.ToString();
							break;
						case DeviceStringSetting stringSetting:
							settingValue = stringSetting.Value;
							break;
						default:
							// Any other DeviceSetting subtype is rejected here rather than
							// skipped.
							throw new ArgumentOutOfRangeException();
					}

					resultArgs.Append(configSetting.Name);
					resultArgs.Append(BundledPairDelimiter);
					resultArgs.Append(settingValue);
				}

				resultArgs.Append('"');
			}

			// Only the configargs option is wrapped in double quotes, so a settings path with spaces
			// stays one argument while the stop and start options reach the helper as arguments of
			// their own. A '"' inside a value is not escaped.
			return resultArgs.ToString();
		}
	}
}
