// Stand-in for Windows' service control manager (System.ServiceProcess, a host part): each service is one
// file in the folder named by the environment variable SCM_SERVICES_DIR; the file's name is the service
// name and its text is its status (Running, Stopped, ...).
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public class TimeoutException : SystemException
	{
		public TimeoutException(string message) : base(message)
		{
		}
	}

	public class ServiceController : IDisposable
	{
		public const string ServicesDirVariable = "SCM_SERVICES_DIR";

		private readonly string path;

		private ServiceController(string path)
		{
			this.path = path;
		}

		public string ServiceName => Path.GetFileName(path);

		public ServiceControllerStatus Status =>
			(ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(path).Trim());

		/// <summary>
		/// Without the folder variable, or with a folder that does not exist, there are no services.
		/// </summary>
		public static ServiceController[] GetServices()
		{
			var dir = Environment.GetEnvironmentVariable(ServicesDirVariable);
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
				return new ServiceController[0];

			return Directory.GetFiles(dir).Select(file => new ServiceController(file)).ToArray();
		}

		public void Start()
		{
			File.WriteAllText(path, ServiceControllerStatus.Running.ToString());
		}

		public void Stop()
		{
			File.WriteAllText(path, ServiceControllerStatus.Stopped.ToString());
		}

		/// <summary>
		/// A service file holds no handle, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			var deadline = DateTime.UtcNow + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.UtcNow >= deadline)
					throw new TimeoutException($"Service '{ServiceName}' did not reach {desiredStatus} in {timeout}.");
				Thread.Sleep(100);
			}
		}
	}
}
