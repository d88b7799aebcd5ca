using Heirloom.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Heirloom.Core.Export.Book;

/// <summary>Scans' images for print.</summary>
public static class KeepsakeImages
{
    /// <summary>The longest side in pixels: a full page at 300 dpi.</summary>
    private const int PrintSize = 3000;

    /// <summary>The scan as JPEG, fitted within the print size; null when its file is gone or can't be read.</summary>
    public static byte[]? Load(ArchiveItem item)
    {
        try
        {
            using var image = Image.Load(item.Path);
            if (Math.Max(image.Width, image.Height) > PrintSize)
                image.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(PrintSize), Mode = ResizeMode.Max }));
            using var stream = new MemoryStream();
            image.SaveAsJpeg(stream, new JpegEncoder { Quality = 85 });
            return stream.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ImageFormatException)
        {
            return null;
        }
    }
}
