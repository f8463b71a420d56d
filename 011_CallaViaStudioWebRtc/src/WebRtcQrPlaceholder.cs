using System;
using QRCoder;

namespace CallaVia.Studio.WebRtc;

/// <summary>
/// Builds BGRA placeholder images shown while a WebRTC pairing session has no live video.
/// </summary>
public static class WebRtcQrPlaceholder
{
    /// <summary>
    /// Width in pixels the QR code and its quiet zone aim for. Whole-pixel module scaling usually
    /// lands a little under it.
    /// </summary>
    private const int TargetSize = 512;
    private const int MaximumCanvasSide = 1024;
    private const int QuietZoneModules = 4;
    private const byte IdleBackgroundAlpha = 128;

    /// <summary>Creates a semi-transparent BGRA placeholder using the canvas exact aspect ratio.</summary>
    /// <param name="canvasWidth">Live preview display-surface width.</param>
    /// <param name="canvasHeight">Live preview display-surface height.</param>
    /// <returns>An owned BGRA image whose aspect ratio matches the supplied surface.</returns>
    /// <exception cref="ArgumentOutOfRangeException">A dimension is not finite and greater than zero.</exception>
    public static WebRtcPlaceholderFrame CreateIdle(double canvasWidth, double canvasHeight)
    {
        if (!double.IsFinite(canvasWidth) || canvasWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasWidth));
        }

        if (!double.IsFinite(canvasHeight) || canvasHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasHeight));
        }

        // The canvas's longer side becomes 1024 pixels. For example, 1920x1080 gives 1024x576.
        var (width, height) = CalculateCanvasSize(canvasWidth, canvasHeight);
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        FillRectangle(pixels, stride, 0, 0, width, height, 0, 0, 0, IdleBackgroundAlpha);

        // Icon units grow with the canvas's shorter side, never below 1. For example, 1024x576
        // gives 8, so the icon is 192x160 pixels and centred.
        var iconSide = Math.Max(1, Math.Min(width, height) / 72);
        var iconWidth = 24 * iconSide;
        var iconHeight = 20 * iconSide;
        var left = (width - iconWidth) / 2;
        var top = (height - iconHeight) / 2;

        // The icon is drawn as white blocks with dimmed rectangles cut back out of them, so this
        // order matters. Drawing a cut-out first would let the white block cover it.
        FillRectangle(pixels, stride, left + 2 * iconSide, top, 20 * iconSide, 14 * iconSide, 255, 255, 255);
        // Cut-outs reuse the background alpha so they look like holes in the icon.
        FillRectangle(pixels, stride, left + 4 * iconSide, top + 2 * iconSide, 16 * iconSide, 10 * iconSide, 0, 0, 0, IdleBackgroundAlpha);
        FillRectangle(pixels, stride, left, top + 13 * iconSide, 14 * iconSide, 3 * iconSide, 255, 255, 255);
        FillRectangle(pixels, stride, left + 16 * iconSide, top + 4 * iconSide, 8 * iconSide, 16 * iconSide, 255, 255, 255);
        FillRectangle(pixels, stride, left + 18 * iconSide, top + 6 * iconSide, 4 * iconSide, 9 * iconSide, 0, 0, 0, IdleBackgroundAlpha);

        return new WebRtcPlaceholderFrame(pixels, width, height, stride);
    }

    /// <summary>Creates a BGRA8 white placeholder containing an error-correction-level Q QR code.</summary>
    /// <param name="pairingUrl">Absolute HTTP(S) pairing URL encoded into the QR code.</param>
    /// <returns>An owned 512-pixel-or-larger BGRA image.</returns>
    /// <exception cref="ArgumentException">The URL is blank or not an absolute HTTP(S) URL.</exception>
    public static WebRtcPlaceholderFrame Create(string pairingUrl)
    {
        // A 512x512 surface still scales up through CalculateCanvasSize, so the result is
        // 1024x1024.
        return Create(pairingUrl, TargetSize, TargetSize);
    }

    /// <summary>Creates a white placeholder containing a QR code and matching the exact canvas aspect ratio.</summary>
    /// <param name="pairingUrl">Absolute HTTP(S) pairing URL encoded into the QR code.</param>
    /// <param name="canvasWidth">Live preview display-surface width.</param>
    /// <param name="canvasHeight">Live preview display-surface height.</param>
    /// <returns>An owned BGRA image whose aspect ratio matches the supplied surface.</returns>
    /// <exception cref="ArgumentException">The URL is blank or not an absolute HTTP(S) URL.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A dimension is not finite and greater than zero.</exception>
    public static WebRtcPlaceholderFrame Create(string pairingUrl, double canvasWidth, double canvasHeight)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingUrl);

        if (!double.IsFinite(canvasWidth) || canvasWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasWidth));
        }

        if (!double.IsFinite(canvasHeight) || canvasHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(canvasHeight));
        }

        if (!Uri.TryCreate(pairingUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http"))
        {
            throw new ArgumentException("WebRTC pairing URL must be an absolute HTTP(S) URL.", nameof(pairingUrl));
        }

        // The normalized AbsoluteUri is encoded, not the raw input string.
        using var qrCodeData = QRCodeGenerator.GenerateQrCode(
            uri.AbsoluteUri,
            QRCodeGenerator.ECCLevel.Q);

        var modules = qrCodeData.ModuleMatrix;
        var qrModuleCount = modules.Count;
        var totalModules = checked(qrModuleCount + QuietZoneModules * 2);
        // Integer division keeps every module a whole number of pixels. For example, 29 modules
        // plus 8 quiet modules is 37, and 512 / 37 gives 13 pixels per module, so the side is 481.
        // Past 512 total modules the scale stays 1 and the QR side exceeds 512.
        var moduleScale = Math.Max(1, TargetSize / totalModules);
        var qrSide = checked(totalModules * moduleScale);
        var (outputWidth, outputHeight) = CalculateCanvasSize(canvasWidth, canvasHeight);
        // Growing either side to fit the whole QR code can change the requested aspect ratio. For
        // example, a 1024x100 surface gives an image 481 pixels tall.
        outputWidth = Math.Max(outputWidth, qrSide);
        outputHeight = Math.Max(outputHeight, qrSide);
        var stride = checked(outputWidth * 4);
        var pixels = new byte[checked(stride * outputHeight)];
        // Filling every byte with 0xFF gives opaque white. The quiet zone is never drawn, so it
        // stays this colour.
        Array.Fill<byte>(pixels, 0xFF);

        // FillModule does not clip, so centring only stays within bounds because both sides are at
        // least qrSide.
        var canvasOriginX = (outputWidth - qrSide) / 2;
        var canvasOriginY = (outputHeight - qrSide) / 2;
        for (var matrixRow = 0; matrixRow < qrModuleCount; matrixRow++)
        {
            var row = modules[matrixRow];
            for (var column = 0; column < qrModuleCount; column++)
            {
                if (!row[column])
                {
                    continue;
                }

                // The quiet-zone offset keeps dark modules off the outer border of the QR area.
                FillModule(
                    pixels,
                    stride,
                    canvasOriginX + (column + QuietZoneModules) * moduleScale,
                    canvasOriginY + (matrixRow + QuietZoneModules) * moduleScale,
                    moduleScale);
            }
        }

        return new WebRtcPlaceholderFrame(pixels, outputWidth, outputHeight, stride);
    }

    private static (int Width, int Height) CalculateCanvasSize(double canvasWidth, double canvasHeight)
    {
        // Either dimension may be the larger one; the other keeps the same ratio.
        var scale = MaximumCanvasSide / Math.Max(canvasWidth, canvasHeight);
        // Rounding can produce 0 for extreme ratios, so each side is held at a minimum of 1.
        var width = Math.Max(1, (int)Math.Round(canvasWidth * scale));
        var height = Math.Max(1, (int)Math.Round(canvasHeight * scale));
        return (width, height);
    }

    private static void FillModule(byte[] pixels, int stride, int x, int y, int scale)
    {
        for (var row = 0; row < scale; row++)
        {
            // There is no bounds clipping here. Callers must keep the whole square inside the
            // buffer.
            var offset = checked((y + row) * stride + x * 4);
            for (var column = 0; column < scale; column++)
            {
                pixels[offset] = 0;
                pixels[offset + 1] = 0;
                pixels[offset + 2] = 0;
                pixels[offset + 3] = 255;
                offset += 4;
            }
        }
    }

    private static void FillRectangle(
        byte[] pixels,
        int stride,
        int x,
        int y,
        int width,
        int height,
        byte blue,
        byte green,
        byte red,
        byte alpha = 255)
    {
        var rowWidth = stride / 4;
        // The row count assumes the buffer holds exactly stride times height bytes.
        var rows = pixels.Length / stride;
        // The rectangle is clipped to the image, so icon parts that stick out of very small
        // canvases are simply cut off.
        var left = Math.Max(0, x);
        var top = Math.Max(0, y);
        var right = Math.Min(rowWidth, x + width);
        var bottom = Math.Min(rows, y + height);
        for (var row = top; row < bottom; row++)
        {
            var offset = row * stride + left * 4;
            for (var column = left; column < right; column++)
            {
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = alpha;
                offset += 4;
            }
        }
    }
}
