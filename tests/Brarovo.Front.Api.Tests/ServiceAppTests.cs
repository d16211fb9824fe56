/*
 * Each test makes a fresh HelperRun folder and seeds service status files and ini files. It then
 * runs the built helper exe under mono with one command line and checks the exit code and the
 * files afterwards. Options are accepted both as "/name:value" and as "-name value". The exit code
 * is -1 for help or unparsable input, -2 for configargs without a filepath, and -3 for an unknown
 * service. After -2 and -3, the later steps on the same line still run.
 */
using System.IO;
using Xunit;

namespace Brarovo.Front.Api.Tests
{
	/// <summary>
	/// The helper program's jobs, each through the built exe under mono.
	/// </summary>
	public class ServiceAppTests
	{
		[Fact]
		public void StopsRunningService()
		{
			using (var run = new HelperRun())
			{
				var service = run.Service("SparkSrvSvc", "Running");

				Assert.Equal(0, run.Run("/stopservice:" + service));
				Assert.Equal("Stopped", run.StatusOf(service));
			}
		}

		[Fact]
		public void StartsStoppedService()
		{
			using (var run = new HelperRun())
			{
				var service = run.Service("SparkSrvSvc", "Stopped");

				Assert.Equal(0, run.Run("-startservice " + service));
				Assert.Equal("Running", run.StatusOf(service));
			}
		}

		[Fact]
		public void RewritesGivenKeysOnly()
		{
			using (var run = new HelperRun())
			{
				var path = run.SettingsFile("config.ini", "Port=COM1", "[section]", "Speed=9600", "Port = kept", "Url=a=b");

				// The whole configargs value is quoted so its semicolons reach the helper as one
				// argument. The key "Absent" is not in the file and is not appended. "Url=x=y"
				// shows the value is everything after the first '='.
				Assert.Equal(0, run.Run($"\"/configargs:filepath={path};Port=COM3;Url=x=y;Absent=1\""));
				// "Port = kept" keeps its value because its key is written with spaces, and the
				// section header does not scope keys.
				Assert.Equal(new[] { "Port=COM3", "[section]", "Speed=9600", "Port = kept", "Url=x=y" }, File.ReadAllLines(path));
			}
		}

		[Fact]
		public void ConfigDelimiterOfOneCharacterIsUsed()
		{
			using (var run = new HelperRun())
			{
				var path = run.SettingsFile("config.ini", "Port:COM1", "Port=COM1");

				// With ':' as the delimiter, only the "Port:" line matches, and the "Port=" line
				// stays as it was.
				Assert.Equal(0, run.Run($"\"/configargs:filepath={path};configdelimiter=:;Port=COM3\""));
				Assert.Equal(new[] { "Port:COM3", "Port=COM1" }, File.ReadAllLines(path));
			}
		}

		[Fact]
		public void HelpPrintsTheOptions()
		{
			using (var run = new HelperRun())
			{
				// Help returns null from TryParse like a parse failure does.
				Assert.Equal(-1, run.Run("--help", out var output));
				// Each option is listed in long form with an optional value.
				Assert.Contains("--stopservice[=VALUE]", output);
				Assert.Contains("--startservice[=VALUE]", output);
				Assert.Contains("--configargs[=VALUE]", output);
				Assert.Contains("-h, -?, --help", output);
			}
		}

		[Fact]
		public void UnparsableArgumentsExitWithMinusOne()
		{
			using (var run = new HelperRun())
			{
				var service = run.Service("SparkSrvSvc", "Running");

				// The stray word makes parsing fail before any action runs, so the service stays
				// "Running".
				Assert.Equal(-1, run.Run("/stopservice:" + service + " stray", out var output));
				Assert.Contains("Unrecognized option 'stray'", output);
				Assert.Equal("Running", run.StatusOf(service));
			}
		}

		[Fact]
		public void ConfigArgsWithoutFilepathExitWithMinusTwoAndLeaveTheFile()
		{
			using (var run = new HelperRun())
			{
				var path = run.SettingsFile("config.ini", "Port=COM1");
				var service = run.Service("SparkSrvSvc", "Stopped");

				// Without a filepath the file is left alone, but the startservice option after it
				// still runs.
				Assert.Equal(-2, run.Run("/configargs:Port=COM3 /startservice:" + service));
				Assert.Equal(new[] { "Port=COM1" }, File.ReadAllLines(path));
				Assert.Equal("Running", run.StatusOf(service));
			}
		}

		[Fact]
		public void UnknownServiceExitsWithMinusThreeAndLaterStepsRun()
		{
			using (var run = new HelperRun())
			{
				var path = run.SettingsFile("config.ini", "Port=COM1");
				var service = run.Service("SparkSrvSvc", "Stopped");

				// No status file named "Missing" exists, so the stop fails with -3. Even so, the
				// rewrite and the start that follow both take effect.
				Assert.Equal(-3, run.Run($"/stopservice:Missing \"/configargs:filepath={path};Port=COM3\" /startservice:{service}"));
				Assert.Equal(new[] { "Port=COM3" }, File.ReadAllLines(path));
				Assert.Equal("Running", run.StatusOf(service));
			}
		}
	}
}
