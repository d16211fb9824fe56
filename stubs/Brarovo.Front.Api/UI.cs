// Stand-in for the POS front's plug-in API (the host program, not rebuilt): the host's user interface.
namespace Brarovo.Front.Api.UI
{
	public interface IViewManager
	{
	}
}
