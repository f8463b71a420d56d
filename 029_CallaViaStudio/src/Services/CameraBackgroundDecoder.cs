/*
 * Decodes a picture file with SkiaSharp into premultiplied RGBA bytes on a thread-pool task and
 * reports either the image or a short error code. Results built here set only Image or Error;
 * Media stays null.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CallaVia.Studio.Services;

/// <summary>
/// Straight from the file: premultiplied RGBA, four bytes a pixel, as the compositors upload it.
/// </summary>
internal sealed record CameraBackgroundDecodedImage(int Width, int Height, ImmutableArray<byte> RgbaPixels);

/// <summary>
/// A still image, opened media, or the error that stopped both.
/// </summary>
internal sealed record CameraBackgroundDecodeResult(CameraBackgroundDecodedImage? Image, string? Error, CameraBackgroundMedia? Media)
{
    internal static CameraBackgroundDecodeResult Success(CameraBackgroundDecodedImage image) => new(image, null, null);
    internal static CameraBackgroundDecodeResult Failure(string error) => new(null, error, null);
}

/// <summary>
/// Decodes a background picture off the calling thread with Skia.
/// </summary>
internal sealed class CameraBackgroundDecoder : ICameraBackgroundDecoder
{
    /// <summary>
    /// A token cancelled before the task starts cancels it; inside, cancellation is checked once
    /// after the codec opens, so a decode under way runs to the end.
    /// </summary>
    public Task<CameraBackgroundDecodeResult> DecodeAsync(string path, CancellationToken cancellationToken) =>
        Task.Run(() => Decode(path, cancellationToken), cancellationToken);

    private static CameraBackgroundDecodeResult Decode(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return CameraBackgroundDecodeResult.Failure("background-file-missing");
        using var codec = SKCodec.Create(path);
        if (codec is null)
            return CameraBackgroundDecodeResult.Failure("background-decode-unsupported");
        cancellationToken.ThrowIfCancellationRequested();
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        // The bound keeps width * height * 4 inside int: 30000 x 20000 is 600,000,000 pixels,
        // above 536,870,911, and is refused before allocating.
        if (info.Width <= 0 || info.Height <= 0 || (long)info.Width * info.Height > int.MaxValue / 4)
            return CameraBackgroundDecodeResult.Failure("background-decode-size");
        var pixels = new byte[info.BytesSize];
        unsafe
        {
            fixed (byte* destination = pixels)
            {
                var status = codec.GetPixels(info, (IntPtr)destination);
                // IncompleteInput is accepted, so a truncated file still yields an image rather
                // than an error.
                if (status is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                    return CameraBackgroundDecodeResult.Failure("background-decode-failed:" + status);
            }
        }
        // AsImmutableArray wraps the array without copying; nothing else keeps a reference to it
        // after this return.
        return CameraBackgroundDecodeResult.Success(new CameraBackgroundDecodedImage(
            info.Width, info.Height, ImmutableCollectionsMarshal.AsImmutableArray(pixels)));
    }
}
