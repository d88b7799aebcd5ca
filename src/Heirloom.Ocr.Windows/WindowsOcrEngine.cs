using Heirloom.Core.Ocr;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace Heirloom.Ocr.Windows;

/// <summary>
/// Printed text, read by the OCR built into Windows in the user's profile languages. Windows gives no
/// confidence, so none is reported.
/// </summary>
public sealed class WindowsOcrEngine : IOcrEngine
{
    private readonly OcrEngine? _engine = OcrEngine.TryCreateFromUserProfileLanguages();

    public string Id => "windows-ocr";

    public bool IsAvailable => _engine is not null;

    /// <summary>The display names of the languages Windows can read.</summary>
    public static IReadOnlyList<string> InstalledLanguages() =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName).ToList();

    public async Task<(string Text, double? Confidence)> RecognizeAsync(string imagePath, CancellationToken ct)
    {
        var engine = _engine ?? throw new InvalidOperationException("Windows OCR isn't available on this PC.");
        var file = await StorageFile.GetFileFromPathAsync(imagePath).AsTask(ct);
        using var stream = await file.OpenAsync(FileAccessMode.Read).AsTask(ct);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct);
        // Larger images are refused by the engine, so they are scaled down to fit.
        var scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)(decoder.PixelWidth * scale), ScaledHeight = (uint)(decoder.PixelHeight * scale),
        };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage).AsTask(ct);
        var result = await engine.RecognizeAsync(bitmap).AsTask(ct);
        return (string.Join("\n", result.Lines.Select(l => l.Text)), null);
    }
}
