// Stand-in for the POS front's plug-in API (the host program, not rebuilt): credentials.
namespace Brarovo.Front.Api.Data.Security
{
	public interface ICredentials
	{
	}
}
