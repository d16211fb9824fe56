// Stand-in for the register's COM driver and the register itself (a device, not rebuilt, emulated); this
// file is part of the register: its fiscal storage (FN) keeping the fiscal documents as lists of tags, the
// tag encoding, and the "nibble bytes" its service replies are written in (each byte as two characters
// '0'+nibble, high nibble first; numbers low byte first).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UDSPARKLib
{
	internal static class Nibbles
	{
		public static string FromBytes(IEnumerable<byte> bytes)
		{
			var sb = new StringBuilder();
			foreach (var b in bytes)
			{
				sb.Append((char)('0' + (b >> 4)));
				sb.Append((char)('0' + (b & 0x0F)));
			}

			return sb.ToString();
		}

		public static string FromNumber(long value, int byteCount)
		{
			var bytes = new byte[byteCount];
			for (var i = 0; i < byteCount; i++)
			{
				bytes[i] = (byte)((value >> (8 * i)) & 0xFF);
			}

			return FromBytes(bytes);
		}

		/// <summary>
		/// The reverse of FromBytes; a malformed text is an invalid parameter.
		/// </summary>
		public static byte[] ToBytes(string text)
		{
			if (text == null || text.Length % 2 != 0)
			{
				throw new SparkDeviceError(SparkErrors.InvalidParameter);
			}

			var bytes = new byte[text.Length / 2];
			for (var i = 0; i < bytes.Length; i++)
			{
				var high = text[2 * i] - '0';
				var low = text[2 * i + 1] - '0';
				if (high < 0 || high > 15 || low < 0 || low > 15)
				{
					throw new SparkDeviceError(SparkErrors.InvalidParameter);
				}

				bytes[i] = (byte)(high * 16 + low);
			}

			return bytes;
		}

		public static long ToNumber(string text)
		{
			var bytes = ToBytes(text);
			long value = 0;
			for (var i = bytes.Length - 1; i >= 0; i--)
			{
				value = (value << 8) | bytes[i];
			}

			return value;
		}
	}

	/// <summary>
	/// A tag is its number (2 bytes), its data length (2 bytes), both low byte first, then its data.
	/// </summary>
	internal static class Tlv
	{
		private static readonly Encoding TagText = Encoding.GetEncoding(866);

		public static byte[] Raw(int tag, byte[] data)
		{
			var result = new byte[4 + data.Length];
			result[0] = (byte)(tag & 0xFF);
			result[1] = (byte)((tag >> 8) & 0xFF);
			result[2] = (byte)(data.Length & 0xFF);
			result[3] = (byte)((data.Length >> 8) & 0xFF);
			Array.Copy(data, 0, result, 4, data.Length);
			return result;
		}

		public static byte[] Number(int tag, long value, int size)
		{
			return Raw(tag, LowFirst(value, size));
		}

		/// <summary>
		/// An unsigned number in as few bytes as it needs (1 to 4).
		/// </summary>
		public static byte[] Vlv(int tag, long value)
		{
			return Raw(tag, LowFirst(value, MinimalSize(value)));
		}

		/// <summary>
		/// The count of decimals (1 byte), then the scaled number in as few bytes as it needs.
		/// </summary>
		public static byte[] Fvln(int tag, long scaled, int decimals)
		{
			var data = new[] { (byte)decimals }.Concat(LowFirst(scaled, MinimalSize(scaled))).ToArray();
			return Raw(tag, data);
		}

		/// <summary>
		/// Text in code page 866; an empty value makes no tag (null).
		/// </summary>
		public static byte[] Text(int tag, string value)
		{
			return string.IsNullOrEmpty(value) ? null : Raw(tag, TagText.GetBytes(value));
		}

		/// <summary>
		/// The register's local time written as seconds since 1970 (as fiscal storages keep it).
		/// </summary>
		public static byte[] Time(int tag, DateTime local)
		{
			return Number(tag, ClockSeconds(local), 4);
		}

		public static byte[] Container(int tag, IEnumerable<byte[]> children)
		{
			return Raw(tag, children.Where(c => c != null).SelectMany(c => c).ToArray());
		}

		/// <summary>
		/// The given tags without the missing (null) ones.
		/// </summary>
		public static List<byte[]> Collect(params byte[][] tags)
		{
			return tags.Where(t => t != null).ToList();
		}

		public static long ClockSeconds(DateTime local)
		{
			return (long)(local - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static string DecodeText(byte[] data)
		{
			return TagText.GetString(data);
		}

		private static int MinimalSize(long value)
		{
			var size = 1;
			while (size < 4 && (value >> (8 * size)) != 0)
			{
				size++;
			}

			return size;
		}

		private static byte[] LowFirst(long value, int size)
		{
			var bytes = new byte[size];
			for (var i = 0; i < size; i++)
			{
				bytes[i] = (byte)((value >> (8 * i)) & 0xFF);
			}

			return bytes;
		}
	}

	/// <summary>
	/// One document of the fiscal storage: its number (FD), its type and its tags, the last of them the
	/// fiscal sign (1077) computed from the document's content.
	/// </summary>
	internal sealed class FiscalDocument
	{
		public const int ShiftOpenReport = 2;
		public const int Receipt = 3;
		public const int ShiftCloseReport = 5;

		private const int FiscalSignTag = 1077;

		public FiscalDocument(int number, int type, string fnNumber, List<byte[]> tags)
		{
			Number = number;
			Type = type;

			byte[] hash;
			using (var sha = SHA256.Create())
			{
				var content = Encoding.ASCII.GetBytes(fnNumber)
					.Concat(BitConverter.GetBytes(number))
					.Concat(new[] { (byte)type })
					.Concat(tags.SelectMany(t => t))
					.ToArray();
				hash = sha.ComputeHash(content);
			}

			var sign = hash.Take(6).ToArray();
			// The last 4 bytes of the sign, read high byte first, are the number printed as FP.
			SignNumber = ((long)sign[2] << 24) | ((long)sign[3] << 16) | ((long)sign[4] << 8) | sign[5];
			Tags = tags.Concat(new[] { Tlv.Raw(FiscalSignTag, sign) }).ToList();
		}

		public int Number { get; }

		public int Type { get; }

		public IReadOnlyList<byte[]> Tags { get; }

		public long SignNumber { get; }

		public int Length => Tags.Sum(t => t.Length);
	}
}
