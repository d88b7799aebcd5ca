/*
 * Builds a printable PDF book from catalog items. Make loads the chosen items, sorts them by their
 * earliest date if asked, and drives a private Layout that places text and pictures from top to
 * bottom within fixed margins. While writing the items it records the page each person's item
 * starts on, for the index at the end. Layout holds the current page's graphics and the vertical
 * position. Write and Picture move that position down, and Write opens a new page when a line
 * would cross the bottom margin.
 */
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Heirloom.Core.Export.Book;

/// <summary>Makes a printable keepsake book of chosen scans.</summary>
public static class KeepsakeBook
{
    /// <summary>
    /// Writes the PDF: a title page, the dedication, each scan on a new page with its picture and the
    /// text, translation and notes chosen (flowing over more pages as needed), then the people index.
    /// Progress goes from 0 to 1.
    /// </summary>
    public static KeepsakeSummary Make(ArchiveCatalog catalog, IReadOnlyList<long> ids, KeepsakeOptions options,
        string path, Func<ArchiveItem, byte[]?> loadImage, IProgress<double>? progress = null)
    {
        // GetItem gives null for an unknown id, and OfType drops it. The caller's order is kept
        // unless chronological order is chosen.
        var items = ids.Select(catalog.GetItem).OfType<ArchiveItem>().ToList();
        if (options.Order == KeepsakeOrder.Chronological)
        {
            // DatesForItem is ordered by value, so the first date is the earliest as text. Items
            // with no date sort after dated ones, because false orders before true, and dates
            // compare as ordinal strings.
            var first = items.ToDictionary(i => i.Id, i => catalog.DatesForItem(i.Id).FirstOrDefault()?.Value);
            items = items.OrderBy(i => first[i.Id] is null).ThenBy(i => first[i.Id], StringComparer.Ordinal).ToList();
        }

        // Only A4 is a separate choice; any other page size option gives Letter.
        var book = new Layout(options.PageSize == KeepsakePageSize.A4 ? PageSize.A4 : PageSize.Letter);
        book.NewPage();
        // The title block starts a quarter of the way down the first page.
        book.Skip(book.Height / 4);
        book.Write(options.Title, book.Font(26, XFontStyle.Bold), centered: true);
        book.Skip(12);
        book.Write(options.Subtitle, book.Font(16, XFontStyle.Italic), centered: true);
        book.Skip(48);
        if (options.CompiledBy.Length > 0) book.Write("Compiled by " + options.CompiledBy, book.Font(12), centered: true);
        if (options.Dedication.Length > 0)
        {
            book.NewPage();
            book.Skip(book.Height / 4);
            book.Write(options.Dedication, book.Font(14, XFontStyle.Italic), centered: true);
        }

        // Names sort case-insensitively in the current culture, so "mae" and "Mae" share one
        // entry.
        var pagesOfPerson = new SortedDictionary<string, List<int>>(StringComparer.CurrentCultureIgnoreCase);
        var body = book.Font(11);
        var heading = book.Font(11, XFontStyle.Bold);
        for (var n = 0; n < items.Count; n++)
        {
            var item = items[n];
            book.NewPage();
            var people = catalog.PeopleForItem(item.Id).Select(p => p.Name).ToList();
            foreach (var name in people)
                (pagesOfPerson.TryGetValue(name, out var pages) ? pages : pagesOfPerson[name] = []).Add(book.PageNumber);
            book.Write(item.Title.Length > 0 ? item.Title : item.FileName, book.Font(16, XFontStyle.Bold));
            // Only the earliest date is shown, joined with the people's names by " · ".
            var dates = catalog.DatesForItem(item.Id).Take(1).Select(d => DateExtractor.Pretty(d.Value));
            book.Write(string.Join(" · ", dates.Concat(people)), book.Font(10, XFontStyle.Italic));
            book.Skip(8);

            // Parts that aren't included become empty or null, so the checks below skip them.
            var text = options.IncludeText ? catalog.GetTranscription(item.Id)?.Text.Trim() ?? "" : "";
            var translation = options.IncludeTranslations ? catalog.GetTranslation(item.Id) : null;
            var notes = options.IncludeNotes ? item.Notes.Trim() : "";
            if (loadImage(item) is { } image)
                book.Picture(image, text.Length + notes.Length > 0 || translation is not null ? 0.6 : 1);
            book.Write(text, body);
            if (translation is not null)
            {
                book.Skip(10);
                book.Write("Translated from " + translation.LanguageName, heading);
                book.Write(translation.Text.Trim(), body);
            }
            if (notes.Length > 0)
            {
                book.Skip(10);
                book.Write("Notes", heading);
                book.Write(notes, body);
            }
            // Progress counts items out of the item count plus one, which leaves the last step for
            // saving: 3 items report 0.25, 0.5 and 0.75, then 1 after Save.
            progress?.Report((n + 1.0) / (items.Count + 1));
        }

        // No index page is added when no chosen item had people tagged.
        if (options.PeopleIndex && pagesOfPerson.Count > 0)
        {
            book.NewPage();
            book.Write("Index of people", book.Font(16, XFontStyle.Bold));
            book.Skip(12);
            foreach (var (name, pages) in pagesOfPerson)
                book.Write($"{name}, {string.Join(", ", pages)}", body);
        }
        var pageCount = book.Save(path);
        progress?.Report(1);
        // The file size is read from disk after saving.
        return new KeepsakeSummary(items.Count, pageCount, new FileInfo(path).Length);
    }

