// Stand-in for the POS front's plug-in API (the host program, not rebuilt): common data.
namespace Brarovo.Front.Api.Data.Common
{
	/// <summary>
	/// A value that a plug-in stores on a host object.
	/// </summary>
	public class ExternalDataItem
	{
		public ExternalDataItem(string value, bool isPublic)
		{
			Value = value;
			IsPublic = isPublic;
		}

		public string Value { get; }

		public bool IsPublic { get; }
	}
}
