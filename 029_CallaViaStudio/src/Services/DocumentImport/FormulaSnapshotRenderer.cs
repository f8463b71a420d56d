/*
 * Checks whether a formula snapshot image has any pixel with non-zero alpha. If it has none, the
 * formula is redrawn from its LaTeX with CSharpMath into a padded PNG beside the original. The
 * repaired path is returned only when the new image itself has visible pixels. Every other
 * outcome, including over-long LaTeX, a null surface or encoding, and any exception, returns the
 * original path, with a warning logged for the LaTeX limit, a still-transparent render and
 * exceptions.
 */
using CSharpMath.Atom;
using CSharpMath.Rendering.FrontEnd;
using CSharpMath.SkiaSharp;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Восстанавливает raster-формулу из LaTeX, если первичный snapshot оказался пустым.
/// </summary>
internal static class FormulaSnapshotRenderer
{
    private const int MaxLatexLength = 8 * 1024;
    private const int MaxContentWidth = 4096, MaxContentHeight = 2048;
    private const float DefaultFontSize = 96;
    private const int Padding = 24;

    public static string RepairIfTransparent(
        string sourcePath, string latex, ColorRgba color, int slideNo, IImportDiagnostics log)
    {
        // A file that SKBitmap cannot decode also counts as having no visible pixels, so it goes
        // to the LaTeX fallback as well.
        if (HasVisiblePixels(sourcePath)) return sourcePath;
        if (latex.Length > MaxLatexLength)
        {
            log.LogWarning("слайд {0}: LaTeX формулы длиннее лимита {1} символов — пустой snapshot не восстановлен",
                           slideNo, MaxLatexLength);
            return sourcePath;
        }
        try
        {
            // A fully transparent colour (alpha 0) is drawn with alpha 255, so the repair does not
            // produce another invisible image.
            var painter = new MathPainter
            {
                LaTeX = latex,
                FontSize = DefaultFontSize,
                TextColor = new SKColor(color.R, color.G, color.B, color.A == 0 ? (byte)255 : color.A),
                DisplayErrorInline = true,
            };
            FitPainterToLimits(painter);
            var bounds = painter.Measure();
            // Canvas size is the measured bounds rounded up plus 24 pixels on each side, so a
            // 300.2 by 80 formula gives a 349 by 128 canvas.
            int width = Math.Max(1, (int)Math.Ceiling(bounds.Width) + Padding * 2);
            int height = Math.Max(1, (int)Math.Ceiling(bounds.Height) + Padding * 2);
            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (surface is null) return sourcePath;
            surface.Canvas.Clear(SKColors.Transparent);
            painter.Draw(surface.Canvas);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            if (data is null) return sourcePath;
            // The repair is written next to the source as <source>.formula.png, and
            // File.WriteAllBytes overwrites any earlier file at that path.
            var repairedPath = sourcePath + ".formula.png";
            File.WriteAllBytes(repairedPath, data.ToArray());
            if (!HasVisiblePixels(repairedPath))
            {
                log.LogWarning("слайд {0}: fallback-рендер формулы остался прозрачным", slideNo);
                return sourcePath;
            }
            log.LogInformation("слайд {0}: пустой snapshot формулы восстановлен из LaTeX ({1}x{2})",
                             slideNo, width, height);
            return repairedPath;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "слайд {0}: не удалось восстановить пустой snapshot формулы из LaTeX", slideNo);
            return sourcePath;
        }
    }

    private static void FitPainterToLimits(MathPainter painter)
    {
        var measured = painter.Measure();
        if (measured.Width <= 0 || measured.Height <= 0) return;
        // Масштабируем текст, а не обрезаем холст.
        float scale = Math.Min(1f, Math.Min(
            MaxContentWidth / measured.Width,
            MaxContentHeight / measured.Height));
        // Only shrinks, never enlarges: a formula measuring 8192 by 1000 at size 96 gets scale
        // min(4096/8192, 2048/1000) = 0.5 and font size 48, and the size never drops below 12.
        if (scale < 1f) painter.FontSize = Math.Max(12f, painter.FontSize * scale);
    }

    private static bool HasVisiblePixels(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null) return false;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).Alpha > 0) return true;
        return false;
    }
}
