/*
 * Draws an image element onto a SkiaSharp canvas from one of four sources: a copied animation
 * frame, a PDF fragment raster, an SVG document, or a decoded static bitmap. UpdateLayout compares
 * the bound element's path, file identity, output pixel scale and framing properties with cached
 * copies. It reloads or re-decodes when one of them changes and raises RenderVersion, so callers
 * holding recorded content know to redraw. GetContentKey, UpdateLayout and DrawOnCanvas each
 * rebind to the committed element first, and DrawOnCanvas runs UpdateLayout itself when layout
 * last ran against a different element. While animation frames are shown, the static raster is
 * released, and a later layout decodes it again once the frame provider is gone.
 */
using System;
using System.IO;
using System.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// 图片画布渲染器。
///
/// 负责将 SceneElement + ImageProperties 绘制到 SKCanvas，含「变更检测重载」机制：
/// 文件路径/拉伸/缩放/偏移任一变化时重新绘制，保证实时调参可预览。
/// </summary>
public sealed class ImageCanvasRenderer : IDirectCanvasRenderer, IDisposable, IOutputScaledRaster
{
    /// <summary>
    /// Construction-time pair that BindCommittedInput falls back to when no committed element is
    /// supplied.
    /// </summary>
    private readonly SceneElement _initialElement;
    private readonly ImageProperties _initialProperties;
    /// <summary>
    /// Currently bound element and properties, replaced by BindCommittedInput and read by layout
    /// and drawing.
    /// </summary>
    private SceneElement _element;
    private ImageProperties _props;
    /// <summary>
    /// Element the last UpdateLayout ran against; DrawOnCanvas compares it by reference to decide
    /// whether layout must run again.
    /// </summary>
    private SceneElement? _layoutInput;
    /// <summary>
    /// Wraps _cachedBitmap's pixel memory through SKImage.FromPixels, so both are released
    /// together, image first.
    /// </summary>
    private SKImage? _cachedImage;
    private SKBitmap? _cachedBitmap;
    /// <summary>
    /// Renderer-owned copy of the latest animation frame, possibly rescaled to RequiredRasterSize;
    /// _hasFrame becomes true only after a copy succeeds.
    /// </summary>
    private SKBitmap? _frameBitmap;
    private bool _hasFrame;
    /// <summary>
    /// Lazily created image over _frameBitmap, dropped before every new frame copy.
    /// </summary>
    private SKImage? _frameImage;
    private ILeasedFrameProvider? _frameProvider;
    /// <summary>
    /// -1 never matches a provider version, so the next layout acquires a frame.
    /// </summary>
    private long _frameVersion = -1;
    private SvgImageDocument? _cachedSvg;
    private PdfFragmentImage? _pdfFragmentImage;
    /// <summary>
    /// -1 forces the PDF fragment image to be rebuilt on the next UpdateLayout.
    /// </summary>
    private long _pdfResourceVersion = -1;
    /// <summary>
    /// Last PDF raster status seen by layout; a change raises RenderVersion.
    /// </summary>
    private long _pdfStatus;
    private (int Width, int Height) _pdfRasterPixels;
    /// <summary>
    /// Memo of AbsoluteImagePath, valid while _resolvedResourceVersion matches the properties'
    /// ResourceVersion.
    /// </summary>
    private string? _resolvedPath;
    private long _resolvedResourceVersion;
    /// <summary>
    /// Existence, length and write time of the loaded file, used to notice a file that appears or
    /// is replaced at the same path.
    /// </summary>
    private SourceFileIdentity _cachedSourceIdentity;
    /// <summary>
    /// Framing inputs seen by the last layout; any difference in the else branch of UpdateLayout
    /// raises RenderVersion.
    /// </summary>
    private bool _cachedFrameEnabled;
    private bool _cachedSourceScale;
    private double _cachedInsetLeft;
    private double _cachedInsetRight;
    private double _cachedFrameWidth;
    private double _cachedFrameHeight;
    /// <summary>
    /// Monotonic counter, only changed through Interlocked.Increment.
    /// </summary>
    private long _renderVersion;
    private bool _cachedUseNearestNeighbor;
    /// <summary>
    /// Set once a load has been tried, so a failed decode stops deferring layout and shows up in
    /// the content key.
    /// </summary>
    private bool _decodeAttempted;
    /// <summary>
    /// Full source dimensions, kept even when the decoded bitmap is smaller.
    /// </summary>
    private int _sourceWidth;
    private int _sourceHeight;
    /// <summary>
    /// Frame dimensions before any rescale in TryCopyFrame.
    /// </summary>
    private int _frameSourceWidth;
    private int _frameSourceHeight;
    /// <summary>
    /// True only when ScaledRasterDecoder returned fewer pixels than the source, the only case
    /// RasterBelowOutputNeed can ask to re-decode.
    /// </summary>
    private bool _rasterReduced;
    /// <summary>
    /// 0 means no output scale is bound, and the source is decoded at full size.
    /// </summary>
    private float _outputPixelScale;
    private CancellationToken _decodeCancellation;
    /// <summary>
    /// Set when the static raster was dropped for animation frames; drives needRestoreSource in
    /// UpdateLayout.
    /// </summary>
    private bool _staticRasterReleased;
    /// <summary>
    /// Starting at "" rather than null makes a null path count as changed on the first layout,
    /// while an empty path matches and goes through the identity check instead.
    /// </summary>
    private string? _cachedPath = "";
    private int _cachedStretch = -1;
    private double _cachedZoom = double.NaN;
    private double _cachedOffsetX = double.NaN;
    private double _cachedOffsetY = double.NaN;
    /// <summary>
    /// One paint reused for partial opacity; its colour is overwritten before each use.
    /// </summary>
    private readonly SKPaint _opacityPaint = new SKPaint();

