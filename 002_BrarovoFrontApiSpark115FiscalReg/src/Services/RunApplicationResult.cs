using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Services
{
	/// <summary>
	/// How a run of an application through the troubleshooter service went.
	/// </summary>
	[DataContract]
	public class RunApplicationResult
	{
		[DataMember]
		public ExecutionResult ExecutionResult { get; set; }

		/// <summary>
		/// The application's exit code; meaningful only when it ran.
		/// </summary>
		[DataMember]
		public int ExitCode { get; set; }
	}

	public enum ExecutionResult
	{
		/// <summary>
		/// The application ran; its exit code is in ExitCode.
		/// </summary>
		Success,

		/// <summary>
		/// The service answered that the application did not run.
		/// </summary>
		Failed,

		/// <summary>
		/// The service could not be called; no answer came.
		/// </summary>
		ServiceUnavailable
	}
}
