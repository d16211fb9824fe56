/*
 * Process exit codes: zero for success and negative values for each kind of failure.
 */
namespace Brarovo.Front.Api.Spark115FiscalRegister.Services
{
	public static class ExitCodes
	{
		public const int Success = 0;
		public const int CantParseCmdArgs = -1;
		public const int ModifyFileArgsIsNotConfigured = -2;
		public const int ServiceChangeStateFailed = -3;
	}
}