    /// <summary>
    /// Read through Interlocked so the 64-bit counter is never seen half-written from another
    /// thread.
    /// </summary>
    public long RenderVersion => Interlocked.Read(ref _renderVersion);

    /// <summary>
    /// For animated content the key is only RenderVersion, because frames change without any
    /// property change; otherwise it lists every input that alters the pixels, and keeps
    /// RenderVersion only while a PDF fragment is present, because its raster status changes
    /// independently.
    /// </summary>
    public CanvasContentKey GetContentKey(in SceneItemRenderContext context)
    {
        BindCommittedInput(context.CommittedElement);
        // A leased-frame provider counts here even before any frame has been copied.
        if (_hasFrame || _element.MediaSource is IMediaSource { VideoProvider: ILeasedFrameProvider })
            return new CanvasContentKey(RenderVersion, default, default, default, default, default, default);

        var insets = ImageFrameMath.ResolveInsets(_props, _element.Bounds);
        // The final flag is true before any decode and afterwards only if content was decoded, so
        // a missing file gives a key distinct from a load still pending.
        return new CanvasContentKey(
            _props.PdfFragment is null ? 0 : RenderVersion,
            default, default, default, default, default,
            new CanvasImageContent(
                ResolvePath(), _props.ResourceVersion, _props.Stretch, _props.UseNearestNeighbor,
                _props.EnableImageMap, _props.CurrentZoom, _props.OffsetX, _props.OffsetY,
                !_decodeAttempted || HasDecodedContent)
            {
                SourceScale = _props.ImageMapUseSourceScale,
                SourceInsetLeft = insets.Left,
                SourceInsetRight = insets.Right,
                FrameWidth = _props.EnableImageMap ? _element.Bounds.Width : 0,
                FrameHeight = _props.EnableImageMap ? _element.Bounds.Height : 0
            });
    }

    /// <summary>
    /// Owner-independent only without a PDF fragment or video, since those keys carry this
    /// instance's RenderVersion.
    /// </summary>
    public bool HasOwnerIndependentContentKey => _props.PdfFragment is null && !_hasFrame &&
        _element.MediaSource is not IMediaSource { VideoProvider: ILeasedFrameProvider };
    public bool RecordedContentOutlivesOwner => false;

    /// <summary>
    /// Layout may be put off only before the first decode and while the content key needs no
    /// renderer state.
    /// </summary>
    internal bool CanDeferLayout => !_decodeAttempted && HasOwnerIndependentContentKey;

    /// <summary>
    /// Returns the memoised path, re-reading AbsoluteImagePath when the resource version moves or a
    /// rebind has cleared the memo.
    /// </summary>
    private string? ResolvePath()
    {
        long version = _props.ResourceVersion;
        string? path = _resolvedPath;
        if (path is null || version != _resolvedResourceVersion)
        {
            path = _props.AbsoluteImagePath;
            _resolvedPath = path;
            _resolvedResourceVersion = version;
        }
        return path;
    }

    /// <summary>Whether static pixels or SVG have moved beyond the empty construction fallback.</summary>
    internal bool HasDecodedContent => _hasFrame || _cachedImage is not null || _cachedSvg is not null;
    internal bool HasSvgContent => _cachedSvg is not null;
    internal bool HasPdfFragmentContent => _pdfFragmentImage is not null;
    /// <summary>
    /// 0 when no PDF fragment is loaded.
    /// </summary>
    internal long PdfRasterStatus => _pdfFragmentImage?.Status ?? 0;

    public ImageCanvasRenderer(SceneElement element)
        : this(element, element.GetProperties<ImageProperties>()) { }

    /// <summary>
    /// Nothing is loaded here; the first UpdateLayout or DrawOnCanvas does the decoding.
    /// </summary>
    internal ImageCanvasRenderer(SceneElement element, ImageProperties properties)
    {
        _initialElement = element;
        _initialProperties = properties;
        _element = element;
        _props = properties;
    }

    /// <summary>
    /// Null means rebind to the construction pair. An element whose Properties are not
    /// ImageProperties is ignored and the previous binding kept. Identical references return at
    /// once, so every entry point can call this cheaply.
    /// </summary>
    public void BindCommittedInput(SceneElement? element)
    {
        var bindingElement = element ?? _initialElement;
        var bindingProperties = element is null ? _initialProperties : element.Properties as ImageProperties;
        if (bindingProperties is null || (ReferenceEquals(_element, bindingElement) && ReferenceEquals(_props, bindingProperties))) return;

        // A changed fragment or base path forces a PDF rebuild even when ResourceVersion is
        // unchanged.
        if (_props.PdfFragment != bindingProperties.PdfFragment ||
            _props.ResourceBasePath != bindingProperties.ResourceBasePath)
            _pdfResourceVersion = -1;
        _element = bindingElement;
        _props = bindingProperties;
        // New properties may resolve to a different path under the same ResourceVersion, so the
        // memo is cleared.
        _resolvedPath = null;
    }

