// Stand-in for the POS front's plug-in API (the host program, not rebuilt): extension methods.
using System;
using Brarovo.Front.Api.Data.Users;

namespace Brarovo.Front.Api.Extensions
{
	public static class OperationServiceExtensions
	{
		/// <summary>
		/// Like TryGetUserById, but a missing user is an error.
		/// </summary>
		public static IUser GetUserById(this IOperationService operations, Guid userId)
		{
			return operations.TryGetUserById(userId)
				?? throw new InvalidOperationException($"User {userId} not found.");
		}
	}
}
