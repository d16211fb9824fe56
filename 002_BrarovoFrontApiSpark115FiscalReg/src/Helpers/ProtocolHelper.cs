/*
 * Decodes fiscal tags from the device's hex-like text. Each byte is written as two characters of
 * '0' plus a nibble, so nibble values ten to fifteen appear as ':' to '?', and multi-byte numbers
 * are stored low byte first. ParseFiscalTag strips the frame header, reads the tag code and byte
 * length, then dispatches on the format Common assigns to the code. Nested tags recurse through
 * ParseNestedFiscalTags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Spark115FiscalRegister.Resources;

namespace Brarovo.Front.Api.Spark115FiscalRegister.Helpers
{
	public class ProtocolHelper
	{
		private static readonly Encoding PrinterEncoding = Encoding.GetEncoding(866);

		/// <summary>
		/// Number of characters a one-byte and a two-byte value take in the encoded text.
		/// </summary>
		private const int Int1SizeInBcdString = 2;
		private const int Int2SizeInBcdString = 4;

		/// <summary>
		/// Needs at least 16 characters; a length field larger than the remaining text makes
		/// Substring throw.
		/// </summary>
		public static FiscalTag ParseFiscalTag(string bcd)
		{
			if (bcd.Length < 16)
				throw new Exception("Source too short for a valid tag.");

			// The tag id sits at characters 8 to 11 and its length at 12 to 15, so the first 8
			// characters are skipped.
			var tagId = Bcd48ToNumber(bcd.Substring(8, 4));

			// The length field counts bytes, and each byte takes two characters.
			var dataLength = Bcd48ToNumber(bcd.Substring(12, 4)) * 2;

			var dataString = bcd.Substring(16, dataLength);
			return ParseFiscalTag(tagId, dataString);
		}

		/// <summary>
		/// Encodes the low numBytes bytes of number, low byte first, with the high nibble before
		/// the low nibble in each byte. For example, 0x1234 with two bytes gives "3412", which
		/// Bcd48ToNumber turns back into 0x1234.
		/// </summary>
		public static string NumberToBcd48(int number, int numBytes)
		{
			var result = new char[numBytes * 2];
			for (int i = 0; i < numBytes; i++)
			{
				var shift = (4 * (2 * (i)));
				var shift2 = (4 * ((2 * (i)) + 1));
				var nibble1 = (char)((number >> shift2) & 0x0F);
				var nibble2 = (char)((number >> shift) & 0x0F);

				result[2 * i] = (char)('0' + nibble1);
				result[2 * i + 1] = (char)('0' + nibble2);
			}

			return new string(result);
		}

		/// <summary>
		/// Reads character pairs as bytes, low byte first; a trailing unpaired character is
		/// ignored.
		/// </summary>
		public static uint Bcd48ToUnsignedNumber(string inputStr)
		{
			uint number = 0;
			for (int i = 0; 2 * i + 1 < inputStr.Length; i++)
			{
				uint nibble1 = (uint)(inputStr[2 * i] - '0');
				uint nibble2 = (uint)(inputStr[2 * i + 1] - '0');

				int shift1 = 4 * (2 * i + 1);
				int shift2 = 4 * (2 * i);

				number |= nibble1 << shift1;
				number |= nibble2 << shift2;
			}

			return number;
		}

		/// <summary>
		/// Signed counterpart of Bcd48ToUnsignedNumber, with the same pairing and byte order.
		/// </summary>
		private static int Bcd48ToNumber(string inputStr)
		{
			int number = 0;
			for (int i = 0; 2 * i + 1 < inputStr.Length; i++)
			{
				var nibble1 = inputStr[2 * i] - '0';
				var nibble2 = inputStr[2 * i + 1] - '0';

				var shift1 = 4 * (2 * i + 1);
				var shift2 = 4 * (2 * i);

				number |= nibble1 << shift1;
				number |= nibble2 << shift2;
			}

			return number;
		}

		/// <summary>
		/// Packs each character pair into one byte and decodes the bytes with code page 866; the
		/// source must have an even length.
		/// </summary>
		private static string Bcd48ToString(string source)
		{
			var bcdBytes = new byte[source.Length / 2];
			for (var i = 0; i < source.Length; i += 2)
			{
				var hilo = (byte)(((source[i] - '0') * 16) + (source[i + 1] - '0'));
				bcdBytes[i / 2] = hilo;
			}

			return PrinterEncoding.GetString(bcdBytes);
		}

		private static string BcdToNumberString(string bcd)
		{
			return Bcd48ToNumber(bcd).ToString(CultureInfo.InvariantCulture);
		}

		private static string BcdToUnsignedNumberString(string bcd)
		{
			return Bcd48ToUnsignedNumber(bcd).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The first byte gives the number of decimal places and the rest gives the integer value.
		/// For example, "029600" reads as 2 and 150, giving 1.50 in the current culture's format.
		/// Inputs shorter than two bytes yield "0".
		/// </summary>
		private static string BcdToFloatPointNumberString(string bcd)
		{
			if (bcd.Length < Int2SizeInBcdString)
				return "0";
			
			var numDecimals = Bcd48ToUnsignedNumber(bcd.Substring(0, Int1SizeInBcdString));
			return ((decimal)Bcd48ToNumber(bcd.Substring(Int1SizeInBcdString, bcd.Length - Int1SizeInBcdString)) /
			       (decimal)Math.Pow(10, numDecimals)).ToString("F" + numDecimals);
		}

		/// <summary>
		/// The value is in Unix seconds and is converted at offset zero before formatting.
		/// </summary>
		private static string BcdToDateTimeString(string bcd)
		{
			var unixTime = Bcd48ToNumber(bcd);
			var dateTime = DateTimeOffset.FromUnixTimeSeconds(unixTime).DateTime;
			return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Rewrites ':' to '?' as 'A' to 'F' to give ordinary hexadecimal, so "1:" becomes "1A";
		/// any other character throws DeviceException.
		/// </summary>
		private static string BcdToByteArrayString(string bcd)
		{
			var binarySb = new StringBuilder(bcd);
			for (int i = 0; i < bcd.Length; i++)
			{
				var raw = bcd[i];
				if (raw >= '0' && raw <= '9')
					binarySb[i] = raw;
				else if (raw >= ':' && raw <= '?')
					binarySb[i] = (char)(raw - ':' + 'A');
				else
					throw new DeviceException(Spark115Resources.Error_WrongRegInfoResponse);
			}

			return binarySb.ToString();
		}

		/// <summary>
		/// Each child takes four characters of code, four of byte length and twice that many data
		/// characters. Parsing stops at the first child whose header or data does not fit, and that
		/// child is dropped.
		/// </summary>
		private static List<FiscalTag> ParseNestedFiscalTags(string source)
		{
			var childTags = new List<FiscalTag>();
			var i = 0;

			while (i + 8 <= source.Length)
			{
				var tag = Bcd48ToNumber(source.Substring(i, 4));
				var length = Bcd48ToNumber(source.Substring(i + 4, 4)) * 2;

				if (i + 8 + length > source.Length)
					break;

				var data = source.Substring(i + 8, length);
				var child = ParseFiscalTag(tag, data);
				childTags.Add(child);

				i += 8 + length;
			}

			return childTags;
		}

		/// <summary>
		/// Codes missing from the table come back as TagUnknown and are decoded as text; TagStlv
		/// fills ChildTags instead of Value.
		/// </summary>
		private static FiscalTag ParseFiscalTag(int code, string data)
		{
			var parsedTag = new FiscalTag { Code = code };
			
			switch (Ffd.Common.GetFiscalTagType(code))
			{
				case Ffd.Common.FiscalTagType.TagNumber:
					parsedTag.Value = BcdToNumberString(data);
					break;
				case Ffd.Common.FiscalTagType.TagVlv:
					parsedTag.Value = BcdToUnsignedNumberString(data);
					break;
				case Ffd.Common.FiscalTagType.TagFvln:
					parsedTag.Value = BcdToFloatPointNumberString(data);
					break;
				case Ffd.Common.FiscalTagType.TagDateTime:
					parsedTag.Value = BcdToDateTimeString(data);
					break;
				case Ffd.Common.FiscalTagType.TagStlv:
					parsedTag.ChildTags = ParseNestedFiscalTags(data);
					break;
				case Ffd.Common.FiscalTagType.TagByteArray:
					parsedTag.Value = BcdToByteArrayString(data);
					break;
				case Ffd.Common.FiscalTagType.TagUnknown:
				case Ffd.Common.FiscalTagType.TagString:
					parsedTag.Value = Bcd48ToString(data);
					break;
				default:
					throw new InvalidOperationException("Invalid tag type: {code}");
			}

			return parsedTag;
		}
	}
}
