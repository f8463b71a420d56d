/*
 * Pairs one decoded bitmap with its presentation time in seconds, and owns that bitmap.
 */
using SkiaSharp;
using System;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public class DecodedVideoFrame : IDisposable
    {
        private bool _disposed;

        public SKBitmap? Bitmap { get; private set; }
        public double Pts { get; }

        public DecodedVideoFrame(SKBitmap bitmap, double pts)
        {
            Bitmap = bitmap;
            Pts = pts;
        }

        /// <summary>
        /// Disposes the bitmap only once and sets Bitmap to null for any later reader.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Bitmap?.Dispose();
            Bitmap = null;
        }

    }
}
