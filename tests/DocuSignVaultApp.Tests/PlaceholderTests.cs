/*
 * Checks MFDocuSignDocumentTags against one-page PDFs built with PdfPig: which markers it finds by
 * kind, which it refuses, and how Hide covers them. Group markers live in MFTags static lists, so
 * the constructor and Dispose clear them. AddSigners registers a group before each document is
 * read. Dispose also deletes every temporary PDF that Pdf wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocuSignVaultApp;
using MFiles.VAF.Configuration;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// MFTags keeps its dynamic markers in static lists: every test touching them joins this collection.
[Collection("MFTags")]
public class PlaceholderTests : IDisposable
{
	/// <summary>
	/// Paths of the temporary PDFs, deleted in Dispose.
	/// </summary>
	readonly List<string> files = new List<string>();

	public PlaceholderTests()
	{
		MFTags.ClearAllDynamicPlaceholders();
	}

	public void Dispose()
	{
		MFTags.ClearAllDynamicPlaceholders();
		files.ForEach(File.Delete);
	}

	// Registers the group's markers as MFDocuSignSigners.AddSigners does for n signers.
	static void AddSigners(string group, int n)
	{
		// Zero signers registers nothing, not even the prefixes. Otherwise, for example,
		// AddSigners("Signers", 2) registers a regex-escaped prefix per kind plus the markers
		// numbered 1 and 2 for each kind.
		if (n == 0)
			return;
		MFTags.AddDynamicSignaturePlaceholderPrefix(Regex.Escape("<#DS." + group + "."));
		MFTags.AddDynamicInitialsPlaceholderPrefix(Regex.Escape("<#DI." + group + "."));
		MFTags.AddDynamicDatePlaceholderPrefix(Regex.Escape("<#DD." + group + "."));
		for (int i = 1; i <= n; i++)
		{
			MFTags.AddDynamicSignaturePlaceholder("<#DS." + group + "." + i + "#>");
			MFTags.AddDynamicInitialsPlaceholder("<#DI." + group + "." + i + "#>");
			MFTags.AddDynamicDatePlaceholder("<#DD." + group + "." + i + "#>");
		}
	}

	string Pdf(params string[] lines)
	{
		using (var builder = new PdfDocumentBuilder())
		{
			var font = builder.AddStandard14Font(Standard14Font.Helvetica);
			var page = builder.AddPage(PageSize.A4);
			for (int i = 0; i < lines.Length; i++)
				page.AddText(lines[i], 12, new PdfPoint(50, 700 - 20 * i), font);
			// GetTempFileName creates an empty file, which WriteAllBytes then overwrites with the
			// built PDF.
			var path = Path.GetTempFileName();
			files.Add(path);
			File.WriteAllBytes(path, builder.Build());
			return path;
		}
	}

	/// <summary>
	/// Passing stop as true makes the constructor refuse the search.
	/// </summary>
	static MFDocuSignDocumentTags Tags(string path, bool stop = false) => new MFDocuSignDocumentTags(path, "1", "doc", ref stop);

	/// <summary>
	/// Joins each kind with spaces and separates the kinds with a bar. For example, row 1 gives
	/// &lt;#DS1#&gt;|&lt;#DI1#&gt;|&lt;#DD1#&gt;, listing the repeated &lt;#DS1#&gt; once.
	/// </summary>
	static string Found(MFDocuSignDocumentTags tags) =>
		string.Join(" ", tags.Signatures) + "|" + string.Join(" ", tags.Initials) + "|" + string.Join(" ", tags.DateSigned);

	[Theory]
	[InlineData("Sign <#DS1#> <#DI1#> on <#DD1#> and <#DS1#>", 1, "<#DS1#>|<#DI1#>|<#DD1#>")]
	[InlineData("<#DS.Signers.2#> <#DI.Signers.1#> <#DD.Signers.1#> <#DD.Signers.2#>", 2, "<#DS.Signers.2#>|<#DI.Signers.1#>|<#DD.Signers.1#> <#DD.Signers.2#>")]
	[InlineData("<#DS.Signers.1#> <#DD1#>", 1, "<#DS.Signers.1#>||<#DD1#>")]
	[InlineData("No markers", 0, "||")]
	public void Valid_markers_are_found_by_kind(string text, int signers, string found)
	{
		AddSigners("Signers", signers);
		var tags = Tags(Pdf(text));
		Assert.Equal(found, Found(tags));
		Assert.True(tags.Valid());
	}

	/// <summary>
	/// Rows whose markers are well formed but not allowed for the signer count give "invalid
	/// placeholders". Unrecognised markers are listed after the message.
	/// </summary>
	[Theory]
	[InlineData("<#DS2#>", 1, "invalid placeholders")]
	[InlineData("<#DI1#>", 0, "invalid placeholders")]
	[InlineData("<#DD3#>", 2, "invalid placeholders")]
	[InlineData("<#DS1#> <#DS.Signers.2#>", 2, "invalid placeholders")]
	[InlineData("<#DS.Signers.3#>", 2, "invalid placeholders")]
	[InlineData("<#DN0#> <#DS1#>", 1, "invalid placeholders")]
	[InlineData("<#DS.Others.1#>", 1, "don't match any of the allowed values:\n\n<#DS.Others.1#>\n")]
	[InlineData("<#DI12#>", 1, "don't match any of the allowed values:\n\n<#DI12#>\n")]
	public void Invalid_or_unknown_markers_are_refused(string text, int signers, string message)
	{
		AddSigners("Signers", signers);
		var path = Pdf(text);
		Assert.Contains(message, Assert.Throws<InformationalException>(() => Tags(path)).Message);
	}

	[Fact]
	public void A_stopped_search_is_refused()
	{
		var path = Pdf("<#DS1#>");
		Assert.Contains("interrupted", Assert.Throws<InformationalException>(() => Tags(path, true)).Message);
	}

	[Fact]
	public void Hide_covers_every_marker_and_keeps_them_findable()
	{
		// Two lines hold three markers, one of which is a plain numbered date marker alongside
		// group markers.
		AddSigners("Signers", 1);
		var path = Pdf("Sign here <#DS.Signers.1#> initials <#DI.Signers.1#>", "Date <#DD1#>");
		var tags = Tags(path);
		// Hide reports a change, and the rewritten file still yields the same markers.
		Assert.True(tags.Hide());
		Assert.Equal(Found(tags), Found(Tags(path)));
		using (var pdf = PdfDocument.Open(path))
		{
			var page = pdf.GetPage(1);
			var markers = page.GetWords().Where(w => w.Text.StartsWith("<#D")).ToList();
			// Exactly one filled box per marker, and each marker's bounding box lies inside some
			// box.
			var boxes = page.Paths.Where(p => p.IsFilled).Select(p => p.GetBoundingRectangle().Value).ToList();
			Assert.Equal(3, markers.Count);
			Assert.Equal(3, boxes.Count);
			Assert.All(markers, w => Assert.Contains(boxes, b => b.Left <= w.BoundingBox.Left && b.Right >= w.BoundingBox.Right
				&& b.Bottom <= w.BoundingBox.Bottom && b.Top >= w.BoundingBox.Top));
		}
	}

	[Fact]
	public void Hide_leaves_a_document_without_markers_alone()
	{
		var path = Pdf("Nothing to sign");
		var before = File.ReadAllBytes(path);
		// Hide reports no change and leaves the file byte for byte as it was.
		Assert.False(Tags(path).Hide());
		Assert.Equal(before, File.ReadAllBytes(path));
	}
}