    /// <summary>
    /// Long edge of the source-pixel budget. The encoded pixels are an asset, so the
    /// layout-time value is retained while the raster is evicted (no re-decode on entering
    /// the need set). A required increase disposes and redecodes from source.
    /// </summary>
    void IOutputScaledRaster.SetOutputPixelScale(float pixelsPerSceneUnit, CancellationToken cancellationToken)
    {
        // Zero, negative, NaN or infinite scales become 0, meaning an exact decode. Nothing is
        // re-decoded here; the next UpdateLayout picks up the scale through RasterBelowOutputNeed.
        _outputPixelScale = pixelsPerSceneUnit > 0 && float.IsFinite(pixelsPerSceneUnit)
            ? pixelsPerSceneUnit : 0f;
        // Kept for later raster decodes and SVG draws.
        _decodeCancellation = cancellationToken;
    }
    /// <summary>
    /// Static bitmap plus frame bitmap plus the SVG raster, each counted through its own bytes
    /// helper.
    /// </summary>
    long IOutputScaledRaster.RetainedRasterBytes =>
        ScaledRasterDecoder.BytesOf(_cachedBitmap) + ScaledRasterDecoder.BytesOf(_frameBitmap) +
        (_cachedSvg?.RasterBytes ?? 0);
    long IOutputScaledRaster.RetainedSourceBytes => _cachedSvg?.SourceBytes ?? 0;

    /// <summary>
    /// Loads, re-decodes or re-frames content for the bound element, raising RenderVersion whenever
    /// drawn output may differ.
    /// </summary>
    public void UpdateLayout(SceneItemRenderContext ctx = default)
    {
        BindCommittedInput(ctx.CommittedElement);
        // Recorded up front so DrawOnCanvas does not run layout again for the same element.
        _layoutInput = _element;
        var path = ResolvePath();
        var stretch = _props.Stretch;
        long resourceVersion = _props.ResourceVersion;

        // The initial -1 makes the first layout create the PDF image; a relative fragment path is
        // joined to ResourceBasePath unless the base is empty or the path is rooted.
        if (_pdfResourceVersion != resourceVersion)
        {
            var fragment = _props.PdfFragment;
            var basePath = _props.ResourceBasePath;
            _pdfFragmentImage?.Dispose();
            _pdfFragmentImage = fragment is null
                ? null
                : new PdfFragmentImage(string.IsNullOrEmpty(basePath) || Path.IsPathRooted(fragment.Path)
                    ? fragment.Path : Path.Combine(basePath, fragment.Path), fragment);
            _pdfResourceVersion = resourceVersion;
            _pdfStatus = 0;
            Interlocked.Increment(ref _renderVersion);
        }
        // Status is polled on every layout, so a raster that finishes later still triggers a
        // redraw.
        long pdfStatus = _pdfFragmentImage?.Status ?? 0L;
        if (_pdfStatus != pdfStatus)
        {
            _pdfStatus = pdfStatus;
            Interlocked.Increment(ref _renderVersion);
        }

        bool pathChanged = path != _cachedPath;
        // A grown output pixel scale needs more (or source-resolution) pixels while the raster is
        // below it. The Core dirty set fires only on change, so without this the layout-time raster
        // strands below output IO.
        bool needBelowNeed = !pathChanged && RasterBelowOutputNeed();
        // Static pixels were dropped for frames and the provider has since gone away, so the
        // source must be decoded again.
        bool needRestoreSource = !pathChanged && _staticRasterReleased &&
                                 CurrentFrameProvider() is null;
        SourceFileIdentity sourceIdentity = default;
        bool sourceIdentityChanged = false;
        // File identity is read only when a reload might be due. On its own it matters only when
        // the path is unchanged and nothing is decoded, so a missing file created later at the
        // same path gets loaded.
        if (pathChanged || !HasDecodedContent || needBelowNeed || needRestoreSource)
        {
            sourceIdentity = GetSourceFileIdentity(path);
            sourceIdentityChanged = !pathChanged && !needBelowNeed && !needRestoreSource &&
                                    sourceIdentity != _cachedSourceIdentity;
        }

        // Any of the four triggers reloads all static content from the file.
        if (pathChanged || sourceIdentityChanged || needBelowNeed || needRestoreSource)
        {
            // ── 重新加载 ──
            DisposeCachedImage();
            // Set before decoding so a failure still counts as an attempt.
            _decodeAttempted = true;

            // A missing file skips decoding, leaving no content and a reported size of 0x0.
            if (!string.IsNullOrEmpty(path) && sourceIdentity.Exists)
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    // SVG is chosen by path; its float size is rounded up, so 100.2 x 50 reports
                    // 101 x 50.
                    if (SvgImageDocument.IsSvgPath(path))
                    {
                        _cachedSvg = SvgImageDocument.Load(stream);
                        _props.SetSourcePixelSize(
                            (int)Math.Ceiling(_cachedSvg.Width),
                            (int)Math.Ceiling(_cachedSvg.Height));
                    }
                    else
                    {
                        // The reported size is the full source size even when the decoded bitmap
                        // is reduced.
                        _cachedBitmap = DecodeRaster(stream);
                        if (_cachedBitmap != null)
                        {
                            _cachedImage = SKImage.FromPixels(_cachedBitmap.Info, _cachedBitmap.GetPixels(), _cachedBitmap.RowBytes);
                            _props.SetSourcePixelSize(_sourceWidth, _sourceHeight);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // 图片损坏或无法读取：记录并降级为占位
                    DisposeCachedImage();
                    DiagnosticsLogger.Warn("ImageCanvasRenderer", $"Image rejected: {ex.Message}");
                }
            }

            // 0x0 tells consumers that nothing decoded.
            if (!HasDecodedContent)
            {
                _props.SetSourcePixelSize(0, 0);
            }

            // Cached even after a failure, so the same path is not retried until the path or file
            // identity changes.
            _cachedPath = path;
            _cachedSourceIdentity = sourceIdentity;
            _cachedStretch = stretch;
            _cachedUseNearestNeighbor = _props.UseNearestNeighbor;
            Interlocked.Increment(ref _renderVersion);
            // Frames are checked after the reload; a copied frame then releases the raster just
            // decoded.
            UpdateAnimationFrame();
        }
        else
        {
            UpdateAnimationFrame();
            // For static content, the properties' source size is reset if it no longer matches the
            // logical size, for example after frames had overwritten it.
            if (!_hasFrame && HasDecodedContent)
            {
                var size = LogicalSize();
                if (_props.SourcePixelWidth != (int)Math.Ceiling(size.Width) ||
                    _props.SourcePixelHeight != (int)Math.Ceiling(size.Height))
                    RestoreStaticPixelSize();
            }
            // Source-scale framing treats any difference above 1e-12 as a change; otherwise zoom
            // needs more than 0.0001 and offsets more than 0.001, so zoom 1.00005 against 1.0
            // counts as unchanged. Frame size only counts while the image map is enabled.
            var layoutInsets = ImageFrameMath.ResolveInsets(_props, _element.Bounds);
            bool layoutChanged = stretch != _cachedStretch ||
                _cachedUseNearestNeighbor != _props.UseNearestNeighbor ||
                _cachedFrameEnabled != _props.EnableImageMap ||
                _cachedSourceScale != _props.ImageMapUseSourceScale ||
                _cachedInsetLeft != layoutInsets.Left || _cachedInsetRight != layoutInsets.Right ||
                (_props.EnableImageMap && (_cachedFrameWidth != _element.Bounds.Width ||
                    _cachedFrameHeight != _element.Bounds.Height)) ||
                Math.Abs(_cachedZoom - _props.CurrentZoom) >
                    (_props.ImageMapUseSourceScale ? 1e-12 : 0.0001) ||
                Math.Abs(_cachedOffsetX - _props.OffsetX) >
                    (_props.ImageMapUseSourceScale ? 1e-12 : 0.001) ||
                Math.Abs(_cachedOffsetY - _props.OffsetY) >
                    (_props.ImageMapUseSourceScale ? 1e-12 : 0.001);
            // All cached framing values are refreshed together so the next comparison starts from
            // one consistent snapshot.
            if (layoutChanged)
            {
                _cachedStretch = stretch;
                _cachedUseNearestNeighbor = _props.UseNearestNeighbor;
                _cachedFrameEnabled = _props.EnableImageMap;
                _cachedSourceScale = _props.ImageMapUseSourceScale;
                _cachedInsetLeft = layoutInsets.Left;
                _cachedInsetRight = layoutInsets.Right;
                _cachedFrameWidth = _element.Bounds.Width;
                _cachedFrameHeight = _element.Bounds.Height;
                _cachedZoom = _props.CurrentZoom;
                _cachedOffsetX = _props.OffsetX;
                _cachedOffsetY = _props.OffsetY;
                Interlocked.Increment(ref _renderVersion);
            }
        }
    }

