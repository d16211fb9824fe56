using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Helpers
{
	/// <summary>
	/// Accepts a file only when it is an assembly signed with the same public key as the assembly
	/// of the given type.
	/// </summary>
	internal class FileValidator
	{
		private readonly Type type;

		public FileValidator(Type type)
		{
			this.type = type;
		}

		public bool IsFileValid(string path)
		{
			if (!File.Exists(path))
				return false;

			AssemblyName assemblyName;
			try
			{
				assemblyName = AssemblyName.GetAssemblyName(path);
			}
			catch (BadImageFormatException)
			{
				return false;
			}

			// An unsigned assembly may report its key as null or as an empty array.
			var expectedKey = type.Assembly.GetName().GetPublicKey() ?? new byte[0];
			var fileKey = assemblyName.GetPublicKey() ?? new byte[0];
			return fileKey.SequenceEqual(expectedKey);
		}
	}
}
