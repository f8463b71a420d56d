/*
 * Turns a scene's elements into a flat list of per-element frame records and draws that list
 * through SkiaSharp inside Avalonia's custom draw pass. PrepareFrame runs under a lock and
 * resolves each element's animated bounds, rotation, opacity and clips, then publishes the list;
 * Render takes the same lock, leases the Skia canvas and draws the published list. Bitmap images
 * and canvas renderers are cached per element, and anything replaced or evicted goes through two
 * deferred-release queues, so it is released only on a later PrepareFrame. StartTransition copies
 * the published list; the next Render draws that copy offscreen and hands the snapshot and the
 * live frames to the transition until it completes. DisposeAll retires the operation, after which
 * preparing a frame or starting a transition throws and Render draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Services;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers
{
    /// <summary>
    /// Операция отрисовки сцены в графе Avalonia: готовит кадры элементов под блокировкой
    /// и рисует их через SkiaSharp, включая переходы между сценами.
    /// </summary>
    public sealed class SceneDrawOperation : ICustomDrawOperation, IEquatable<ICustomDrawOperation>, IDisposable
    {
        /// <summary>
        /// Value-equality key for a media element's foreground inputs. A change in bounds, any of
        /// the three flags or the name (compared as a string value) makes the key unequal, which
        /// forces a new render snapshot of the element in CaptureForeground.
        /// </summary>
        private readonly record struct ForegroundInputKey(
            Rect2D Bounds,
            bool HideOverlay,
            bool ShowName,
            bool ShowSoundIcon,
            string Name);

        /// <summary>
        /// Кэш геометрии клиппинга элементов.
        /// </summary>
        private readonly ElementClipGeometryCache _clipGeometry = new();
        /// <summary>
        /// Кэш рендереров переднего плана медиаэлементов по элементу.
        /// </summary>
        private readonly Dictionary<SceneElement, ForegroundCapture> _foregroundCache = [];
        /// <summary>
        /// Источник, рендерер, ключ входных данных и снимок элемента для переднего плана.
        /// </summary>
        private sealed record ForegroundCapture(
            object Source,
            IDirectCanvasRenderer Renderer,
            ForegroundInputKey Key,
            SceneElement Input);

        /// <summary>
        /// Selects the draw path in RenderFrameList: Bitmap frames go to RenderBitmap, Canvas
        /// frames go to RenderCanvas.
        /// </summary>
        private enum FrameKind : byte { Bitmap, Canvas }
        /// <summary>
        /// Version is compared with the provider's FrameVersion; for WebRTC placeholders it instead
        /// packs the placeholder's pixel size.
        /// </summary>
        private struct CachedImage { public SKImage Image; public long Version; }
        /// <summary>
        /// One element's draw record for a single published frame. All animation is resolved when
        /// the record is built, so rendering uses no animation time of its own.
        /// </summary>
        private struct ElementFrame
        {
            public FrameKind Kind;
            /// <summary>
            /// Null means no static clips; RenderFrameList substitutes ElementClipChain.Empty.
            /// </summary>
            public ElementClipChain? Clips;
            /// <summary>Анимированное клиппирование на текущий кадр.</summary>
            public AnimationClipBounds AnimationClip;
            /// <summary>
            /// Visual rectangle after animation and the rotation-origin shift; used for clipping
            /// and to place the foreground layer.
            /// </summary>
            public Rect2D ClipBounds;
            // Растровые данные
            public SKImage? Image;
            /// <summary>
            /// Target rectangle after stretch fitting; it can extend past the element when the
            /// stretch mode overfills.
            /// </summary>
            public SKRect Dest;
            /// <summary>
            /// Set only when the stretch mode is 3, so the image is cut to ElementBounds.
            /// </summary>
            public bool ClipToElementBounds;
            /// <summary>
            /// Element rectangle computed with a 1×1 frame; it is used only as the clip when
            /// ClipToElementBounds is set.
            /// </summary>
            public SKRect ElementBounds;
            // Данные canvas-рендерера
            public IDirectCanvasRenderer? CanvasRenderer;
            /// <summary>
            /// Non-null only for Media or Capture elements with authored foreground content; it is
            /// drawn over the base frame.
            /// </summary>
            public IDirectCanvasRenderer? ForegroundRenderer;
            /// <summary>
            /// Render snapshot of the element, passed to the foreground renderer as the committed
            /// element in its context.
            /// </summary>
            public SceneElement? ForegroundInput;
            /// <summary>Масштаб от исходных границ элемента к текущим.</summary>
            public float ForegroundScaleX, ForegroundScaleY;
            /// <summary>
            /// Якорь выноски, подавляемый при отрисовке редактируемого элемента.
            /// </summary>
            public GeometricCalloutAnchor SuppressedCalloutAnchor;
            /// <summary>
            /// Authored element origin, set only for stroke renderers; for every other renderer it
            /// is NaN.
            /// </summary>
            public float StrokeOffsetX, StrokeOffsetY;
            // Анимированные трансформации и непрозрачность
            public float Opacity;
            /// <summary>
            /// Canvas frames draw in local coordinates, so these move the origin to the
            /// rotated-bounds corner.
            /// </summary>
            public float TranslateX, TranslateY;
            /// <summary>
            /// Ratio of animated size to authored size; 1 when the authored size is near zero.
            /// </summary>
            public float ScaleX, ScaleY;
            public float Rotation;
            /// <summary>
            /// Pivot for Rotation in canvas coordinates, normally the centre of the drawn
            /// rectangle.
            /// </summary>
            public float RotCX, RotCY;
        }

        // Кэш ресурсов по жизни элементов: растры держатся по своей версии, рендереры сохраняются
        // между кадрами, заменённые и удалённые ресурсы уходят в отложенное освобождение.
        private readonly Lock _renderGate = new();
        /// <summary>
        /// Keyed by element; an entry is replaced when the provider's frame version changes and is
        /// evicted once the element stops being captured.
        /// </summary>
        private readonly Dictionary<SceneElement, CachedImage> _imageCache = new();
        /// <summary>
        /// Canvas renderers are created once per element and reused on every later frame while the
        /// element stays visible.
        /// </summary>
        private readonly Dictionary<SceneElement, IDirectCanvasRenderer> _rendererCache = new();
        // Трёхслотный буфер кадров: цикл готовит кадр в свободный слот, пока рендер обходит предыдущий.
        private readonly List<ElementFrame>[] _frameSlots =
        [
            new List<ElementFrame>(128), new List<ElementFrame>(128), new List<ElementFrame>(128)
        ];
        /// <summary>
        /// _buildFrames is filled during PrepareFrame and then published as _renderFrames, and the
        /// next build list rotates through the three slots above. Because the transition snapshot
        /// copies the list, rotating does not disturb it.
        /// </summary>
        private List<ElementFrame> _buildFrames = new List<ElementFrame>(128);
        private List<ElementFrame> _renderFrames = new List<ElementFrame>(128);
        /// <summary>
        /// Two-stage release queues: a resource goes into pending, moves to ready on the next
        /// PrepareFrame and is released on the one after that.
        /// </summary>
        private List<SKImage> _disposePending = new();
        private List<SKImage> _disposeReady = new();
        private List<IDirectCanvasRenderer> _rendererDisposePending = [];
        private List<IDirectCanvasRenderer> _rendererDisposeReady = [];
        /// <summary>
        /// Shared paints are reused for every frame and released only in DisposeAllCore.
        /// </summary>
        private readonly SKPaint _bgPaint = new() { Style = SKPaintStyle.Fill, IsAntialias = false };
        private readonly SKPaint _opacityPaint = new();

        // Переиспользуются между кадрами (PrepareFrame вызывается каждый кадр).
        private readonly HashSet<SceneElement> _aliveSet = new();
        /// <summary>
        /// Reusable buffers for the draw-order sort and for the keys collected during cache
        /// eviction.
        /// </summary>
        private readonly List<SceneElement> _sortedElements = new(64);
        private readonly List<SceneElement> _evictionList = new();
        // Линейная выборка с мипмапами для живых растров.
        private static readonly SKSamplingOptions _liveSampling =
            new(SKFilterMode.Linear, SKMipmapMode.Linear);

        /// <summary>
        /// Set once by DisposeAll. After that, Render is skipped and the public entry points throw
        /// or return early.
        /// </summary>
        private bool _retired;
        private bool _resourcesDisposed;
        /// <summary>
        /// Index into _frameSlots of the list that will receive the next build.
        /// </summary>
        private int _buildSlot;
        private SKColor _bgColor;
        /// <summary>
        /// Written by StartTransition and taken (swapped to null) by RenderCore, which turns it
        /// into the active _transition.
        /// </summary>
        private volatile ISceneTransition? _pendingTransition;
        private volatile ISceneTransition? _transition;
        /// <summary>
        /// Copy of the published frames at StartTransition time. While it is non-null, deferred
        /// releases are held back, because the copy still refers to the cached images and
        /// renderers.
        /// </summary>
        private List<ElementFrame>? _snapshotFrames;
        private SKColor _snapshotBgColor;
        /// <summary>
        /// Offscreen image of the outgoing scene, drawn as the old side of the active transition.
        /// </summary>
        private volatile SKImage? _transitionSnapshot;
        private bool _overlayOnlyLogged;
        private SceneItemRenderContext _frameAnimationContext;
        /// <summary>
        /// Tick count of the last logged canvas-render failure, used to throttle the warnings to
        /// one every five seconds.
        /// </summary>
        private long _lastCanvasRenderErrorLog;

        /// <summary>Границы рендера в координатах канваса (0,0 ... w,h).</summary>
        public Rect Bounds => _bounds;
        private Rect _bounds;

        /// <summary>Режим, в котором элементы сцены не рисуются.</summary>
        public bool OverlayOnlyMode { get; set; }

        /// <summary>
        /// Запускает переход: текущий кадр сохраняется как снимок, с которого начнётся переход.
        /// </summary>
        public void StartTransition(ISceneTransition transition, Size canvasSize)
        {
            // Taken under the render lock so the copy of _renderFrames and the pending-transition
            // swap do not interleave with PrepareFrame or Render.
            lock (_renderGate)
            {
                ObjectDisposedException.ThrowIf(_retired, this);
                StartTransitionCore(transition);
            }
        }

        private void StartTransitionCore(ISceneTransition transition)
        {
            // In overlay-only mode nothing would be drawn, so the transition is released
            // immediately and never shown.
            if (OverlayOnlyMode)
            {
                transition.Dispose();
                return;
            }
            // Shallow copy: the structs are copied, but the images and renderers they point at are
            // shared with the caches.
            _snapshotFrames = new List<ElementFrame>(Volatile.Read(ref _renderFrames));
            _snapshotBgColor = _bgColor;
            // If an earlier transition has not yet been picked up by Render, it is released and
            // replaced by this one.
            Interlocked.Exchange(ref _pendingTransition, transition)?.Dispose();
        }

        /// <summary>
        /// Элемент, редактируемый в данный момент; дочерняя сцена этого элемента не рисуется.
        /// </summary>
        internal SceneElement? EditingElement { get; set; }
        /// <summary>
        /// Якорь выноски редактируемого элемента.
        /// </summary>
        internal GeometricCalloutAnchor EditingCalloutAnchor { get; set; }
        /// <summary>
        /// Источник времени анимации, когда <see cref="AnimationContext"/> не задан.
        /// </summary>
        public ITimeSource? AnimationTimeSource { get; set; }
        /// <summary>Хранилище анимаций сцены.</summary>
        public SceneAnimationStore? AnimationStore { get; set; }
        /// <summary>Фаза анимации.</summary>
        public AnimationPhase AnimationPhase { get; set; }
        /// <summary>
        /// Готовый контекст анимации; если задан, используется вместо времени и хранилища.
        /// </summary>
        public SceneItemRenderContext? AnimationContext { get; set; }
        /// <summary>
        /// Готовит кадр элементов под блокировкой рендера.
        /// </summary>
        public void PrepareFrame(
            IReadOnlyList<SceneElement> elements,
            ElementProviderFactory providerFactory,
            Size canvasSize,
            SKColor bgColor,
            IReadOnlyList<SceneElement>? pinnedElements = null)
        {
            lock (_renderGate)
            {
                ObjectDisposedException.ThrowIf(_retired, this);
                PrepareFrameCore(elements, providerFactory, canvasSize, bgColor, pinnedElements);
            }
        }

        /// <summary>
        /// The order matters: the animation context is fixed first, then deferred releases run,
        /// then elements are captured into _buildFrames, then the caches are trimmed, and the list
        /// is published last.
        /// </summary>
        private void PrepareFrameCore(
            IReadOnlyList<SceneElement> elements,
            ElementProviderFactory providerFactory,
            Size canvasSize,
            SKColor bgColor,
            IReadOnlyList<SceneElement>? pinnedElements)
        {
            // An explicit AnimationContext wins. Otherwise the context is built from the time
            // source (zero time when there is none), the store and the phase, and all capture
            // helpers in this frame read it.
            _frameAnimationContext = AnimationContext ?? new SceneItemRenderContext(
                AnimationTimeSource?.CurrentTime ?? TimeSpan.Zero,
                AnimationStore,
                AnimationPhase);

            // Ресурсы, отложенные циклом ранее, освобождаются, а текущая очередь становится следующей.
            // Пока ожидается снимок перехода, освобождение откладывается.
            if (_snapshotFrames is null)
            {
                // Releases what was queued two PrepareFrame calls ago, then swaps the queues so
                // that this frame's pending items become ready for the next call.
                for (int i = 0; i < _disposeReady.Count; i++) _disposeReady[i]?.Dispose();
                _disposeReady.Clear();
                for (int i = 0; i < _rendererDisposeReady.Count; i++) _rendererDisposeReady[i]?.Dispose();
                _rendererDisposeReady.Clear();
                (_disposeReady, _disposePending) = (_disposePending, _disposeReady);
                (_rendererDisposeReady, _rendererDisposePending) = (_rendererDisposePending, _rendererDisposeReady);
            }

            // The build list may still hold records from a previous rotation through the slots.
            _buildFrames.Clear();
            _bounds = new Rect(canvasSize);
            _bgColor = bgColor;

            var alive = _aliveSet;
            alive.Clear();

            // In overlay-only mode no elements are captured, so the alive set stays empty and the
            // cache-eviction checks below can trim the caches down.
            if (OverlayOnlyMode)
            {
                if (!_overlayOnlyLogged) { _overlayOnlyLogged = true; }
            }
            else
            {
                _sortedElements.Clear();
                // Pinned elements are appended after the regular ones, so on equal LayerHint and
                // ZIndex they draw later, on top.
                for (int i = 0; i < elements.Count; i++) _sortedElements.Add(elements[i]);
                if (pinnedElements is not null)
                    for (int i = 0; i < pinnedElements.Count; i++) _sortedElements.Add(pinnedElements[i]);
                // Stable insertion sort by LayerHint, then ZIndex; the <= keeps ties in their
                // input order. Example with (1,0), a(0,5), b(0,5): a moves ahead of (1,0), then b
                // stops behind a, giving a, b, (1,0).
                for (int i = 1; i < _sortedElements.Count; i++)
                {
                    var key = _sortedElements[i];
                    var j = i - 1;
                    while (j >= 0)
                    {
                        var cand = _sortedElements[j];
                        if (cand.LayerHint < key.LayerHint
                            || (cand.LayerHint == key.LayerHint && cand.ZIndex <= key.ZIndex))
                            break;
                        _sortedElements[j + 1] = cand;
                        j--;
                    }
                    _sortedElements[j + 1] = key;
                }

                for (int i = 0; i < _sortedElements.Count; i++)
                    CaptureElement(_sortedElements[i], providerFactory, alive);
            }

            // The caches are scanned only once they hold more than four entries beyond the live
            // count. For example, with 10 live elements a cache of 14 is left alone, while 15
            // triggers eviction.
            if (_imageCache.Count > alive.Count + 4) EvictStaleImageCache(alive);
            if (_rendererCache.Count > alive.Count + 4) EvictStaleRendererCache(alive);
            if (_foregroundCache.Count > alive.Count + 4) EvictStaleForegroundCache(alive);

            // Publishes the finished list atomically, then moves the build target to the next of
            // the three slots and clears it.
            Interlocked.Exchange(ref _renderFrames, _buildFrames);
            _buildSlot = (_buildSlot + 1) % _frameSlots.Length;
            _buildFrames = _frameSlots[_buildSlot];
            _buildFrames.Clear();
        }

        private void CaptureElement(
            SceneElement element, ElementProviderFactory factory,
            HashSet<SceneElement> alive)
        {
            // Hidden or fully transparent elements get no frame and are not marked alive, so their
            // cache entries become eligible for eviction.
            if (!element.EffectiveIsVisible || element.Opacity <= 0f) return;
            // The scene element being edited is left out, so its child scene is not drawn
            // underneath the editor.
            if (ReferenceEquals(element, EditingElement) && element.Type == ElementType.Scene) return;

            // Add fails for an element already captured this frame, so an element present in both
            // the regular and the pinned lists draws once, at its first sorted position.
            if (!alive.Add(element)) return;
            // Remembers where this element's base frame will land, so CaptureForeground can attach
            // to it or add a frame in its place.
            int firstFrame = _buildFrames.Count;

            if (ElementTypeRegistry.Instance.IsCanvasRendered(element.Type))
                CaptureCanvasElement(element);
            else
                CaptureBitmapElement(element, factory);

            if ((element.Type is ElementType.Media or ElementType.Capture)
                && element.Properties is MediaProperties media)
                CaptureForeground(element, media, firstFrame);
        }

        /// <param name="firstFrame">Число кадров до захвата элемента; кадр с этим индексом дополняется передним планом.</param>
        private void CaptureForeground(SceneElement element, MediaProperties media, int firstFrame)
        {
            // Without authored content, any cached foreground is dropped and its renderer is
            // queued for deferred release.
            if (!MediaForegroundRenderer.HasAuthoredContent(element.Type, media))
            {
                if (_foregroundCache.Remove(element, out var stale)) _rendererDisposePending.Add(stale.Renderer);
                return;
            }
            var key = new ForegroundInputKey(
                element.Bounds, media.HideOverlay, media.ShowName, media.ShowSoundIcon, media.SourceName);
            var source = element.MediaSource as IMediaPlaybackSnapshotProvider;
            // A new snapshot is built when there is no cache entry, when the inputs key changed,
            // or when the media source is a different object.
            if (!_foregroundCache.TryGetValue(element, out var capture)
                || capture.Key != key || !ReferenceEquals(capture.Source, source))
            {
                var cacheElement = element.CreateRenderSnapshot(media.CreateRenderSnapshot());
                // The renderer is kept when only the key changed. A different source gets a new
                // renderer, and the old one is queued for release.
                var renderer = capture is not null && ReferenceEquals(capture.Source, source)
                    ? capture.Renderer
                    : new MediaForegroundRenderer(cacheElement, source!);
                if (capture is not null && !ReferenceEquals(capture.Source, source))
                    _rendererDisposePending.Add(capture.Renderer);
                capture = new ForegroundCapture(source!, renderer, key, cacheElement);
                _foregroundCache[element] = capture;
            }

            ElementFrame frame;
            // When the base capture produced a frame (for example, a bitmap was available), the
            // foreground is attached to it. Otherwise a Canvas frame with no CanvasRenderer is
            // added, so only the foreground is drawn.
            if (_buildFrames.Count > firstFrame)
            {
                frame = _buildFrames[firstFrame];
            }
            else
            {
                // Builds the same rotated, animated geometry that the base capture paths compute,
                // so the foreground sits where the element would be.
                var rotation = AnimatedValueResolver.GetRotation(element.Id, element.Rotation, _frameAnimationContext);
                var bounds = ElementTransformGeometry.CenteredRotationBounds(
                    AnimatedValueResolver.GetBounds(
                        element.Id, element.Bounds, rotation, new Size2D(_bounds.Width, _bounds.Height),
                        _frameAnimationContext),
                    element.Pivot, rotation);
                frame = new ElementFrame
                {
                    Kind = FrameKind.Canvas,
                    ClipBounds = bounds,
                    Clips = element.Clips,
                    AnimationClip = AnimatedValueResolver.GetClip(element.Id, _frameAnimationContext),
                    Opacity = AnimatedValueResolver.GetById(element.Id, "Opacity", element.Opacity, _frameAnimationContext),
                    Rotation = rotation,
                    RotCX = (float)bounds.Center.X,
                    RotCY = (float)bounds.Center.Y
                };
            }
            frame.ForegroundRenderer = capture.Renderer;
            frame.ForegroundInput = capture.Input;
            // The foreground draws in authored element units and is scaled to the visual size. For
            // example, animated width 200 over authored width 100 gives 2. A zero authored size
            // gives 0, which collapses the drawing.
            frame.ForegroundScaleX = element.Bounds.Width > 0
                ? (float)(frame.ClipBounds.Width / element.Bounds.Width) : 0f;
            frame.ForegroundScaleY = element.Bounds.Height > 0
                ? (float)(frame.ClipBounds.Height / element.Bounds.Height) : 0f;

            if (_buildFrames.Count > firstFrame) _buildFrames[firstFrame] = frame;
            else _buildFrames.Add(frame);
        }

        /// <summary>
        /// Drops foreground entries for elements not captured this frame and queues their renderers
        /// for deferred release.
        /// </summary>
        private void EvictStaleForegroundCache(HashSet<SceneElement> alive)
        {
            _evictionList.Clear();
            foreach (var key in _foregroundCache.Keys)
                if (!alive.Contains(key)) _evictionList.Add(key);
            foreach (var key in _evictionList)
                if (_foregroundCache.Remove(key, out var capture))
                    _rendererDisposePending.Add(capture.Renderer);
        }

        private void CaptureCanvasElement(SceneElement element)
        {
            // The renderer is created on first sight of the element and then reused until the
            // element is evicted.
            if (!_rendererCache.TryGetValue(element, out var renderer))
            {
                renderer = ElementTypeRegistry.Instance.CreateCanvasRenderer(element);
                _rendererCache[element] = renderer;
            }

            var b = element.Bounds;
            float Op = (float)element.Opacity;
            // Rotation is resolved from the animation context even without a schedule; opacity and
            // bounds are animated only when a schedule exists.
            var effectiveRotation = AnimatedValueResolver.GetRotation(
                element.Id, element.Rotation, _frameAnimationContext);
            var renderBounds = new Rect2D(b.X, b.Y, b.Width, b.Height);
            if (_frameAnimationContext.Schedule is not null)
            {
                Op = AnimatedValueResolver.GetById(
                    element.Id, "Opacity", (float)element.Opacity, _frameAnimationContext);
                renderBounds = AnimatedValueResolver.GetBounds(
                    element.Id, b, effectiveRotation, new Size2D(_bounds.Width, _bounds.Height),
                    _frameAnimationContext);
            }
            // The returned rectangle's corner is the origin that the renderer is translated to;
            // renderBounds keeps the unshifted size.
            var rotatedBounds = ElementTransformGeometry.CenteredRotationBounds(
                renderBounds, element.Pivot, effectiveRotation);
            double dx = rotatedBounds.X;
            double dy = rotatedBounds.Y;
            // Scale is animated size over authored size. The 0.0001 guard avoids dividing by a
            // near-zero width or height and falls back to 1.
            float scaleX = b.Width > 0.0001 ? (float)(renderBounds.Width / b.Width) : 1f;
            float scaleY = b.Height > 0.0001 ? (float)(renderBounds.Height / b.Height) : 1f;

            _buildFrames.Add(new ElementFrame
            {
                Kind = FrameKind.Canvas,
                Clips = element.Clips,
                AnimationClip = AnimatedValueResolver.GetClip(element.Id, _frameAnimationContext),
                ClipBounds = new Rect2D(dx, dy, renderBounds.Width, renderBounds.Height),
                CanvasRenderer = renderer,
                StrokeOffsetX = renderer is StrokeCanvasRenderer ? (float)b.X : float.NaN,
                StrokeOffsetY = renderer is StrokeCanvasRenderer ? (float)b.Y : float.NaN,
                Opacity = Op,
                TranslateX = (float)dx, TranslateY = (float)dy,
                ScaleX = scaleX, ScaleY = scaleY,
                Rotation = effectiveRotation,
                RotCX = (float)(dx + renderBounds.Width / 2),
                RotCY = (float)(dy + renderBounds.Height / 2),
                SuppressedCalloutAnchor = ReferenceEquals(element, EditingElement) && element.Type is ElementType.GeometricCallout or ElementType.ExtractionCallout
                    ? EditingCalloutAnchor
                    : GeometricCalloutAnchor.None
            });
        }

        /// <summary>
        /// Resolves geometry first, then uses the cached image if its version matches the provider;
        /// otherwise it leases the provider's preview frame, wraps it as an SKImage and caches it
        /// with the lease's version.
        /// </summary>
        private void CaptureBitmapElement(SceneElement element, ElementProviderFactory factory)
        {
            var lease = default(FrameReadLease);
            var provider = factory.GetProvider(element);
            var b = element.Bounds;
            // Element rotation plus camera rotation, wrapped by the remainder operator, which
            // keeps the sign. For example, 300 + 90 = 390 gives 30, and -450 gives -90.
            float cy = (float)((element.Rotation + ((element.Properties as CameraProperties)?.Rotation ?? 0.0)) % 360.0);

            double dx = b.X;
            double dy = b.Y;
            double dw = b.Width;
            double dh = b.Height;
            float opAnim = (float)element.Opacity;
            float rAnim = AnimatedValueResolver.GetRotation(element.Id, cy, _frameAnimationContext);

            if (_frameAnimationContext.Schedule is not null)
            {
                opAnim = AnimatedValueResolver.GetById(
                    element.Id, "Opacity", (float)element.Opacity, _frameAnimationContext);
                var visualBounds = AnimatedValueResolver.GetBounds(
                    element.Id, b, rAnim,
                    new Size2D(_bounds.Width, _bounds.Height), _frameAnimationContext);
                dx = visualBounds.X; dy = visualBounds.Y;
                dw = visualBounds.Width; dh = visualBounds.Height;
            }
            var visuallyRotatedBounds = ElementTransformGeometry.CenteredRotationBounds(
                new Rect2D(dx, dy, dw, dh), element.Pivot, rAnim);
            dx = visuallyRotatedBounds.X;
            dy = visuallyRotatedBounds.Y;

            // A zero or negative visual size is checked before the provider, so such elements get
            // no frame and no placeholder.
            if (dw <= 0 || dh <= 0) return;

            if (provider is null)
            {
                // Only WebRTC sources without a provider get an idle placeholder; other
                // provider-less elements are skipped for this frame.
                if (element.Type == ElementType.WebRTCSource)
                    CaptureWebRtcIdlePlaceholder(element, dx, dy, dw, dh, opAnim, rAnim);
                return;
            }

            // Stretch mode comes from the first matching properties type. MediaProperties count
            // only for Media elements, and -1 means the image fills the element rectangle
            // unfitted.
            int stretchMode = element.Properties is MediaProperties mediaProperties 
                && element.Type == ElementType.Media ? mediaProperties.Stretch :
                element.Properties is NdiSourceProperties ndiProperties ? ndiProperties.Stretch :
                element.Properties is WebRtcSourceProperties webRtcProperties ? webRtcProperties.Stretch :
                element.Properties is ScreenCaptureProperties captureProperties ? captureProperties.Stretch :
                element.Properties is CameraProperties cameraProperties ? cameraProperties.Stretch : -1;
            long ver = provider.FrameVersion;
            // Only camera elements use the camera-aware content rectangle in GetBitmapDestRect.
            float? cameraRotationDegrees = element.Properties is CameraProperties ? cy : null;
            var dest = GetBitmapDestRect(dx, dy, dw, dh, 1, 1, 1, cameraRotationDegrees);

            // On a version match the image is reused without leasing the provider, and only its
            // destination is recomputed for the current geometry.
            if (_imageCache.TryGetValue(element, out var cached) && cached.Version == ver)
            {
                var cachedDest = GetBitmapDestRect(
                    dx, dy, dw, dh, cached.Image.Width, cached.Image.Height, stretchMode,
                    cameraRotationDegrees);
                _buildFrames.Add(new ElementFrame
                {
                    Kind = FrameKind.Bitmap,
                    Clips = element.Clips,
                    AnimationClip = AnimatedValueResolver.GetClip(element.Id, _frameAnimationContext),
                    ClipBounds = new Rect2D(dx, dy, dw, dh),
                    Image = cached.Image,
                    Dest = cachedDest,
                    ClipToElementBounds = stretchMode == 3,
                    ElementBounds = dest,
                    Opacity = opAnim,
                    Rotation = rAnim,
                    RotCX = cachedDest.MidX, RotCY = cachedDest.MidY
                });
                return;
            }

            // If no preview read can be taken, the element draws nothing this frame, and its cache
            // entry stays as it was.
            if (!provider.TryAcquirePreviewRead(out lease))
                return;

            try
            {
                var frame = lease.Frame;
                if (!frame.IsValid) return;

                var bitmapDest = GetBitmapDestRect(
                    dx, dy, dw, dh, frame.Width, frame.Height, stretchMode, cameraRotationDegrees);
                if (cached.Image is not null) _disposePending.Add(cached.Image);

                SKImage? skImage = null;
                if (frame.Bitmap is not null && !frame.Bitmap.IsNull)
                {
                    skImage = SKImage.FromBitmap(frame.Bitmap);
                }
                else if (frame.Format == FrameFormat.Bgra8888 && frame.DataPointer != IntPtr.Zero)
                {
                    // Camera frames and frames marked with straight alpha are described as
                    // unpremultiplied; all others as premultiplied.
                    var alpha = element.Type == ElementType.Camera
                                || frame.SurfaceDescriptor.AlphaMode == VideoAlphaMode.Straight
                        ? SKAlphaType.Unpremul : SKAlphaType.Premul;
                    // The pixels are copied out of the leased buffer, so the image stays valid
                    // after the lease is released in the finally block.
                    skImage = SKImage.FromPixelCopy(
                        new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, alpha),
                        frame.DataPointer, frame.Stride);
                }
                if (skImage is null) return;
                // The version stored is the one read through the lease and is compared with the
                // provider's FrameVersion on later frames.
                _imageCache[element] = new CachedImage { Image = skImage, Version = lease.FrameVersion };

                _buildFrames.Add(new ElementFrame
                {
                    Kind = FrameKind.Bitmap,
                    Clips = element.Clips,
                    AnimationClip = AnimatedValueResolver.GetClip(element.Id, _frameAnimationContext),
                    ClipBounds = new Rect2D(dx, dy, dw, dh),
                    Image = skImage,
                    Dest = bitmapDest,
                    ClipToElementBounds = stretchMode == 3,
                    ElementBounds = dest,
                    Opacity = opAnim,
                    Rotation = rAnim,
                    RotCX = bitmapDest.MidX, RotCY = bitmapDest.MidY
                });
            }
            finally
            {
                // The lease is released on every path after it was acquired, including the early
                // returns.
                lease.Dispose();
            }
        }

        private void CaptureWebRtcIdlePlaceholder(
            SceneElement element, double x, double y, double width, double height, float opacity, float rotation)
        {
            // Scales the placeholder so its longer side is 1024 pixels. For example, 400×300 gives
            // 1024×768, and so does 800×600.
            double scale = 1024d / Math.Max(width, height);
            int frameWidth = Math.Max(1, (int)Math.Round(width * scale));
            int frameHeight = Math.Max(1, (int)Math.Round(height * scale));
            // Packs the placeholder's pixel size into the version. A new placeholder is built only
            // when that rounded size changes, not on every resize with the same aspect.
            long version = ((long)frameWidth << 32) | (uint)frameHeight;

            if (!_imageCache.TryGetValue(element, out var cached) || cached.Version != version)
            {
                var frame = WebRtcQrPlaceholder.CreateIdle(width, height);
                var image = SKImage.FromPixelCopy(
                    new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul), frame.Pixels);
                // The replaced placeholder image is queued for deferred release, not released at
                // once.
                if (cached.Image is not null) _disposePending.Add(cached.Image);
                cached = new CachedImage { Image = image, Version = version };
                _imageCache[element] = cached;
            }

            var dest = new SKRect((float)x, (float)y, (float)(x + width), (float)(y + height));
            _buildFrames.Add(new ElementFrame
            {
                Kind = FrameKind.Bitmap,
                Clips = element.Clips,
                AnimationClip = AnimatedValueResolver.GetClip(element.Id, _frameAnimationContext),
                ClipBounds = new Rect2D(x, y, width, height),
                Image = cached.Image,
                Dest = dest,
                Opacity = opacity,
                Rotation = rotation,
                RotCX = dest.MidX, RotCY = dest.MidY
            });
        }

        /// <summary>
        /// A non-negative stretch mode with a known frame size fits the frame into the rectangle
        /// through MediaStretch. Camera frames use the rotation-aware variant, and anything else
        /// returns the rectangle unchanged.
        /// </summary>
        private static SKRect GetBitmapDestRect(
            double x, double y, double width, double height,
            int frameWidth, int frameHeight, int stretchMode,
            float? cameraRotation = null)
        {
            if (stretchMode >= 0 && frameWidth > 0 && frameHeight > 0)
            {
                var (dx, dy, renderWidth, renderHeight) = cameraRotation is { } persistedCameraRotation
                    ? MediaStretch.ComputeCameraContentRect(
                        x, y, width, height, frameWidth, frameHeight, stretchMode, persistedCameraRotation)
                    : MediaStretch.ComputeContentRect(
                        x, y, width, height, frameWidth, frameHeight, stretchMode);
                return new SKRect((float)dx, (float)dy, (float)(dx + renderWidth), (float)(dy + renderHeight));
            }

            return new SKRect((float)x, (float)y, (float)(x + width), (float)(y + height));
        }

        /// <summary>
        /// Collects keys first, then removes them, because a dictionary cannot be changed while its
        /// keys are being enumerated.
        /// </summary>
        private void EvictStaleImageCache(HashSet<SceneElement> alive)
        {
            _evictionList.Clear();
            foreach (var key in _imageCache.Keys) if (!alive.Contains(key)) _evictionList.Add(key);
            foreach (var key in _evictionList)
                if (_imageCache.Remove(key, out var cached) && cached.Image is not null)
                    _disposePending.Add(cached.Image);
        }

        private void EvictStaleRendererCache(HashSet<SceneElement> alive)
        {
            _evictionList.Clear();
            foreach (var key in _rendererCache.Keys) if (!alive.Contains(key)) _evictionList.Add(key);
            foreach (var key in _evictionList)
                if (_rendererCache.Remove(key, out var renderer)) _rendererDisposePending.Add(renderer);
        }

        // --- ICustomDrawOperation ---

        public void Render(ImmediateDrawingContext context)
        {
            // After DisposeAll the paints and caches are released, so the _retired check prevents
            // any drawing with them.
            lock (_renderGate)
                if (!_retired) RenderCore(context);
        }

        private void RenderCore(ImmediateDrawingContext context)
        {
            if (OverlayOnlyMode) { return; }

            // Without Avalonia's SkiaSharp lease feature there is no SKCanvas, and nothing is
            // drawn.
            var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (leaseFeature is null) return;

            using var lease = leaseFeature.Lease();
            var canvas = lease.SkCanvas;
            // Every clip and transform set below is undone by the final RestoreToCount, even when
            // a draw throws.
            int frameSave = canvas.Save();
            try
            {
            // Limits all drawing to the operation's bounds; the fill below is skipped for a fully
            // transparent background.
            canvas.ClipRect(SKRect.Create((float)_bounds.Width, (float)_bounds.Height), SKClipOperation.Intersect);
            if (_bgColor.Alpha > 0)
            {
                _bgPaint.Color = _bgColor;
                canvas.DrawRect(0, 0, (float)_bounds.Width, (float)_bounds.Height, _bgPaint);
            }

            // -- Переходы --
            var pt = Interlocked.Exchange(ref _pendingTransition, null);
            // A pending transition is consumed here: the outgoing scene is drawn into an offscreen
            // surface of at least 1×1 pixels, using the frames copied at StartTransition when
            // present, or else the current frames.
            if (pt is not null)
            {
                int sw = (int)_bounds.Width;
                int sh = (int)_bounds.Height;
                using (var snapSurface = SKSurface.Create(new SKImageInfo(
                    Math.Max(1, sw), Math.Max(1, sh),
                    SKColorType.Bgra8888, SKAlphaType.Premul)))
                {
                    if (snapSurface is not null)
                    {
                        var snapCanvas = snapSurface.Canvas;
                        var snapBg = _snapshotFrames is not null ? _snapshotBgColor : _bgColor;
                        if (snapBg.Alpha > 0) { _bgPaint.Color = snapBg; snapCanvas.DrawRect(0, 0, sw, sh, _bgPaint); }
                        if (_snapshotFrames is not null) RenderFrameList(snapCanvas, _snapshotFrames);
                        else RenderCurrentFrames(snapCanvas);
                        snapSurface.Flush();
                        // The new snapshot is stored before the old one is released, so
                        // _transitionSnapshot never points at a released image.
                        var previousSnapshot = _transitionSnapshot;
                        _transitionSnapshot = snapSurface.Snapshot();
                        previousSnapshot?.Dispose();
                    }
                    // Activates the transition and clears the copied frames, which allows deferred
                    // releases to run again on the next PrepareFrame.
                    ReplaceActiveTransition(pt);
                    _snapshotFrames = null;
                }
            }

            // -- Активный переход --
            var activeTransition = _transition;
            var transSnapshot = _transitionSnapshot;
            // While the transition runs, it draws the old side from the snapshot and the new side
            // through RenderCurrentFrames, and the normal draw is skipped.
            if (activeTransition is not null && transSnapshot is not null
                && !activeTransition.IsComplete)
            {
                int tw = (int)_bounds.Width, th = (int)_bounds.Height;
                var fullRect = new SKRect(0, 0, tw, th);
                activeTransition.Render(
                    canvas, tw, th,
                    oldCanvas => oldCanvas.DrawImage(transSnapshot, fullRect),
                    RenderCurrentFrames,
                    null);
                return;
            }

            // A finished transition is cleared and released together with its snapshot, and this
            // same call then draws the current frame normally.
            if (activeTransition is not null && activeTransition.IsComplete)
            {
                _transition = null;
                Interlocked.Exchange(ref _transitionSnapshot, null)?.Dispose();
                activeTransition.Dispose();
            }

                // -- Текущий кадр --
                RenderCurrentFrames(canvas);
            }
            finally
            {
                canvas.RestoreToCount(frameSave);
            }
        }

        private void RenderCurrentFrames(SKCanvas canvas)
        {
            // Volatile read of the list most recently published by PrepareFrame.
            var frames = Volatile.Read(ref _renderFrames);

            RenderFrameList(canvas, frames);
        }

        private void RenderFrameList(SKCanvas canvas, List<ElementFrame> frames)
        {
            // Animation was already resolved at capture time, so rendering uses a context without
            // animation.
            var animationContext = SceneItemRenderContext.NoAnimation;
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];

                // Every save made for this frame (clip, opacity layer) is undone by the
                // RestoreToCount in the finally block.
                int frameSave = canvas.SaveCount;
                try
                {
                var foreground = f.ForegroundRenderer;
                var foregroundContext = animationContext with
                    {
                        CommittedElement = f.ForegroundInput
                    };
                if (foreground is not null)
                {
                    // The foreground's layout is updated with the element snapshot; a foreground
                    // with nothing visible is then dropped for this frame.
                    foreground.UpdateLayout(foregroundContext);
                    if (!foreground.HasVisibleContent) foreground = null;
                }

                var liveClips = f.Clips ?? ElementClipChain.Empty;
                // A clip save is made only when there are static clips or an active animated clip,
                // and the clip is rotated with the element.
                if (!liveClips.IsEmpty || f.AnimationClip.IsActive)
                {
                    canvas.Save();
                    _clipGeometry.ApplyRotated(
                        canvas, f.Clips ?? ElementClipChain.Empty,
                        f.ClipBounds, f.Rotation, f.AnimationClip);
                }

                // With a foreground, opacity is applied once to a layer holding both the base and
                // the foreground, and the frame's own opacity is set to 1. For example, 0.5 gives
                // a layer alpha of 127.
                if (foreground is not null && f.Opacity < 1)
                {
                    _opacityPaint.Color = SKColors.White.WithAlpha(
                        (byte)Math.Clamp((int)(f.Opacity * 255), 0, 255));
                    canvas.SaveLayer(_opacityPaint);
                    f.Opacity = 1;
                }

                switch (f.Kind)
                {
                    case FrameKind.Bitmap:
                        RenderBitmap(canvas, ref f);
                        break;
                    case FrameKind.Canvas:
                        try
                        {
                            // A failing canvas renderer skips only this element; the frame loop
                            // continues with the next record.
                            RenderCanvas(canvas, ref f, animationContext);
                        }
                        catch (Exception ex)
                        {
                            long now = Environment.TickCount64;
                            // Throttles warnings to one every 5000 ms of Environment.TickCount64,
                            // so a renderer failing on every frame does not flood the log.
                            if (now - _lastCanvasRenderErrorLog > 5000)
                            {
                                _lastCanvasRenderErrorLog = now;
                                DiagnosticsLogger.Warn(
                                    "Render", $"Рендер элемента пропущен: {ex.GetType().Name}: {ex.Message}");
                            }
                        }
                        break;
                }

                if (foreground is not null)
                {
                    int foregroundSave = canvas.Save();
                    try
                    {
                        // Places the foreground in the element's local space: rotate about the
                        // visual centre, move to the visual origin, then scale from authored to
                        // visual size.
                        if (f.Rotation != 0)
                            canvas.RotateDegrees(f.Rotation,
                                (float)f.ClipBounds.Center.X, (float)f.ClipBounds.Center.Y);
                        canvas.Translate((float)f.ClipBounds.X, (float)f.ClipBounds.Y);
                        canvas.Scale(f.ForegroundScaleX, f.ForegroundScaleY);
                        foreground.DrawOnCanvas(canvas, f.Opacity, foregroundContext);
                    }
                    finally { canvas.RestoreToCount(foregroundSave); }
                }
                }
                finally
                {
                    canvas.RestoreToCount(frameSave);
                }
            }
        }

        private void RenderBitmap(SKCanvas canvas, ref ElementFrame f)
        {
            // Skips images that are missing or whose native handle is zero.
            if (f.Image is null || f.Image.Handle == IntPtr.Zero) return;

            // A save is made only when rotation or element clipping is needed; otherwise
            // RestoreToCount at the current count changes nothing.
            int frameSave = f.Rotation != 0 || f.ClipToElementBounds ? canvas.Save() : canvas.SaveCount;
            try
            {
                if (f.Rotation != 0) canvas.RotateDegrees(f.Rotation, f.RotCX, f.RotCY);
                if (f.ClipToElementBounds) canvas.ClipRect(f.ElementBounds, SKClipOperation.Intersect);

                if (f.Opacity < 1f)
                {
                    // The alpha truncates, so 0.5 opacity gives 127; opacity of 1 or more uses the
                    // draw without a paint.
                    _opacityPaint.Color = new SKColor(255, 255, 255, (byte)(f.Opacity * 255));
                    canvas.DrawImage(f.Image, f.Dest, _liveSampling, _opacityPaint);
                }
                else
                {
                    canvas.DrawImage(f.Image, f.Dest, _liveSampling);
                }
            }
            finally { canvas.RestoreToCount(frameSave); }
        }

        private static void RenderCanvas(SKCanvas canvas, ref ElementFrame f,
            SceneItemRenderContext animationContext)
        {
            if (f.CanvasRenderer is null) return;
            // Stroke renderers skip UpdateLayout and are placed through the offsets passed to
            // their draw call.
            if (f.CanvasRenderer is not StrokeCanvasRenderer)
                f.CanvasRenderer.UpdateLayout(animationContext);

            int frameSave = canvas.Save();
            try
            {
                // The transform order is rotate about the pivot, then translate to the frame
                // origin, then scale, so renderers draw in authored local coordinates.
                if (f.Rotation != 0)
                    canvas.RotateDegrees(f.Rotation, f.RotCX, f.RotCY);
                canvas.Translate(f.TranslateX, f.TranslateY);
                if (f.ScaleX != 1f || f.ScaleY != 1f)
                    canvas.Scale(f.ScaleX, f.ScaleY);

                if (f.CanvasRenderer is StrokeCanvasRenderer sr)
                    sr.DrawOnCanvas(canvas, f.Opacity, f.StrokeOffsetX, f.StrokeOffsetY, animationContext);
                else if (f.SuppressedCalloutAnchor != GeometricCalloutAnchor.None
                    && f.CanvasRenderer is GeometricCanvasRenderer geometric)
                    geometric.DrawOnCanvas(
                        canvas, f.Opacity, f.SuppressedCalloutAnchor, animationContext);
                else
                {
                    f.CanvasRenderer.DrawOnCanvas(canvas, f.Opacity, animationContext);
                }
            }
            finally { canvas.RestoreToCount(frameSave); }
        }

        /// <summary>
        /// Never reports equality with another operation, so each new operation is not treated as a
        /// duplicate of a previous one.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
        public bool HitTest(Point p) => _bounds.Contains(p);

        /// <summary>
        /// Acts only after DisposeAll has set _retired, and only once; a plain Dispose before
        /// retirement leaves every resource in place.
        /// </summary>
        public void Dispose()
        {
            lock (_renderGate)
            {
                if (!_retired || _resourcesDisposed) return;
                _resourcesDisposed = true;
                DisposeAllCore();
            }
        }

        /// <summary>
        /// Marks the operation retired and then releases all resources through Dispose while still
        /// holding the lock.
        /// </summary>
        public void DisposeAll()
        {
            lock (_renderGate)
            {
                if (_retired) return;
                _retired = true;
                Dispose();
            }
        }

        /// <summary>
        /// Releases the resources whose frames have already been superseded, as the next
        /// PrepareFrame would. Nothing is released while a transition snapshot still refers to them.
        /// </summary>
        public void DrainDeferredResources()
        {
            lock (_renderGate)
            {
                // Releases only the ready queues; pending items stay for the next PrepareFrame.
                // Nothing is released after retirement or while transition frames are still held.
                if (_retired || _snapshotFrames is not null) return;
                for (int i = 0; i < _disposeReady.Count; i++) _disposeReady[i]?.Dispose();
                _disposeReady.Clear();
                for (int i = 0; i < _rendererDisposeReady.Count; i++) _rendererDisposeReady[i]?.Dispose();
                _rendererDisposeReady.Clear();
            }
        }

        /// <summary>
        /// Reassigning the same transition instance does not release it; any other previous
        /// transition is released.
        /// </summary>
        private void ReplaceActiveTransition(ISceneTransition replacement)
        {
            var current = _transition;
            _transition = replacement;
            if (!ReferenceEquals(current, replacement)) current?.Dispose();
        }

        private void DisposeAllCore()
        {
            // Releases every cached image and renderer, both deferred queues in each stage, the
            // paints and any active or pending transition, and leaves the lists empty.
            foreach (var entry in _imageCache.Values) entry.Image?.Dispose();
            _imageCache.Clear();

            foreach (var r in _rendererCache.Values) r.Dispose();
            _rendererCache.Clear();
            foreach (var r in _foregroundCache.Values) r.Renderer.Dispose();
            _foregroundCache.Clear();

            for (int i = 0; i < _disposePending.Count; i++) _disposePending[i]?.Dispose();
            _disposePending.Clear();
            for (int i = 0; i < _disposeReady.Count; i++) _disposeReady[i]?.Dispose();
            _disposeReady.Clear();
            for (int i = 0; i < _rendererDisposePending.Count; i++) _rendererDisposePending[i]?.Dispose();
            _rendererDisposePending.Clear();
            for (int i = 0; i < _rendererDisposeReady.Count; i++) _rendererDisposeReady[i]?.Dispose();
            _rendererDisposeReady.Clear();

            _buildFrames.Clear();
            _renderFrames.Clear();

            // The paints and clip cache are released here, so the _retired flag keeps Render from
            // running afterwards.
            _bgPaint.Dispose();
            _clipGeometry.Dispose();
            _opacityPaint.Dispose();
            _transition?.Dispose();
            _transition = null;
            _transitionSnapshot?.Dispose();
            _transitionSnapshot = null;
            Interlocked.Exchange(ref _pendingTransition, null)?.Dispose();
            // Clears the copied transition frames, which only reference resources already released
            // above.
            _snapshotFrames = null;
        }
    }
}