    /// <summary>Pages written top to bottom; text wraps to the margins and carries on over a new page.</summary>
    private sealed class Layout(PageSize size)
    {
        /// <summary>
        /// 60 points on every side.
        /// </summary>
        private const double Margin = 60;
        private readonly PdfDocument _document = new();
        private XGraphics? _graphics;
        private double _y, _width;

        public double Height { get; private set; }
        /// <summary>
        /// The current page is always the last one added, so the page count is its number.
        /// </summary>
        public int PageNumber => _document.PageCount;

        public XFont Font(double emSize, XFontStyle style = XFontStyle.Regular) =>
            new(PdfExporter.FontFamily, emSize, style, PdfExporter.Unicode);

        /// <summary>A new page; every page after the title page carries its number at the foot.</summary>
        public void NewPage()
        {
            // The previous page's graphics are disposed before the next page is opened; only one
            // XGraphics is open at a time.
            _graphics?.Dispose();
            var page = _document.AddPage();
            page.Size = size;
            Height = page.Height.Point;
            _width = page.Width.Point;
            _graphics = XGraphics.FromPdfPage(page);
            _y = Margin;
            // Page 1, the title page, gets no number. The number is centred in a 9-point band
            // whose bottom sits half a margin above the page's edge.
            if (PageNumber > 1)
                _graphics.DrawString(PageNumber.ToString(), Font(9), XBrushes.Gray,
                    new XRect(0, Height - Margin / 2 - 9, _width, 9), XStringFormats.TopCenter);
        }

        public void Skip(double points) => _y += points;

        /// <summary>
        /// Empty text writes nothing and takes no space.
        /// </summary>
        public void Write(string text, XFont font, bool centered = false)
        {
            if (text.Length == 0) return;
            // Lines are spaced at 1.15 times the font's height.
            var lineHeight = font.GetHeight() * 1.15;
            foreach (var line in Wrap(text, font))
            {
                // The check comes before each line is drawn, so no line crosses the bottom margin.
                // Centred text carries over onto the next page the same way.
                if (_y + lineHeight > Height - Margin) NewPage();
                _graphics!.DrawString(line, font, XBrushes.Black, new XRect(Margin, _y, _width - 2 * Margin, lineHeight),
                    centered ? XStringFormats.TopCenter : XStringFormats.TopLeft);
                _y += lineHeight;
            }
        }

        /// <summary>The picture centred, as large as fits the width and the given share of the page's free height.</summary>
        public void Picture(byte[] jpeg, double share)
        {
            // The image is read from a fresh stream over the given bytes.
            var image = XImage.FromStream(() => new MemoryStream(jpeg));
            var box = (Width: _width - 2 * Margin, Height: (Height - Margin - _y) * share);
            // The smaller of the two ratios keeps the aspect ratio and fits both sides of the box,
            // and small images are enlarged. For example, a 2000×1000 image in a 475×300 box
            // scales by 0.2375 to 475×237.5.
            var scale = Math.Min(box.Width / image.PixelWidth, box.Height / image.PixelHeight);
            var (width, height) = (image.PixelWidth * scale, image.PixelHeight * scale);
            _graphics!.DrawImage(image, Margin + (box.Width - width) / 2, _y, width, height);
            // The picture is followed by 14 points of space.
            _y += height + 14;
        }

        /// <summary>
        /// Greedy word wrap on spaces, with each newline starting a new paragraph. Runs of spaces
        /// collapse to one. A blank paragraph yields an empty line, which still takes a line's
        /// height in Write.
        /// </summary>
        private IEnumerable<string> Wrap(string text, XFont font)
        {
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var longer = line.Length == 0 ? word : line + " " + word;
                    // The first word on a line is never measured, so a word wider than the line
                    // still stands whole on a line of its own.
                    if (line.Length > 0 && _graphics!.MeasureString(longer, font).Width > _width - 2 * Margin)
                    {
                        yield return line;
                        line = word;
                    }
                    else line = longer;
                }
                yield return line;
            }
        }

        /// <summary>Saves the document and returns its page count.</summary>
        public int Save(string path)
        {
            // The last page's graphics are disposed so its drawing is finished before the document
            // is saved.
            _graphics?.Dispose();
            _document.Save(path);
            return _document.PageCount;
        }
    }
}
