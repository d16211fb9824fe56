/*
 * Names the font type string that marks cheque text as a barcode.
 */
namespace Brarovo.Front.Api.Spark115FiscalRegister
{
	public static class ChequeFontType
	{
		public const string Barcode = "barcode";
	}
}
