/*
 * Converts text through the runtime's code page 866 encoding: each overridden method hands its
 * arguments to that instance and returns its answer, so inherited helpers such as GetString go the
 * same way, while members not overridden, such as CodePage, keep the base class's values.
 */
using System.Text;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Driver
{
	/// <summary>
	/// The register's own code table, code page 866.
	/// </summary>
	internal class SparkEncoding : Encoding
	{
		/// <summary>
		/// GetEncoding throws when the runtime offers no code page 866, so construction fails
		/// there.
		/// </summary>
		private readonly Encoding encoding = GetEncoding(866);

		public override int GetByteCount(char[] chars, int index, int count)
		{
			return encoding.GetByteCount(chars, index, count);
		}

		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			return encoding.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			return encoding.GetCharCount(bytes, index, count);
		}

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			return encoding.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
		}

		public override int GetMaxByteCount(int charCount)
		{
			return encoding.GetMaxByteCount(charCount);
		}

		public override int GetMaxCharCount(int byteCount)
		{
			return encoding.GetMaxCharCount(byteCount);
		}
	}
}
