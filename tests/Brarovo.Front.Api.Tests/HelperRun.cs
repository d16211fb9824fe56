using System;
using System.Diagnostics;
using System.IO;

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// Runs the built helper exe under mono as a user would, with its own stand-in service folder.
	/// </summary>
	internal sealed class HelperRun : IDisposable
	{
		public const string ExeName = "Brarovo.Front.Api.CashRegisterServiceApp.exe";

		public string Dir { get; } = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));

		public HelperRun()
		{
			Directory.CreateDirectory(Dir);
		}

		public string Service(string name, string status)
		{
			File.WriteAllText(Path.Combine(Dir, name), status);
			return name;
		}

		public string StatusOf(string name) => File.ReadAllText(Path.Combine(Dir, name)).Trim();

		public string SettingsFile(string name, params string[] lines)
		{
			var path = Path.Combine(Dir, name);
			File.WriteAllLines(path, lines);
			return path;
		}

		/// <summary>Exit code as the program returned it (mono hands on its low byte).</summary>
		public int Run(string commandLine, out string output)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName);
			var info = new ProcessStartInfo("mono", $"\"{exe}\" {commandLine}")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			info.EnvironmentVariables["SCM_SERVICES_DIR"] = Dir;
			using (var process = Process.Start(info))
			{
				output = process.StandardOutput.ReadToEnd();
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				return unchecked((sbyte)process.ExitCode);
			}
		}

		public int Run(string commandLine) => Run(commandLine, out _);

		public void Dispose()
		{
			Directory.Delete(Dir, true);
		}
	}
}
