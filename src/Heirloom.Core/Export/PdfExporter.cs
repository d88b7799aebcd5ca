using Heirloom.Core.Models;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Heirloom.Core.Export;

/// <summary>Exports a scan as a PDF whose text a viewer's search finds.</summary>
public static class PdfExporter
{
    /// <summary>A serif family PdfSharpCore's font resolver finds on Windows and on Linux.</summary>
    internal static string FontFamily => OperatingSystem.IsWindows() ? "Georgia" : "DejaVu Serif";

    /// <summary>Embeds the glyphs as Unicode, so letters beyond Latin-1 survive and can be searched.</summary>
    internal static XPdfFontOptions Unicode { get; } = new(PdfFontEncoding.Unicode);

    /// <summary>One page sized to the scan, with the text laid invisibly over it, line by line from the top.</summary>
    public static void ExportSearchablePdf(ArchiveItem item, Transcription? transcription, string path)
    {
        using var document = new PdfDocument();
        document.Info.Title = item.Title.Length > 0 ? item.Title : item.FileName;
        var page = document.AddPage();
        using var image = XImage.FromFile(item.Path);
        page.Width = image.PointWidth;
        page.Height = image.PointHeight;
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            graphics.DrawImage(image, 0, 0, page.Width, page.Height);
            var lines = (transcription?.Text ?? "").Replace("\r", "").Split('\n');
            if (lines.All(string.IsNullOrWhiteSpace)) lines = [];
            // The lines share the page's height, in a size that keeps the widest inside the page.
            var lineHeight = page.Height.Point / Math.Max(lines.Length, 1);
            var probe = new XFont(FontFamily, 10, XFontStyle.Regular, Unicode);
            var widest = lines.Select(l => graphics.MeasureString(l, probe).Width).DefaultIfEmpty(1).Max();
            var font = new XFont(FontFamily, Math.Min(lineHeight * 0.8, 10 * page.Width.Point * 0.95 / Math.Max(widest, 1)),
                XFontStyle.Regular, Unicode);
            var invisible = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
            for (var i = 0; i < lines.Length; i++)
                graphics.DrawString(lines[i], font, invisible, page.Width.Point * 0.025, i * lineHeight, XStringFormats.TopLeft);
        }
        document.Save(path);
    }
}
