// Stand-in for the POS front's plug-in API (the host program, not rebuilt): code annotation attributes.
using System;

namespace Brarovo.Front.Api.Attributes.JetBrains
{
	public sealed class UsedImplicitlyAttribute : Attribute
	{
	}

	public sealed class CanBeNullAttribute : Attribute
	{
	}
}
