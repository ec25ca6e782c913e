// Stand-in for the PDF library (namespace Aspose.Pdf): document, pages, colour, licence, Save and Dispose.
// Reading and writing are handed to PdfPig; a fragment made transparent is covered when saving.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Aspose.Pdf.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Aspose.Pdf
{
	public class Document : IDisposable
	{
		internal readonly PdfDocument Pdf;
		internal readonly List<TextFragment> Found = new List<TextFragment>();

		public Document(string filename)
		{
			// Read fully first, so Save may write back to the same path.
			this.Pdf = PdfDocument.Open(File.ReadAllBytes(filename));
			this.Pages = new PageCollection(this);
		}

		public PageCollection Pages { get; private set; }

		public void Save(string outputFileName)
		{
			using (PdfDocumentBuilder builder = new PdfDocumentBuilder())
			{
				for (int i = 1; i <= this.Pdf.NumberOfPages; i++)
				{
					PdfPageBuilder page = builder.AddPage(this.Pdf, i);
					// White boxes drawn after the page content hide the text but leave it in place.
					foreach (TextFragment fragment in this.Found.Where(f => f.PageNumber == i && f.TextState.ForegroundColor == Color.Transparent))
					{
						PdfRectangle box = fragment.Box;
						page.SetStrokeColor(255, 255, 255);
						page.SetTextAndFillColor(255, 255, 255);
						page.DrawRectangle(new PdfPoint(box.Left - 1, box.Bottom - 1), box.Width + 2, box.Height + 2, 0, true);
						page.ResetColor();
					}
				}
				File.WriteAllBytes(outputFileName, builder.Build());
			}
		}

		public void Dispose() => this.Pdf.Dispose();
	}

	public class PageCollection
	{
		private readonly Document document;

		internal PageCollection(Document document)
		{
			this.document = document;
		}

		public int Count
		{
			get { return this.document.Pdf.NumberOfPages; }
		}

		// 1-based, as in the library.
		public Page this[int index]
		{
			get { return new Page(this.document, index); }
		}

		public void Accept(TextFragmentAbsorber visitor)
		{
			visitor.Visit(this.document, 1, this.Count);
		}
	}

	public class Page
	{
		private readonly Document document;
		private readonly int number;

		internal Page(Document document, int number)
		{
			if (number < 1 || number > document.Pdf.NumberOfPages)
				throw new System.IndexOutOfRangeException("Page " + number + " does not exist.");
			this.document = document;
			this.number = number;
		}

		public void Accept(TextFragmentAbsorber visitor)
		{
			visitor.Visit(this.document, this.number, this.number);
		}
	}

	public sealed class Color
	{
		public static readonly Color Transparent = new Color();

		private Color()
		{
		}
	}

	public class License
	{
		// The loaded licence text; it is kept, never decoded, so the stand-in stays unlicensed.
		internal static byte[] Loaded;

		// Looks in the calling assembly's resources, then for a file; a missing licence is no error.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetLicense(string licenseName)
		{
			using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(licenseName)
				?? (File.Exists(licenseName) ? File.OpenRead(licenseName) : null))
			{
				if (stream == null)
					return;
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				Loaded = copy.ToArray();
			}
		}
	}
}