    /// <summary>
    /// Only a MediaSource that is an IMediaSource with an ILeasedFrameProvider supplies frames.
    /// </summary>
    private ILeasedFrameProvider? CurrentFrameProvider() =>
        _element.MediaSource is IMediaSource { VideoProvider: ILeasedFrameProvider provider }
            ? provider : null;

    /// <summary>
    /// Without a provider, an existing frame is dropped and the static size restored; the static
    /// pixels themselves come back through needRestoreSource on a later layout.
    /// </summary>
    private void UpdateAnimationFrame()
    {
        var provider = CurrentFrameProvider();
        if (provider is null)
        {
            if (_frameProvider is not null || _hasFrame)
            {
                _frameProvider = null;
                _frameVersion = -1;
                DisposeFrame();
                RestoreStaticPixelSize();
                Interlocked.Increment(ref _renderVersion);
            }
            return;
        }

        // A different provider resets the version, so its first frame is fetched even when version
        // numbers coincide.
        if (!ReferenceEquals(provider, _frameProvider))
        {
            _frameProvider = provider;
            _frameVersion = -1;
        }
        // An unchanged version or an unavailable lease keeps the previous frame on screen.
        if (provider.FrameVersion == _frameVersion || !provider.TryAcquirePreviewFrame(out var lease)) return;

        // The frame is copied because its memory belongs to the lease, which is released in
        // finally even when the copy fails.
        try
        {
            var frame = lease.Frame;
            if (!TryCopyFrame(frame)) return;
            // Recorded only after a successful copy, so a failed copy is retried on the next
            // layout.
            _frameVersion = lease.FrameVersion;
        }
        finally
        {
            lease.Dispose();
        }
        // Once a frame is shown, the static raster is released and the frame's source size is
        // reported.
        ReleaseStaticRaster();
        if (_props.SourcePixelWidth != _frameSourceWidth || _props.SourcePixelHeight != _frameSourceHeight)
            _props.SetSourcePixelSize(_frameSourceWidth, _frameSourceHeight);
        Interlocked.Increment(ref _renderVersion);
    }

