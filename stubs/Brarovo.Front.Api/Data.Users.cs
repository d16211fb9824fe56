// Stand-in for the POS front's plug-in API (the host program, not rebuilt): users.
namespace Brarovo.Front.Api.Data.Users
{
	public interface IUser
	{
	}

	public class UserFullName
	{
		public string FirstName { get; set; }

		public string LastName { get; set; }
	}
}
