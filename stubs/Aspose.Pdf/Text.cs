// Stand-in for the PDF library's text search (namespace Aspose.Pdf.Text): a regular expression run
// over each page's letters as PdfPig reads them, giving fragments with their text and box.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Aspose.Pdf.Text
{
	public class TextSearchOptions
	{
		internal readonly bool IsRegularExpressionUsed;

		public TextSearchOptions(bool isRegularExpressionUsed)
		{
			this.IsRegularExpressionUsed = isRegularExpressionUsed;
		}

		// When set, a page whose fonts cannot be read yields no fragments instead of an error.
		public bool IgnoreResourceFontErrors { get; set; }
	}

	public class TextState
	{
		public Color ForegroundColor { get; set; }
	}

	public class TextFragment
	{
		internal int PageNumber;
		internal PdfRectangle Box;

		public string Text { get; internal set; }

		public TextState TextState { get; } = new TextState();
	}

	public class TextFragmentAbsorber
	{
		private readonly string phrase;

		public TextFragmentAbsorber(string phrase)
		{
			this.phrase = phrase;
			this.TextSearchOptions = new TextSearchOptions(false);
		}

		public TextSearchOptions TextSearchOptions { get; set; }

		// The matches of the last Accept only.
		public List<TextFragment> TextFragments { get; private set; } = new List<TextFragment>();

		internal void Visit(Document document, int firstPage, int lastPage)
		{
			Regex regex = new Regex(this.TextSearchOptions.IsRegularExpressionUsed ? this.phrase : Regex.Escape(this.phrase));
			this.TextFragments = new List<TextFragment>();
			for (int number = firstPage; number <= lastPage; number++)
			{
				IReadOnlyList<Letter> letters;
				try
				{
					letters = document.Pdf.GetPage(number).Letters;
				}
				catch (System.Exception) when (this.TextSearchOptions.IgnoreResourceFontErrors)
				{
					continue;
				}
				// Page text in reading order, with the letter behind each character.
				StringBuilder text = new StringBuilder();
				List<Letter> owners = new List<Letter>();
				foreach (Letter letter in letters)
				{
					text.Append(letter.Value);
					for (int i = 0; i < letter.Value.Length; i++)
						owners.Add(letter);
				}
				foreach (Match match in regex.Matches(text.ToString()))
				{
					if (match.Length == 0)
						continue;
					PdfRectangle box = owners[match.Index].BoundingBox;
					for (int i = match.Index + 1; i < match.Index + match.Length; i++)
					{
						PdfRectangle r = owners[i].BoundingBox;
						box = new PdfRectangle(System.Math.Min(box.Left, r.Left), System.Math.Min(box.Bottom, r.Bottom), System.Math.Max(box.Right, r.Right), System.Math.Max(box.Top, r.Top));
					}
					TextFragment fragment = new TextFragment { Text = match.Value, PageNumber = number, Box = box };
					this.TextFragments.Add(fragment);
					document.Found.Add(fragment);
				}
			}
		}
	}
}