    /// <summary>
    /// Accepts a BGRA SKBitmap or a raw BGRA pointer and rejects other formats. Early rejections
    /// keep the previous frame, but once copying starts the old frame is cleared, so a failed
    /// rescale leaves no frame.
    /// </summary>
    private unsafe bool TryCopyFrame(in FrameData frame)
    {
        nint dataPointer;
        int width;
        int height;
        int stride;

        if (frame.Format == FrameFormat.Bitmap && frame.Bitmap is { ColorType: SKColorType.Bgra8888 } bitmap)
        {
            dataPointer = bitmap.GetPixels();
            width = bitmap.Width;
            height = bitmap.Height;
            stride = bitmap.RowBytes;
        }
        else if (frame.Format == FrameFormat.BGRA && frame.DataPointer != IntPtr.Zero)
        {
            dataPointer = frame.DataPointer;
            width = frame.Width;
            height = frame.Height;
            stride = frame.Stride;
        }
        else
        {
            return false;
        }

        // The stride must hold at least four bytes per pixel of the width.
        if (dataPointer == IntPtr.Zero || width <= 0 || height <= 0 || stride < width * 4) return false;
        _frameImage?.Dispose();
        _frameImage = null;
        _hasFrame = false;
        // Equals the source size when no output scale is bound.
        var required = RequiredRasterSize(width, height);
        int destinationWidth = required.Width;
        int destinationHeight = required.Height;
        // The existing bitmap is reused when the target size is unchanged.
        if (_frameBitmap is null || _frameBitmap.Width != destinationWidth ||
            _frameBitmap.Height != destinationHeight)
        {
            _frameBitmap?.Dispose();
            _frameBitmap = new SKBitmap(new SKImageInfo(
                destinationWidth, destinationHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        }

        _frameSourceWidth = width;
        _frameSourceHeight = height;
        // Same size: each row copies width*4 bytes at y*stride. With width 100 and stride 416, 400
        // bytes are read from offsets 0, 416, 832 and so on.
        if (destinationWidth == width && destinationHeight == height)
        {
            // The pixel buffer is caller-owned and may be strided; copy row by row into
            // the bitmap's own rows.
            int rowBytes = width * 4;
            byte* sourcePixels = (byte*)dataPointer;
            byte* targetPixels = (byte*)_frameBitmap.GetPixels();
            for (int y = 0; y < height; y++)
            {
                Buffer.MemoryCopy(sourcePixels + (long)y * stride,
                    targetPixels + (long)y * _frameBitmap.RowBytes, _frameBitmap.RowBytes, rowBytes);
            }
        }
        else
        {
            // Different size: Skia rescales straight from the caller's buffer into the bitmap.
            var sourceInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var sourcePixels = new SKPixmap(sourceInfo, dataPointer, stride);
            using var destinationPixels = _frameBitmap.PeekPixels();
            if (!sourcePixels.ScalePixels(destinationPixels, ScaledRasterDecoder.DownscaleSampling)) return false;
        }
        _hasFrame = true;
        return true;
    }

    /// <summary>
    /// Created on first draw after a copy and kept until the next copy or DisposeFrame; throws if
    /// the pixels cannot be wrapped.
    /// </summary>
    private SKImage FrameImage() => _frameImage ??= SKImage.FromPixels(
        _frameBitmap!.Info,
        _frameBitmap.GetPixels(),
        _frameBitmap.RowBytes)
        ?? throw new InvalidOperationException(
            $"Animation frame {_frameBitmap?.Width}x{_frameBitmap?.Height} could not be wrapped as an image.");

    /// <summary>
    /// Decodes the bounded pixel budget or exactly preserves a smaller source. The source
    /// dimensions remain available because scene geometry still uses the complete image.
    /// </summary>
    private SKBitmap? DecodeRaster(Stream stream)
    {
        // Cleared first so an exact decode never reports itself as reduced.
        _rasterReduced = false;
        if (_outputPixelScale <= 0f)
        {
            // No presentation intent has been bound yet (e.g. hit-testing before the first
            // frame): decode the exact source. The next layout re-decodes at the budget.
            var exact = SKBitmap.Decode(stream);
            _sourceWidth = exact?.Width ?? 0;
            _sourceHeight = exact?.Height ?? 0;
            return exact;
        }
        // An unreadable stream returns null, leaving the source size zeroed by DisposeCachedImage.
        using var codec = SKCodec.Create(stream);
        if (codec is null) return null;
        var info = codec.Info;
        _sourceWidth = info.Width;
        _sourceHeight = info.Height;
        // Unpremultiplied alpha is decoded as premultiplied, and the colour space is dropped, so
        // the pixels are untagged.
        if (info.AlphaType == SKAlphaType.Unpremul) info.AlphaType = SKAlphaType.Premul;
        info.ColorSpace = null;

        // The required raster is derived from the actual fitted destination and the
        // output pixel scale.
        var required = RequiredRasterSize(info.Width, info.Height);
        // The decoder reports whether it returned fewer pixels than the source.
        var decoded = ScaledRasterDecoder.Decode(
            codec, info, required.Width, required.Height, out bool reduced, null, _decodeCancellation);
        _rasterReduced = reduced;
        return decoded;
    }

    /// <summary>Source pixels required for the fitted image to reach display density.</summary>
    private (int Width, int Height) RequiredRasterSize(int sourceWidth, int sourceHeight)
    {
        // With no output scale or an empty source, the source size is returned unchanged.
        if (_outputPixelScale <= 0f || sourceWidth <= 0 || sourceHeight <= 0)
            return (sourceWidth, sourceHeight);
        // The factor is the larger axis ratio of the fitted destination times pixels per scene
        // unit, plus 25%. A 4000x3000 source fitted to 400x300 at 2 px/unit gives 0.1 * 2 * 1.25 =
        // 0.25.
        var rect = _element.Bounds;
        var destination = GetImageDestination(
            (float)rect.Width, (float)rect.Height, sourceWidth, sourceHeight, _props.Stretch);
        float sceneScale = Math.Max(destination.Width / sourceWidth, destination.Height / sourceHeight)
            * _outputPixelScale;
        return ScaledRasterDecoder.RasterSize(sourceWidth, sourceHeight, sceneScale * 1.25f);
    }

    /// <summary>True when the decoded bitmap cannot yet satisfy the current output need.</summary>
    private bool RasterBelowOutputNeed()
    {
        // An exact decode can never be improved, so only reduced bitmaps are compared with the
        // current need.
        if (!_rasterReduced || _cachedBitmap is null) return false;
        var required = RequiredRasterSize(_sourceWidth, _sourceHeight);
        return _cachedBitmap.Width < required.Width || _cachedBitmap.Height < required.Height;
    }

    /// <summary>
    /// Releases the decoded static raster while animation frames are shown. The
    /// source is decoded again once the frame provider goes away.
    /// </summary>
    private void ReleaseStaticRaster()
    {
        // Only the raster is released; an SVG document and the source dimensions stay.
        if (_cachedBitmap is null && _cachedImage is null) return;
        _cachedImage?.Dispose();
        _cachedImage = null;
        _cachedBitmap?.Dispose();
        _cachedBitmap = null;
        _rasterReduced = false;
        _staticRasterReleased = true;
    }

    /// <summary>
    /// SVG size is rounded up; a released or failed bitmap reports 0x0.
    /// </summary>
    private void RestoreStaticPixelSize()
    {
        if (_cachedSvg is not null)
            _props.SetSourcePixelSize(
                (int)Math.Ceiling(_cachedSvg.Width),
                (int)Math.Ceiling(_cachedSvg.Height));
        else
            _props.SetSourcePixelSize(
                _cachedBitmap is null ? 0 : _sourceWidth,
                _cachedBitmap is null ? 0 : _sourceHeight);
    }

    private void DisposeFrame()
    {
        _frameImage?.Dispose();
        _frameImage = null;
        _hasFrame = false;
        _frameBitmap?.Dispose();
        _frameBitmap = null;
    }

    /// <summary>
    /// Default, with Exists false, for an empty or missing path; otherwise length and UTC write
    /// ticks.
    /// </summary>
    private static SourceFileIdentity GetSourceFileIdentity(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return default;
        var info = new FileInfo(path);
        return info.Exists
            ? new SourceFileIdentity(true, info.Length, info.LastWriteTimeUtc.Ticks)
            : default;
    }

    /// <summary>
    /// The canvas's current total matrix serves as the raster matrix.
    /// </summary>
    public void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx = default)
    {
        DrawOnCanvas(canvas, opacity, ctx, canvas.TotalMatrix);
    }

    /// <summary>
    /// Uses _cachedStretch, the stretch seen at the last layout, not the current property.
    /// </summary>
    internal (int Width, int Height) PdfRasterPixelSize(SKMatrix matrix)
    {
        var fragment = _props.PdfFragment;
        if (fragment is null) return default;
        var pixels = LogicalSize();
        var rect = _element.Bounds;
        var destination = GetImageDestination(
            (float)rect.Width, (float)rect.Height, pixels.Width, pixels.Height, _cachedStretch);
        return PdfFragmentImage.PixelSize(fragment, destination, matrix);
    }

    internal void PreparePdfRaster(
        SKMatrix matrix,
        CancellationToken cancellationToken = default,
        bool wait = false,
        PdfRasterPriority priority = PdfRasterPriority.Visible)
    {
        // Skipped when a frame is shown, no PDF is loaded, or nearest-neighbour sampling sends
        // drawing to the bitmap path.
        if (_pdfFragmentImage is null || _hasFrame || _props.UseNearestNeighbor) return;
        var pixels = LogicalSize();
        var rect = _element.Bounds;
        var destination = GetImageDestination(
            (float)rect.Width, (float)rect.Height, pixels.Width, pixels.Height, _cachedStretch);
        long oldStatus = _pdfFragmentImage.Status;
        var requested = PdfRasterPixelSize(matrix);
        // A new requested pixel size raises RenderVersion before preparing.
        if (_pdfRasterPixels != requested)
        {
            _pdfRasterPixels = requested;
            Interlocked.Increment(ref _renderVersion);
        }
        _pdfFragmentImage.Prepare(destination, matrix, cancellationToken, wait, priority);

        // Status compared across Prepare, so a synchronous completion also triggers a redraw.
        if (oldStatus != _pdfFragmentImage.Status) Interlocked.Increment(ref _renderVersion);
    }

    internal void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx, SKMatrix rasterMatrix)
    {
        BindCommittedInput(ctx.CommittedElement);
        if (!ReferenceEquals(_layoutInput, _element)) UpdateLayout(ctx);
        // Nothing is drawn, not even a PDF fragment, unless a frame, bitmap or SVG was decoded.
        if (!HasDecodedContent) return;
        var rect = _element.Bounds;
        float ew = (float)rect.Width;
        float eh = (float)rect.Height;
        if (ew <= 0 || eh <= 0) return;

        // May be null when only an SVG is decoded; it is only used on the bitmap path, after the
        // SVG branch has returned.
        var bmp = (_hasFrame ? FrameImage() : _cachedImage)!;
        var nativeSize = LogicalSize();
        float naturalWidth = nativeSize.Width;
        float naturalHeight = nativeSize.Height;

        var destRect = GetImageDestination(ew, eh, naturalWidth, naturalHeight, _cachedStretch);

        // 裁剪到元素框内（stretch=0 Center 模式下图片可能大于元素框）
        var clipRect = GetImageClip(ew, eh, naturalWidth, naturalHeight);
        canvas.ClipRect(clipRect, SKClipOperation.Intersect, false);

        // The PDF raster is tried first; when TryDraw returns false, drawing falls through to SVG
        // or bitmap.
        if (!_hasFrame && _pdfFragmentImage is not null && !_props.UseNearestNeighbor)
        {
            _opacityPaint.Color = SKColors.White.WithAlpha(
                (byte)(Math.Clamp(opacity, 0f, 1f) * 255f));
            if (_pdfFragmentImage.TryDraw(
                canvas,
                destRect,
                opacity < 1f ? _opacityPaint : null,
                rasterMatrix))
                return;
        }

        if (!_hasFrame && _cachedSvg is not null)
        {
            _opacityPaint.Color = SKColors.White.WithAlpha(
                (byte)(Math.Clamp(opacity, 0f, 1f) * 255f));
            // 0 when no output scale is bound.
            float rasterScale = _outputPixelScale > 0
                ? _outputPixelScale * Math.Max(destRect.Width / naturalWidth, destRect.Height / naturalHeight)
                : 0f;
            _cachedSvg.Draw(canvas, destRect, opacity < 1f ? _opacityPaint : null, rasterScale, _decodeCancellation);
            return;
        }

        // 绘制：Nearest 用于像素风格图片，缩小到一半以下时用 Linear+Mipmap，其余用 Mitchell
        float scale = Math.Max(
            destRect.Width / Math.Max(1, bmp.Width),
            destRect.Height / Math.Max(1, bmp.Height));
        var sampling = _props.UseNearestNeighbor
            ? new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None)
            : scale < 0.5f
                ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
                : new SKSamplingOptions(SKCubicResampler.Mitchell);

