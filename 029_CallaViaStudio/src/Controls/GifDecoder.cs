using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Decodes every frame of an animated image (GIF, APNG, WebP) into a full composed bitmap with
/// its display duration in milliseconds.
/// </summary>
public sealed class GifDecoder : IDisposable
{
    private readonly List<GifFrame> _frames = [];

    public IReadOnlyList<GifFrame> Frames => _frames;
    public int FrameCount => _frames.Count;

    /// <summary>Reads the whole stream; false when it holds no decodable image.</summary>
    public Task<bool> LoadAsync(Stream stream) => Task.Run(() =>
    {
        Clear();
        using var data = SKData.Create(stream);
        if (data is null) return false;
        using var codec = SKCodec.Create(data);
        if (codec is null) return false;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var frameInfos = codec.FrameInfo;
        var count = Math.Max(1, frameInfos.Length);
        var composed = new SKBitmap[count];
        try
        {
            for (var i = 0; i < count; i++)
            {
                var bitmap = new SKBitmap(info);
                composed[i] = bitmap;
                var required = frameInfos.Length > 0 ? frameInfos[i].RequiredFrame : -1;
                if (required >= 0) composed[required].CopyTo(bitmap);
                else bitmap.Erase(SKColors.Transparent);
                var result = codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, required));
                if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return i > 0 && Keep(composed, i, frameInfos);
            }
            return Keep(composed, count, frameInfos);
        }
        finally
        {
            foreach (var bitmap in composed) bitmap?.Dispose();
        }
    });

    private bool Keep(SKBitmap[] composed, int count, SKCodecFrameInfo[] infos)
    {
        for (var i = 0; i < count; i++)
            _frames.Add(new GifFrame(ToAvalonia(composed[i]), infos.Length > i ? infos[i].Duration : 0));
        return _frames.Count > 0;
    }

    private static Bitmap ToAvalonia(SKBitmap source)
    {
        var bitmap = new WriteableBitmap(new PixelSize(source.Width, source.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var target = bitmap.Lock();
        unsafe
        {
            var bytes = source.RowBytes;
            for (var y = 0; y < source.Height; y++)
                Buffer.MemoryCopy((byte*)source.GetPixels() + y * bytes, (byte*)target.Address + y * target.RowBytes, target.RowBytes, Math.Min(bytes, target.RowBytes));
        }
        return bitmap;
    }

    private void Clear()
    {
        foreach (var frame in _frames) frame.Bitmap.Dispose();
        _frames.Clear();
    }

    public void Dispose() => Clear();
}

/// <summary>One composed frame and how long it stays on screen, in milliseconds.</summary>
public sealed record GifFrame(Bitmap Bitmap, int Duration);
