using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Services
{
	/// <summary>
	/// Asks the troubleshooter service on this machine to run an application, which it does with
	/// the rights the plug-in lacks.
	/// </summary>
	internal static class RunApplicationService
	{
		private const string ServiceAddress = "net.pipe://localhost/TroubleshooterPipeService";

		/// <summary>
		/// Returns true with the service's result when the service answered; otherwise false with a
		/// result that says why, and the failure is logged.
		/// </summary>
		public static async Task<(bool, RunApplicationResult)> TryInvokeAsync(string path, string arguments)
		{
			ChannelFactory<ITroubleshooterPipeService> channelFactory = null;
			try
			{
				var signature = GetFileSignature(path);
				channelFactory = new ChannelFactory<ITroubleshooterPipeService>(new NetNamedPipeBinding(),
					new EndpointAddress(ServiceAddress));
				var service = channelFactory.CreateChannel();
				var result = await service.ExecuteApplicationAsync(path, signature, arguments).ConfigureAwait(false);
				((IClientChannel)service).Close();
				channelFactory.Close();
				return (true, result);
			}
			catch (Exception exception)
			{
				PluginContext.Log.Error("Running the application through the troubleshooter service failed. " +
										$"Path: {path}", exception);
				channelFactory?.Abort();
				return (false, new RunApplicationResult { ExecutionResult = ExecutionResult.ServiceUnavailable });
			}
		}

		/// <summary>
		/// The SHA-256 hash of the file as hexadecimal digits, by which the service recognises the
		/// application.
		/// </summary>
		private static string GetFileSignature(string path)
		{
			using (var sha256 = SHA256.Create())
			using (var stream = File.OpenRead(path))
			{
				return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
			}
		}
	}
}