        // The paint is only passed for partial opacity.
        if (opacity < 1f)
        {
            _opacityPaint.Color = new SKColor(255, 255, 255, (byte)(opacity * 255));
            canvas.DrawImage(bmp, destRect, sampling, _opacityPaint);
        }
        else
        {
            canvas.DrawImage(bmp, destRect, sampling, null);
        }
    }

    /// <summary>
    /// Either decoded pixels or the SVG's encoded raster; GetPixels falls back to the SVG's bitmap.
    /// </summary>
    internal readonly record struct RasterImage(SKBitmap? DecodedPixels, SKRect Destination, SKRect Clip,
                                    bool Nearest, SKRect? AntialiasClip = null,
                                    SvgRasterImage? EncodedImage = null)
    {
        internal SKBitmap GetPixels() => DecodedPixels ?? EncodedImage!.Bitmap;
    }

    /// <summary>
    /// Record equality compares all three fields, so a changed length or write time counts as a
    /// different file.
    /// </summary>
    private readonly record struct SourceFileIdentity(bool Exists, long Length, long LastWriteTimeUtcTicks);

    /// <summary>
    /// The exact bitmap inputs consumed by DrawOnCanvas, without converting them into a
    /// composite request. Returns false when the current path is PDF rasterized, a reduced
    /// SVG raster, or otherwise has no backend-native image equivalent.
    /// </summary>
    internal bool TryGetGpuRaster(out RasterImage raster)
    {
        // Returns false for PDF content, empty or non-finite bounds, reduced rasters, and
        // downscales below half without nearest sampling; true only when the pixels are untagged
        // or sRGB.
        raster = default;
        if (_pdfFragmentImage is not null) return false;
        if (!HasDecodedContent) return false;
        var rect = _element.Bounds;
        float ew = (float)rect.Width, eh = (float)rect.Height;
        if (!(ew > 0f && eh > 0f && float.IsFinite(ew) && float.IsFinite(eh))) return false;
        var native = _hasFrame ? _frameBitmap : _cachedBitmap;
        var size = LogicalSize();
        float nw = size.Width, nh = size.Height;
        // A bitmap smaller than its logical size is rejected; a 1000x750 decode of a 4000x3000
        // source returns false.
        if (native is not null && _cachedSvg is null && (native.Width != nw || native.Height != nh)) return false;
        var destination = GetImageDestination(ew, eh, nw, nh, _cachedStretch);
        var clip = GetImageClip(ew, eh, nw, nh);
        // SVG raster rectangles are mapped from SVG units into the destination through the
        // per-axis scales sx and sy.
        if (!_hasFrame && _cachedSvg is not null)
        {
            var encoded = _cachedSvg.RasterImage;
            if (encoded is null || encoded.IsReduced) return false;
            clip.Intersect(destination);
            var img = encoded.ImageRect;
            var crop = encoded.ClipRect;
            float sx = destination.Width / nw, sy = destination.Height / nh;
            raster = new RasterImage(null,
                new SKRect(destination.Left + img.Left * sx, destination.Top + img.Top * sy,
                           destination.Left + img.Right * sx, destination.Top + img.Bottom * sy),
                clip, false,
                new SKRect(destination.Left + crop.Left * sx, destination.Top + crop.Top * sy,
                           destination.Left + crop.Right * sx, destination.Top + crop.Bottom * sy), encoded);
            return native?.Info.ColorSpace is null || native.Info.ColorSpace.IsSrgb;
        }

        // Below half scale DrawOnCanvas would use mipmaps, which this raster does not describe.
        if (!_props.UseNearestNeighbor && Math.Max(destination.Width / nw, destination.Height / nh) < 0.5f)
            return false;
        raster = new RasterImage(native, destination, clip, _props.UseNearestNeighbor);
        return native?.Info.ColorSpace is null || native.Info.ColorSpace.IsSrgb;
    }
    /// <summary>
    /// Frame source size while a frame is shown, else the SVG's float size, else the full source
    /// size.
    /// </summary>
    private (float Width, float Height) LogicalSize()
    {
        if (!_hasFrame)
        {
            return _cachedSvg is null
                ? (_sourceWidth, _sourceHeight)
                : (_cachedSvg.Width, _cachedSvg.Height);
        }
        return (_frameSourceWidth, _frameSourceHeight);
    }

    /// <summary>
    /// With the image map on, placement comes from ImageFrameMath. Otherwise stretch 0 centres at
    /// natural size, 2 fits and 3 fills; any other value fills the element. A 400x400 image in
    /// 200x100 gives 100x100 at (50,0) for stretch 2 and 200x200 at (0,-50) for stretch 3.
    /// </summary>
    private SKRect GetImageDestination(float ew, float eh, float nw, float nh, int stretch)
    {
        if (_props.EnableImageMap)
        {
            var mapInsets = ImageFrameMath.ResolveInsets(_props, _element.Bounds);
            var frame = ImageFrameMath.Calculate(
                ew, eh, nw, nh,
                _props.CurrentZoom, _props.OffsetX, _props.OffsetY,
                _props.ImageMapUseSourceScale, mapInsets.Left, mapInsets.Right);
            return new SKRect(
                (float)frame.Left,
                (float)frame.Top,
                (float)(frame.Left + frame.Width),
                (float)(frame.Top + frame.Height));
        }
        return stretch switch
        {
            0 => SKRect.Create((ew - nw) / 2f, (eh - nh) / 2f, nw, nh),
            2 => UniformRect(ew, eh, nw, nh, Math.Min(ew / nw, eh / nh)),
            3 => UniformRect(ew, eh, nw, nh, Math.Max(ew / nw, eh / nh)),
            _ => SKRect.Create(ew, eh)
        };
    }

    /// <summary>
    /// The element box, unless the image map uses source scale; then the frame's content area
    /// starting at top 0.
    /// </summary>
    private SKRect GetImageClip(float ew, float eh, float nw, float nh)
    {
        if (!_props.EnableImageMap || !_props.ImageMapUseSourceScale)
            return SKRect.Create(ew, eh);
        var mapInsets = ImageFrameMath.ResolveInsets(_props, _element.Bounds);
        var frame = ImageFrameMath.Calculate(
            ew, eh, nw, nh,
            _props.CurrentZoom, _props.OffsetX, _props.OffsetY,
            true, mapInsets.Left, mapInsets.Right);
        return SKRect.Create((float)frame.ContentLeft, 0f,
            (float)frame.ContentWidth, (float)frame.ContentHeight);
    }

    private static SKRect UniformRect(float ew, float eh, float nw, float nh, float scale)
    {
        float w = nw * scale, h = nh * scale;
        return SKRect.Create((ew - w) / 2f, (eh - h) / 2f, w, h);
    }

    /// <summary>
    /// Clears static content and its flags but leaves animation frames alone.
    /// </summary>
    private void DisposeCachedImage()
    {
        _cachedSvg?.Dispose();
        _cachedSvg = null;
        _cachedImage?.Dispose();
        _cachedImage = null;
        _cachedBitmap?.Dispose();
        _cachedBitmap = null;
        _sourceWidth = 0;
        _sourceHeight = 0;
        _rasterReduced = false;
        _staticRasterReleased = false;
    }

    /// <summary>
    /// Releases the PDF, static and frame content, then the shared paint.
    /// </summary>
    public void Dispose()
    {
        _pdfFragmentImage?.Dispose();
        _pdfFragmentImage = null;
        DisposeCachedImage();
        DisposeFrame();
        _opacityPaint.Dispose();
    }
}
