/*
 * Wraps either a Skia image or a drawable surface in one read-only value, so compositor code can
 * ask for size, color format and GPU ownership, build a shader or read pixels without caring which
 * kind it holds. Image sources read their metadata from the image itself, while surface sources
 * use the SKImageInfo values captured at construction. The default value holds neither and reports
 * IsEmpty.
 */
using System;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor
{
    internal readonly struct SkiaFrameSource
    {
        private readonly SKImage? _image;
        private readonly SKSurface? _surface;
        private readonly GRContext? _surfaceContext;
        private readonly SKColorType _surfaceColorType;
        private readonly SKAlphaType _surfaceAlphaType;
        private readonly SKColorSpace? _surfaceColorSpace;
        private readonly int _surfaceWidth;
        private readonly int _surfaceHeight;

        private SkiaFrameSource(SKImage image)
        {
            _image = image;
        }

        /// <summary>
        /// The surface is never asked for its metadata later, so Width, Height and the color
        /// properties report whatever this info says.
        /// </summary>
        private SkiaFrameSource(SKSurface surface, GRContext? context, in SKImageInfo info)
        {
            _surface = surface;
            _surfaceContext = context;
            _surfaceColorType = info.ColorType;
            _surfaceAlphaType = info.AlphaType;
            _surfaceColorSpace = info.ColorSpace;
            _surfaceWidth = info.Width;
            _surfaceHeight = info.Height;
        }

        public static implicit operator SkiaFrameSource(SKImage? image)
        {
            // A null image becomes the empty default instead of throwing, so the rejection happens
            // later in EnsureLive.
            return image is null ? default : new SkiaFrameSource(image);
        }

        internal static SkiaFrameSource FromSurface(SKSurface surface, GRContext? context, in SKImageInfo info)
        {
            ArgumentNullException.ThrowIfNull(surface);
            return new SkiaFrameSource(surface, context, in info);
        }

        /// <summary>
        /// For surface sources _image is null, so ?? falls through to the stored fields; the empty
        /// default yields zero.
        /// </summary>
        internal int Width => _image?.Width ?? _surfaceWidth;
        internal int Height => _image?.Height ?? _surfaceHeight;
        internal bool IsEmpty => _image is null && _surface is null;
        internal SKImage? Image => _image;
        internal SKSurface? Surface => _surface;
        internal SKColorType ColorType => _image?.ColorType ?? _surfaceColorType;
        internal SKAlphaType AlphaType => _image?.AlphaType ?? _surfaceAlphaType;
        internal SKColorSpace? ColorSpace => _image is null ? _surfaceColorSpace : _image.ColorSpace;

        /// <summary>
        /// A null argument never matches, even on an empty source whose _image is also null.
        /// </summary>
        internal bool Refers(SKImage? image) => !ReferenceEquals(image, null) && ReferenceEquals(_image, image);

        internal void EnsureLive(string parameterName)
        {
            if (IsEmpty) throw new ArgumentNullException(parameterName);
            if (_image is not null)
            {
                // A zero native handle is treated as an already disposed object.
                ObjectDisposedException.ThrowIf(_image.Handle == 0, _image);
            }
            else
            {
                ObjectDisposedException.ThrowIf(_surface!.Handle == 0, _surface);
            }
        }

        internal bool BelongsTo(GRContext? context)
        {
            if (_image is not null)
            {
                // Without a context only CPU images belong; with one, the image must be
                // texture-backed and valid for that context.
                return context is null ? !_image.IsTextureBacked : _image.IsTextureBacked && _image.IsValid(context);
            }
            // Surface contexts are matched by native handle rather than by object reference.
            return context is null ? _surfaceContext is null : _surfaceContext?.Handle == context.Handle;
        }

        internal bool IsForeignTexture(GRContext? context)
        {
            if (_image is not null)
                return _image.IsTextureBacked && (context is null || !_image.IsValid(context));
            // A CPU surface is never foreign; a GPU surface is foreign when no context is given or
            // its handle differs.
            return _surfaceContext is not null && _surfaceContext.Handle != context?.Handle;
        }

        internal SkiaNativeShader CreateShader(bool raw, SKSamplingOptions sampling)
        {
            EnsureLive("source");
            return _image is null
                ? SkiaNativeShaders.Surface(_surface!, raw, sampling)
                : SkiaNativeShaders.Image(_image, raw, sampling);
        }

        internal bool ReadPixels(SKImageInfo info, IntPtr pixels, int rowBytes)
        {
            EnsureLive("source");
            // Both branches read from the origin (0, 0) and pass on Skia's false result when the
            // read fails.
            return _image is null
                ? _surface!.ReadPixels(info, pixels, rowBytes, 0, 0)
                : _image.ReadPixels(info, pixels, rowBytes, 0, 0);
        }
    }
}
