/*
 * Checks three exports on TestData catalogs: a single scan to a one-page searchable PDF, tagged
 * people to a GEDCOM file, and a keepsake book PDF under different options. Generated PDFs are
 * read back with PdfPig to check page text, images and sizes. Picture writes a plain 300×400 image
 * where an item's scan is expected. Book builds the same three-item catalog for each keepsake test
 * and returns the book's pages for assertions.
 */
using Heirloom.Core.Export;
using Heirloom.Core.Export.Book;
using Heirloom.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Heirloom.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Keeps every reported value, so a test can look at the last progress report.
    /// </summary>
    private sealed class Recorder<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }

    private static string Picture(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new Image<Rgb24>(300, 400, new Rgb24(230, 220, 200));
        image.Save(path);
        return path;
    }

    [Fact]
    public void ExportsAScanAsASearchablePdf()
    {
        using var d = new TestData();
        var id = d.AddItem();
        // The image is written where the catalog item points, and the PDF goes beside it.
        var pdf = Picture(d.Catalog.GetItem(id)!.Path) + ".pdf";
        d.Catalog.SaveCorrectedText(id, "Dear Ann,\nthe harvest in Łódź.");

        PdfExporter.ExportSearchablePdf(d.Catalog.GetItem(id)!, d.Catalog.GetTranscription(id), pdf);

        using var document = PdfDocument.Open(pdf);
        var page = Assert.Single(document.GetPages());
        // Characters outside ASCII survive as searchable page text.
        Assert.Contains("the harvest in Łódź.", page.Text);
        Assert.Single(page.GetImages());
        // The page shape follows the 300×400 image: 300 / 400 = 0.75.
        Assert.Equal(0.75, page.Width / page.Height, 3);
    }

    [Fact]
    public void ExportsPeopleWithTheirScansAsGedcom()
    {
        using var d = new TestData();
        var (c, id) = (d.Catalog, d.AddItem(title: "Letter home"));
        c.SaveCorrectedText(id, "Dear Ma,\nall well.");
        c.AddDate(id, "1931-05-02", "2 May 1931", true);
        var person = c.EnsurePerson("Margaret Hale");
        c.TagPerson(id, person);
        var path = Path.Combine(d.Root, "tree.ged");

        GedcomExporter.Export(c, path);

        var text = File.ReadAllText(path).ReplaceLineEndings("\n");
        Assert.Contains("1 GEDC\n2 VERS 5.5.1\n2 FORM LINEAGE-LINKED\n1 CHAR UTF-8\n", text);
        // The surname is set between slashes, and the person cites the scan as a source with its
        // confirmed date in GEDCOM's upper-case month form.
        Assert.Contains($"0 @I{person}@ INDI\n1 NAME Margaret /Hale/\n1 SOUR @S{id}@\n2 DATA\n3 DATE 2 MAY 1931\n", text);
        // Each further line of the text becomes a CONT line, and the file closes with TRLR.
        Assert.EndsWith($"0 @S{id}@ SOUR\n1 TITL Letter home\n1 TEXT Dear Ma,\n2 CONT all well.\n0 TRLR\n", text);
    }

    // Spring (1931); Lost (undated, file gone, long text); Winter (1925).
    private static List<Page> Book(KeepsakeOptions options, out KeepsakeSummary summary)
    {
        using var d = new TestData();
        var c = d.Catalog;
        long[] ids = [d.AddItem("s.jpg", title: "Spring"), d.AddItem("l.jpg", title: "Lost"), d.AddItem("w.jpg", title: "Winter")];
        // Only the first and third items get image files; the second one's file is missing.
        foreach (var i in new[] { 0, 2 }) Picture(c.GetItem(ids[i])!.Path);
        var lost = c.GetItem(ids[1])!;
        lost.Notes = "NOTE-A";
        c.UpdateItem(lost);
        // 120 extra lines make this text run past one page.
        c.SaveCorrectedText(lost.Id, "TEXT-A " + string.Concat(Enumerable.Repeat("a line\n", 120)));
        c.SaveTranslation(new Translation { ItemId = lost.Id, Text = "TRANS-A", LanguageName = "Italian" });
        c.AddDate(ids[0], "1931-05", "May 1931", true);
        c.AddDate(ids[2], "1925", "1925", true);
        foreach (var (i, name) in new[] { (1, "Margaret Hale"), (2, "Margaret Hale"), (2, "John Hale") })
            c.TagPerson(ids[i], c.EnsurePerson(name));
        var path = Path.Combine(d.Root, "book.pdf");
        var progress = new Recorder<double>();

        summary = KeepsakeBook.Make(c, ids, options, path, KeepsakeImages.Load, progress);

        // Progress ends at exactly 1, and the summary's byte count matches the file written.
        Assert.Equal(1, progress[^1]);
        Assert.Equal(new FileInfo(path).Length, summary.Bytes);
        using var document = PdfDocument.Open(path);
        return document.GetPages().ToList();
    }

    private static int[] PagesOf(List<Page> pages, params string[] texts) =>
        texts.Select(t => pages.First(p => p.Text.Contains(t)).Number).ToArray();

    [Fact]
    public void MakesAKeepsakeBookInDateOrderWithTextAndAPeopleIndex()
    {
        var pages = Book(new KeepsakeOptions
        {
            Title = "Our Letters", Subtitle = "1925–1931", CompiledBy = "Ann", Dedication = "For Rose",
            IncludeText = true, IncludeTranslations = true, IncludeNotes = true, PeopleIndex = true,
            Order = KeepsakeOrder.Chronological, PageSize = KeepsakePageSize.A4,
        }, out var summary);

        // The summary's page count agrees with the pages read back.
        Assert.Equal((3, pages.Count), (summary.Entries, summary.Pages));
        Assert.Equal(PageSize.A4, pages[^1].Size);
        Assert.Equal("Our Letters1925–1931Compiled by Ann", pages[0].Text);
        // Title on page 1, dedication on page 2, then items by date: the earliest on page 3, the
        // later dated one on page 4, and the undated one last on page 5.
        Assert.Equal([2, 3, 4, 5, 5], PagesOf(pages, "For Rose", "Winter", "Spring", "Lost", "TEXT-A"));
        // Pages 3 to 5: the two items with files each get an image, and the missing file gives
        // none.
        Assert.Equal([1, 1, 0], pages[2..5].Select(p => p.GetImages().Count()));
        // The long text spills over further pages, and the translation and notes close the last
        // entry page before the index.
        Assert.EndsWith("Translated from ItalianTRANS-ANotesNOTE-A", pages[^2].Text);
        Assert.True(pages.Count > 7);
        // The index lists people alphabetically with the pages of their items: the first on page
        // 3, the second on pages 3 and 5.
        Assert.EndsWith("Index of peopleJohn Hale, 3Margaret Hale, 3, 5", pages[^1].Text);
    }

    [Fact]
    public void MakesAKeepsakeBookAsShownWithoutTextNotesOrIndex()
    {
        var pages = Book(new KeepsakeOptions
        {
            Title = "Letters", Order = KeepsakeOrder.AsShown, PageSize = KeepsakePageSize.Letter,
        }, out var summary);

        // No text, notes or index, so the book is a title page plus one page per item: 1 + 3 = 4.
        Assert.Equal(4, summary.Pages);
        Assert.Equal(PageSize.Letter, pages[^1].Size);
        // As shown keeps the id order that was passed in.
        Assert.Equal([2, 3, 4], PagesOf(pages, "Spring", "Lost", "Winter"));
        // None of the text, translation or note markers reach the book.
        Assert.DoesNotContain(pages, p => p.Text.Contains("-A"));
    }
}
