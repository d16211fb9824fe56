// Stand-in for the POS front's plug-in API (the host program, not rebuilt): printable documents.
using System.Xml.Linq;

namespace Brarovo.Front.Api.Data.Print
{
	/// <summary>
	/// A document to print: an element whose children are the lines (f0, f1, f2, barcode, qrcode,
	/// pagecut).
	/// </summary>
	public class Document
	{
		private readonly XElement element;

		public Document(XElement element)
		{
			this.element = element;
		}

		public static explicit operator XElement(Document document)
		{
			return document?.element;
		}
	}
}
