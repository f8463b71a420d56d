/*
 * Runs a one-shot eyedropper session over a scene view. The pointer position is mapped through the
 * camera element's animated bounds, rotation and stretch to a pixel of the bound camera source's
 * current frame. That pixel goes through the element's colour correction, and the result is shown
 * in a magnifier. PickColorAsync starts the session on the UI thread and awaits a
 * TaskCompletionSource, which a click, Escape, window close, detachment, a failed refresh or a
 * newer session completes. When no CPU pixel is available, one background worker reads the newest
 * queued request on the GPU path and applies it on the UI thread; a click that cannot be sampled
 * yet stays pending until a frame arrival or GPU result at that same position.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.CameraSources;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Controls
{
    /// <summary>
    /// 摄像头取色器覆盖层 - 参考 OBS 的吸管工具实现
    /// 功能：摄像头源像素取色、放大镜预览、颜色值显示
    /// </summary>
    public partial class ColorPickerOverlay : UserControl
    {
        /// <summary>
        /// Z index the overlay assigns to itself in Initialize; internal so other code in the
        /// assembly can use the same value.
        /// </summary>
        internal const int OverlayZIndex = 30;

        /// <summary>
        /// Completed once with the picked colour or null; RunContinuationsAsynchronously keeps the
        /// awaiting continuation from running inline inside whichever handler completes it.
        /// </summary>
        private TaskCompletionSource<Color?>? _taskCompletionSource;

        private Border _magnifier = null!;
        private TextBlock _colorDisplay = null!;
        private TextBlock _hintDisplay = null!;
        private Rectangle _colorPreview = null!;

        private Color? _currentColor;
        private Point _currentPosition;
        /// <summary>
        /// Throttle stamps: hover CPU sampling runs at most every 33 ms (OnPointerMoved), hover GPU
        /// requests at most every 100 ms (QueueGpuSample).
        /// </summary>
        private long _lastSampleTimestamp;
        private long _lastGpuSampleTimestamp;
        /// <summary>
        /// Used as the swatch's Fill, so setting its Color repaints the preview without replacing
        /// the brush.
        /// </summary>
        private readonly SolidColorBrush _previewBrush = new(Colors.Transparent);
        private readonly CpuReadbackDemandBinding _cpuDemand = new();
        /// <summary>
        /// Optional overrides: when set, sources are resolved and GPU pixels read through these
        /// delegates instead of the service lookup and SampleGpuPixel.
        /// </summary>
        private Func<string, SharedCameraSource?>? _sourceResolver;
        private Func<SharedCameraSource, int, int, SkiaSharp.SKColor?>? _gpuPixelSampler;
        // 当前附着的源（与 _cameraElement 配对）；RefreshCameraSource/SetCameraSource 维护。
        private SharedCameraSource? _cameraSource;
        /// <summary>
        /// Guards _queuedGpuSample and _gpuSampleWorker, which both the UI thread and the
        /// background worker read and write.
        /// </summary>
        private readonly object _gpuSampleGate = new();
        /// <summary>
        /// Created lazily by SampleGpuPixel on the worker and disposed at the end of
        /// PickColorAsync.
        /// </summary>
        private Camera.Abstractions.ICameraD3D11FrameReader? _d3d11Readback;
        /// <summary>
        /// Single-slot queue: a newer request overwrites one the worker has not taken yet.
        /// </summary>
        private GpuSampleRequest? _queuedGpuSample;
        private Task? _gpuSampleWorker;
        /// <summary>
        /// Overlay position of a click still waiting for its sample; while set, hover GPU requests
        /// for other positions are dropped, and a matching result completes the session.
        /// </summary>
        private Point? _pendingPickPosition;
        /// <summary>
        /// _started makes each instance single-use; _picking is volatile because the frame callback
        /// and the worker may read it from other threads.
        /// </summary>
        private bool _started;
        private volatile bool _picking;
        /// <summary>
        /// 0 or 1, switched with Interlocked so several element changes collapse into one posted
        /// refresh.
        /// </summary>
        private int _refreshQueued;

        // 只允许一个活动取色会话。新会话开启时结束仍在等待的旧会话。
        private static ColorPickerOverlay? _activeInstance;

        /// <summary>
        /// 创建颜色拾取器 Overlay。
        /// cameraElement 非 null 时采样绑定摄像头元素设备帧的真实源像素（镜像保持源外观）；
        /// null 时没有可取色的源。
        /// </summary>
        public ColorPickerOverlay()
        {
            Initialize();
        }

        /// <summary>
        /// Uses targetControl if it is a SceneCanvas, else its first SceneCanvas descendant;
        /// without one, pointer positions are treated as scene coordinates and no render context is
        /// used.
        /// </summary>
        public ColorPickerOverlay(Avalonia.Controls.Control targetControl, CallaVia.Studio.Domain.Elements.SceneElement? cameraElement = null)
            : this()
        {
            _cameraElement = cameraElement;
            // displayContext 必须在首次采样前设置，否则 live 交叉淡化/重传场景会把源像素映射到就绪帧。
            _targetCanvas = targetControl as SceneCanvas ?? targetControl?.GetVisualDescendants().OfType<SceneCanvas>().FirstOrDefault();
        }

        /// <summary>
        /// Resolves sources through the supplied delegate instead of FrameSourceService; no canvas
        /// is set, so positions are taken as scene coordinates.
        /// </summary>
        internal ColorPickerOverlay(CallaVia.Studio.Domain.Elements.SceneElement element, Func<string, CallaVia.Studio.Services.CameraSources.SharedCameraSource?> sourceResolver)
            : this()
        {
            _cameraElement = element;
            _sourceResolver = sourceResolver;
        }

        /// <summary>
        /// Additionally replaces the GPU readback: the worker calls gpuPixelSampler instead of
        /// SampleGpuPixel.
        /// </summary>
        internal ColorPickerOverlay(
            CallaVia.Studio.Domain.Elements.SceneElement element,
            Func<string, CallaVia.Studio.Services.CameraSources.SharedCameraSource?> sourceResolver,
            Func<CallaVia.Studio.Services.CameraSources.SharedCameraSource, int, int, SkiaSharp.SKColor?> gpuPixelSampler)
            : this(element, sourceResolver) => _gpuPixelSampler = gpuPixelSampler;

        // Builds the overlay in code: a transparent hit surface with a magnifier that follows the
        // pointer and shows the sampled colour, its values and the hint.
        private void Initialize()
        {
            _taskCompletionSource = new TaskCompletionSource<Color?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Focusable so the overlay itself can receive Escape once PickColorAsync focuses it.
            Focusable = true;
            // A transparent rather than null background makes the whole overlay hit-testable, so
            // pointer events reach it everywhere.
            Background = Brushes.Transparent;
            Cursor = new Cursor(StandardCursorType.Cross);
            ZIndex = OverlayZIndex;
            _colorPreview = new Rectangle { Height = 80, Fill = _previewBrush, Stroke = Brushes.White, StrokeThickness = 1 };
            _colorDisplay = new TextBlock { Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            _hintDisplay = new TextBlock { Foreground = Brushes.LightGray, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            // Positioned by its top-left Margin, which OnPointerMoved rewrites; IsHitTestVisible
            // false keeps it from taking pointer events meant for the overlay.
            _magnifier = new Border
            {
                Width = 160,
                Height = 150,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(10),
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)),
                IsHitTestVisible = false,
                Child = new StackPanel { Spacing = 4, Children = { _colorPreview, _colorDisplay, _hintDisplay } },
            };
            Content = new Grid { Children = { _magnifier } };
            // These handlers are never detached; sampling returns early once the session is not
            // picking, and TrySetResult does nothing after completion.
            PointerMoved += OnPointerMoved;
            PointerPressed += OnPointerPressed;
            KeyDown += OnKeyDown;
        }

        // 摄像头元素级取色目标（null = 无取色目标）。
        private SceneElement? _cameraElement;
        // 显示映射上下文（含内容窗 transition 的有效 Opacity）。
        private SceneCanvas? _targetCanvas;
        /// <summary>
        /// Filled on the first lookup that finds the service; while it stays null, each resolve
        /// asks App.Services again.
        /// </summary>
        private FrameSourceService? _cachedFrameSourceService;

        /// <summary>
        /// 启动取色器并等待用户取色
        /// </summary>
        /// <returns>选中的颜色，取消时返回null</returns>
        public async Task<Color?> PickColorAsync()
        {
            // Throws unless called on the UI thread, where the controls and the unlocked session
            // fields are updated.
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
            // The task cannot be reset, so a second call on the same instance throws.
            if (_started)
                throw new InvalidOperationException("A color picker session can only be opened once.");
            _started = true;

            // A previous overlay still waiting is cancelled with null before this one takes the
            // static slot.
            if (_activeInstance is not null && !ReferenceEquals(_activeInstance, this))
                _activeInstance._taskCompletionSource!.TrySetResult(null);

            _activeInstance = this;
            _picking = true;
            // Null when not hosted in a Window; the window-level Escape and Closed hooks are then
            // skipped.
            var window = TopLevel.GetTopLevel(this) as Window;
            IDisposable? cpuReadbackLease = null;
            try
            {
                if (window != null)
                {
                    window.KeyDown += OnWindowKeyDown;
                    window.Closed += OnWindowClosed;
                }
                if (_cameraElement is not null)
                    _cameraElement.ElementChanged += OnCameraElementChanged;
                // 取色吸管就绪即可读取源像素。
                cpuReadbackLease = _cpuDemand.AcquireCpuReadbackLease();
                // Binds the current source before any pointer move; SetUnavailable shows the
                // no-signal text until a sample succeeds.
                RefreshCameraSource();
                SetUnavailable();
                // Focus lets OnKeyDown receive Escape even when there is no window hook.
                Focus(NavigationMethod.Unspecified);
                // Completed by a click, Escape, window close, detachment, a refresh error or a
                // newer session.
                return await _taskCompletionSource!.Task;
            }
            finally
            {
                // Cleared first so frame callbacks, posted refreshes and GPU results stop acting
                // on this session.
                _picking = false;
                Task? completion;
                // Drops any untaken request and waits for the running worker, so no readback still
                // uses the source or _d3d11Readback when they are released below.
                lock (_gpuSampleGate)
                {
                    _queuedGpuSample = null;
                    completion = _gpuSampleWorker;
                }
                // ConfigureAwait(true) resumes on the UI thread, where the remaining unsubscribes
                // must run.
                if (completion is not null)
                    await completion.ConfigureAwait(true);

                if (window is not null)
                {
                    window.KeyDown -= OnWindowKeyDown;
                    window.Closed -= OnWindowClosed;
                }
                if (_cameraElement is not null)
                    _cameraElement.ElementChanged -= OnCameraElementChanged;
                // Also removes the FrameArrived subscription.
                SetCameraSource(null);
                _pendingPickPosition = null;
                if (ReferenceEquals(_activeInstance, this))
                    _activeInstance = null;

                // Nested finally disposes _cpuDemand and the D3D11 reader even if releasing the
                // lease throws.
                try { cpuReadbackLease?.Dispose(); }
                finally
                {
                    _cpuDemand.Dispose();
                    _d3d11Readback?.Dispose();
                    _d3d11Readback = null;
                }
            }
        }
        
        /// <summary>
        /// 鼠标移动事件处理 - 更新放大镜位置和采样颜色
        /// </summary>
        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            _currentPosition = e.GetPosition(this);
            // Places the magnifier 20 px right of and 75 px above the pointer, kept at least 10 px
            // from the top-left and 170 px from the right and bottom. Example: pointer (50, 40) in
            // an 800×600 overlay gives X = max(10, min(70, 630)) = 70 and Y = max(10, min(-35,
            // 430)) = 10.
            _magnifier.Margin = new Thickness(Math.Max(10d, Math.Min(_currentPosition.X + 20, Bounds.Width - 170)), Math.Max(10d, Math.Min(_currentPosition.Y - 75, Bounds.Height - 170)), 0, 0);
            // Moves within 33 ms of the last sample only reposition the magnifier; clicks sample
            // on their own.
            var timestamp = Stopwatch.GetTimestamp();
            if (Stopwatch.GetElapsedTime(_lastSampleTimestamp, timestamp) >= TimeSpan.FromMilliseconds(33))
            {
                _lastSampleTimestamp = timestamp;
                SampleColorAtPosition(_currentPosition);
            }
        }
        /// <summary>
        /// Samples the source pixel under an overlay-space position. Returns true only when a CPU
        /// pixel was read and shown; false when unavailable (display cleared) or when the request
        /// went to the GPU worker (display left as it was).
        /// </summary>
        internal bool SampleColorAtPosition(Point position)
        {
            // Nothing happens outside an active, uncompleted session.
            if (!_picking || _taskCompletionSource!.Task.IsCompleted) return false;
            try
            {
                // 摄像头元素采样源像素：镜像/变换直接在设备像素空间判定；无摄像头则不可取。
                RefreshCameraSource();
                // After the re-resolve above, a missing element, non-camera properties or no bound
                // source all clear the display and report failure.
                var element = _cameraElement;
                var props = element?.GetProperties<CameraProperties>();
                if (element is null || props is null || _cameraSource is null) return SetUnavailable();
                var source = _cameraSource!;
                (int frameWidth, int frameHeight) = source.GetCurrentFrameSize();

                // A non-positive frame size leaves nothing to map into.
                if (frameWidth <= 0 || frameHeight <= 0)
                    return SetUnavailable();

                // Without a canvas the mapping uses SceneItemRenderContext.NoAnimation and a
                // default Size2D.
                var renderContext = _targetCanvas?.BuildDisplayedContext(CallaVia.Studio.Domain.Animations.SceneRenderAudience.Preview)
                    ?? SceneItemRenderContext.NoAnimation;
                var canvasSize = _targetCanvas is null
                    ? default(CallaVia.Studio.Domain.Size2D)
                    : new CallaVia.Studio.Domain.Size2D(_targetCanvas.Bounds.Width, _targetCanvas.Bounds.Height);

                // Color/Viewbox 预览是 SceneCanvas 的 sibling；
                // 因此必须先通过 VisualTree 映射到场景坐标，再从源像素映射颜色。
                var scenePosition = _targetCanvas is null
                    ? (Point?)position
                    : this.TranslatePoint(position, _targetCanvas);

                // TranslatePoint gives null when the two visuals share no common ancestor; that,
                // or a point outside the camera content, counts as unavailable.
                if (scenePosition is not Point mappedPosition ||
                    !TryMapCameraPixel(element, props, frameWidth, frameHeight, source.PublishedRotation, mappedPosition,
                        out var pixelX, out var pixelY, renderContext, canvasSize))
                {
                    return SetUnavailable();
                }

                // When no CPU pixel comes back, the pixel is requested from the GPU worker, tagged
                // with the overlay position so a pending click can recognise its result.
                var samplePixel = source.TryGetPixelAt(pixelX, pixelY);
                if (!samplePixel.HasValue)
                {
                    QueueGpuSample(new GpuSampleRequest(source, pixelX, pixelY, position));
                    return false;
                }

                // OBS-style pre-key sampling: use the camera effect-stack color
                // preface before Chroma/HSV key extraction, instead of sampling
                // the post-effect scene pixel at the mouse position.
                var sampledColor = ApplyPreKeyColorCorrection(samplePixel.Value, props);

                // Only a changed colour rewrites the swatch and text.
                if (_currentColor != sampledColor)
                {
                    _currentColor = sampledColor;
                    UpdateColorDisplay(sampledColor);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while mapping or reading is logged and shown as unavailable instead
                // of escaping the pointer handler.
                DiagnosticsLogger.Warn(nameof(ColorPickerOverlay), $"Camera pixel is unavailable: {ex.Message}");
                return SetUnavailable();
            }
        }

        /// <summary>
        /// Maps a scene-space position to integer source pixel coordinates. It rebuilds the
        /// displayed content rectangle from the animated rotation and bounds, the pivot rotation
        /// and the stretch fit. The point is rotated back about that rectangle's centre and
        /// normalised to 0..1 inside it, then the frame's published rotation is undone. Returns
        /// false with x = y = 0 for empty sizes or points outside.
        /// </summary>
        internal static bool TryMapCameraPixel(CallaVia.Studio.Domain.Elements.SceneElement element, CallaVia.Studio.Domain.Elements.CameraProperties props, int frameWidth, int frameHeight, VideoRotation rotation, Point position, out int x, out int y, SceneItemRenderContext context = default, CallaVia.Studio.Domain.Size2D canvasSize = default)
        {
            x = y = 0;
            // Element and camera rotations add; % keeps the sign, so 350 + 20 gives 10 while -30 +
            // 0 stays -30.
            var effectiveRotation = (float)((element.Rotation + props.Rotation) % 360);
            var transitionRotation = AnimatedValueResolver.GetRotation(element.Id, effectiveRotation, context);
            var bounds = AnimatedValueResolver.GetBounds(element.Id, element.Bounds, transitionRotation, canvasSize, context);
            bounds = CallaVia.Studio.Domain.ElementTransformGeometry.CenteredRotationBounds(bounds, element.Pivot, transitionRotation);
            if (frameWidth <= 0 || frameHeight <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return false;
            var (visibleW, visibleH) = VideoRotations.VisibleSize(rotation, frameWidth, frameHeight);
            var (destLeft, destTop, destW, destH) = CallaVia.Studio.Domain.Elements.MediaStretch.ComputeCameraContentRect(bounds.X, bounds.Y, bounds.Width, bounds.Height, visibleW, visibleH, props.Stretch, effectiveRotation);
            if (destW <= 0 || destH <= 0) return false;

            double sx = position.X, sy = position.Y;

            // Undo the overlay's same-direction rotation before the content-space test.
            if (Math.Abs(transitionRotation) > 0.001f)
            {
                // Rotates by the negative angle about the content centre. Example: rotation 90,
                // centre (100, 100), point (100, 50): cos = 0, sin = -1, delta (0, -50), giving
                // (100 - 50, 100) = (50, 100).
                var theta = -transitionRotation * Math.PI / 180.0;
                var centerX = destLeft + destW / 2.0;
                var centerY = destTop + destH / 2.0;
                var deltaX = sx - centerX;
                var deltaY = sy - centerY;
                var cosTh = Math.Cos(theta);
                var sinTh = Math.Sin(theta);
                sx = centerX + deltaX * cosTh - deltaY * sinTh;
                sy = centerY + deltaX * sinTh + deltaY * cosTh;
            }

            // 拉伸模式 3 的内容会超出元素边界；可见区域之外的点不可取。
            if (props.Stretch == 3)
            {
                // Recomputes the rectangle with stretch mode 1 (tuple order left, top, width,
                // height) and rejects points outside it, so overflowing mode-3 content is only
                // sampled inside that rectangle.
                var vr = CallaVia.Studio.Domain.Elements.MediaStretch.ComputeCameraContentRect(
                    bounds.X, bounds.Y, bounds.Width, bounds.Height,
                    visibleW, visibleH,
                    1,
                    effectiveRotation);
                if (sx < vr.Item1 || sx > vr.Item1 + vr.Item3 || sy < vr.Item2 || sy > vr.Item2 + vr.Item4) return false;
            }

            // Normalises within the content: a 200-wide rectangle at x 100 gives localX 0.25 for
            // sx 150; NaN, infinities and anything outside 0..1 are rejected.
            var localX = (sx - destLeft) / destW;
            var localY = (sy - destTop) / destH;
            if (!double.IsFinite(localX) || !double.IsFinite(localY) || localX < 0 || localX > 1 || localY < 0 || localY > 1) return false;

            // 相对上方采样链路中的源帧方向，而非 props.Rotation。
            var (sampleU, sampleY) = rotation switch {
                VideoRotation.Cw90 => (1 - localY, localX),
                VideoRotation.Cw180 => (1 - localX, 1 - localY),
                VideoRotation.Cw270 => (localY, 1 - localX),
                _ => (localX, localY)
            };
            // Example for Cw90: local (0.25, 0.75) gives sample (0.25, 0.25), which is pixel (480,
            // 270) in a 1920×1080 frame. Clamping keeps localX = 1 on the last column instead of
            // one past it.
            x = Math.Clamp((int)(sampleU * frameWidth), 0, frameWidth - 1);
            y = Math.Clamp((int)(sampleY * frameHeight), 0, frameHeight - 1);
            return true;
        }


        /// <summary>
        /// Applies the colour-correction stage built from props.Effects to one 8-bit pixel, so the
        /// picked value matches the corrected source. Without colour correction the pixel passes
        /// through unchanged; alpha is never altered.
        /// </summary>
        internal static Color ApplyPreKeyColorCorrection(SkiaSharp.SKColor pixel, CameraProperties props)
        {
            var parameters = CameraEffectsParamsBuilder.Build(props.Effects);
            if (!parameters.HasColorCorrection)
                return Color.FromArgb(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue);

            var correction = Camera.Shaders.ObsColorCorrection.FromCallaVia(
                parameters.Brightness,
                parameters.Contrast,
                parameters.Saturation,
                parameters.Gamma,
                parameters.HueShift,
                parameters.WbTemperature,
                parameters.WbTint,
                parameters.RedChannelBalance,
                parameters.GreenChannelBalance,
                parameters.BlueChannelBalance);

            // Channels go in as 0..1 floats and come back through ToByte.
            var (r, g, b) = Camera.Shaders.ObsColorCorrection.Apply(
                ref correction,
                pixel.Red / 255f,
                pixel.Green / 255f,
                pixel.Blue / 255f);

            return Color.FromArgb(pixel.Alpha, ToByte(r), ToByte(g), ToByte(b));
        }

        private static byte ToByte(float value)
        {
            // Clamps to 0..1 and rounds to nearest-even: 0.5 gives 127.5, which rounds to 128; 1.2
            // gives 255.
            var clamped = Math.Clamp(value, 0f, 1f);
            return (byte)Math.Clamp((int)MathF.Round(clamped * 255f), 0, 255);
        }

        /// <summary>
        /// Called on the UI thread from SampleColorAtPosition.
        /// </summary>
        private void QueueGpuSample(GpuSampleRequest request)
        {
            if (!_picking || _taskCompletionSource!.Task.IsCompleted) return;
            var pending = _pendingPickPosition;
            // A click may be waiting for its own sample. Ignore hover resampling until that click lands.
            if (pending is not null && pending.Value != request.Position) return;
            var timestamp = Stopwatch.GetTimestamp();
            // Hover requests are limited to one per 100 ms; a pending click skips the limit so its
            // own request is never dropped, though it still resets the stamp.
            if (pending is null && Stopwatch.GetElapsedTime(_lastGpuSampleTimestamp, timestamp) < TimeSpan.FromMilliseconds(100)) return;
            _lastGpuSampleTimestamp = timestamp;
            // Keep only the newest request. The worker reads on a background
            // thread, so the UI thread never waits for a GPU readback.
            lock (_gpuSampleGate)
            {
                _queuedGpuSample = request;
                // A live worker will take the replaced request, so a new one starts only when none
                // is running.
                if (_gpuSampleWorker is { IsCompleted: false }) return;
                _gpuSampleWorker = Task.Run(ProcessGpuSampleQueue);
            }
        }

        /// <summary>
        /// Background loop: takes the newest request, reads the pixel, awaits applying it on the UI
        /// thread, then looks again. When the slot is empty it clears _gpuSampleWorker and exits.
        /// </summary>
        private async Task ProcessGpuSampleQueue()
        {
            while (true)
            {
                GpuSampleRequest? request;
                lock (_gpuSampleGate)
                {
                    request = _queuedGpuSample;
                    _queuedGpuSample = null;
                    if (request is null)
                    {
                        // Cleared under the lock, so QueueGpuSample either sees this worker still
                        // running and relies on it, or sees none and starts another.
                        _gpuSampleWorker = null;
                        break;
                    }
                }

                SkiaSharp.SKColor? color = null;
                try
                {
                    // Readback errors are logged and passed on as a null colour, which
                    // ApplyGpuSample ignores.
                    color = (_gpuPixelSampler ?? SampleGpuPixel)(request.Value.Source, request.Value.X, request.Value.Y);
                }
                catch (Exception exception)
                {
                    DiagnosticsLogger.Warn(nameof(ColorPickerOverlay), $"GPU camera pixel is unavailable: {exception.Message}");
                }

                // Awaiting the apply keeps results in request order and means awaiting this task
                // in PickColorAsync also waits for the last apply.
                await Dispatcher.UIThread.InvokeAsync(() => ApplyGpuSample(request.Value, color));
            }
        }

        /// <summary>
        /// Reads one pixel from the latest GPU frame: enters a read on it, reads it back through a
        /// lazily created D3D11 reader bound to the current GPU device, and decodes it with the
        /// same row decoder as the CPU path. Returns null if any step fails or x, y fall outside
        /// the readback.
        /// </summary>
        private SkiaSharp.SKColor? SampleGpuPixel(SharedCameraSource source, int x, int y)
        {
            // 仅在持有有效 D3D11 帧读租约时读取；无效租约直接返回 null。
            if (!source.TryEnterLatestD3D11FrameRead(out var retainedFrame) || !retainedFrame.IsValid) return null;
            var identity = retainedFrame.Identity;

            // Every path after a successful enter reaches the finally, so the read is exited even
            // when the readback fails or throws.
            try
            {
                _d3d11Readback ??= Camera.CameraSourceRegistry.CreateD3D11FrameReader();
                var gpu = Core.GpuDeviceProvider.Current;
                var binding = new CallaVia.Studio.Camera.Abstractions.CameraD3D11DeviceBinding(
                    gpu.DevicePointer, gpu.ContextPointer, gpu.AdapterLuid, gpu.Epoch);
                if (_d3d11Readback is null ||
                    !_d3d11Readback.TryRead(ref retainedFrame, ref binding, out var readback, out _) ||
                    !CallaVia.Studio.Engine.SceneGraph.CpuFrameFormat.TryOf(readback.Surface.PixelFormat, out var format) ||
                    x < 0 || y < 0 || x >= readback.Width || y >= readback.Height)
                    return null;
                // 让吸管读取与预览渲染使用同一套 CPU 帧行解码路径。
                var frame = new CallaVia.Studio.Engine.SceneGraph.FrameData(
                    readback.Data, readback.Width, readback.Height, readback.Stride, format, 0, readback.Surface);
                return CallaVia.Studio.Engine.Compositor.SkiaRawFrameMaterializer.SamplePixel(ref frame, x, y);
            }
            finally
            {
                retainedFrame.Owner.ExitD3D11FrameRead(ref identity);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Results for an ended session, for a source that has since been
        /// replaced, or with no pixel are dropped.
        /// </summary>
        private void ApplyGpuSample(GpuSampleRequest request, SkiaSharp.SKColor? pixel)
        {
            // Cancel/close can leave an async GPU sample in flight. It is intentionally ignored once the session has completed.
            if (!_picking || _taskCompletionSource!.Task.IsCompleted || !ReferenceEquals(request.Source, _cameraSource) || pixel is null) return;
            var props = _cameraElement?.GetProperties<CameraProperties>();
            if (props is null) return;
            var color = ApplyPreKeyColorCorrection(pixel.Value, props);
            if (_currentColor != color)
            {
                _currentColor = color;
                UpdateColorDisplay(color);
            }
            // Apply only this sample. A later mouse position must request its
            // own sample instead of completing the pending click with a stale color.
            if (_pendingPickPosition == request.Position)
            {
                _pendingPickPosition = null;
                _taskCompletionSource.TrySetResult(color);
            }
        }

        /// <summary>
        /// X and Y are source pixel coordinates; Position is the overlay-space point compared
        /// against _pendingPickPosition.
        /// </summary>
        private readonly record struct GpuSampleRequest(SharedCameraSource Source, int X, int Y, Point Position);

        /// <summary>
        /// 通过 deviceId 解析摄像头源：优先 sourceResolver。
        /// 使用缓存的 FrameSourceService 查询源。
        /// </summary>
        private SharedCameraSource? ResolveCameraSource(string deviceId)
        {
            if (_sourceResolver is not null)
            {
                return _sourceResolver(deviceId);
            }
            // 缓存 FrameSourceService，避免每次解析都 GetService。
            _cachedFrameSourceService ??= App.Services?.GetService<FrameSourceService>();
            return _cachedFrameSourceService?.TryGetCameraSource(deviceId);
        }

        /// <summary>
        /// 当前采样目标：摄像头设备变化时切换活动源（订阅帧到达事件）。
        /// 摄像头禁用/无设备/源释放时 _cameraSource 置 null 并清除帧订阅。
        /// </summary>
        private void RefreshCameraSource()
        {
            if (!_picking || _taskCompletionSource!.Task.IsCompleted)
                return;

            var props = _cameraElement?.GetProperties<CameraProperties>();
            // A disabled camera resolves to no source; an unchanged source returns early so hover
            // samples do not rebind each time.
            var source = props is { IsEnabled: true } ? ResolveCameraSource(props.DeviceId) : null;
            if (ReferenceEquals(source, _cameraSource)) return;
            // _cpuDemand follows the new source, possibly null, before the frame subscription
            // moves.
            _cpuDemand.Bind(source);

            SetCameraSource(source);
            // A new source invalidates the colour currently shown.
            SetUnavailable();
        }

        private void SetCameraSource(SharedCameraSource? source)
        {
            // Moves the FrameArrived subscription so only the current source can wake a pending
            // click.
            if (ReferenceEquals(source, _cameraSource)) return;
            if (_cameraSource is not null) _cameraSource.FrameArrived -= OnCameraFrameArrived;
            _cameraSource = source;
            if (_cameraSource is not null) _cameraSource.FrameArrived += OnCameraFrameArrived;
        }

        /// <summary>
        /// 共享源帧到达事件：pending click 需要当前位置的设备帧时在 UI 线程重试。
        /// </summary>
        private void OnCameraFrameArrived()
        {
            // Frames may arrive off the UI thread, so the retry is posted there; nothing is posted
            // unless a click is waiting.
            if (_pendingPickPosition is null || !_picking) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(TryCompletePendingSelection);
        }

        private void TryCompletePendingSelection()
        {
            // Rechecks because the click may have completed or been cancelled between posting and
            // running.
            if (_pendingPickPosition is not { } position || !_picking || _taskCompletionSource!.Task.IsCompleted) return;
            // On failure the click stays pending for the next frame.
            if (SampleColorAtPosition(position))
            {
                _pendingPickPosition = null;
                _taskCompletionSource.TrySetResult(_currentColor);
            }
        }

        /// <summary>摄像头来源不可用：放大镜显示透明色 + 「无信号」提示。</summary>
        private bool SetUnavailable()
        {
            // Returns false so callers can return SetUnavailable() directly as their failure
            // result.
            _currentColor = null;
            _previewBrush.Color = Colors.Transparent;
            var message = Localized("ColorPicker_Unavailable");
            if (_colorDisplay.Text != message) _colorDisplay.Text = message;
            return false;
        }

        private void UpdateColorDisplay(Color color)
        {
            _previewBrush.Color = color;
            // Example: colour (255, 128, 0) shows "RGB: 255, 128, 0" and "HEX: #FF8000"; alpha is
            // not shown.
            _colorDisplay.Text = $"RGB: {color.R}, {color.G}, {color.B}\nHEX: #{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Falls back to an em dash when the key is not found as a string resource.
        /// </summary>
        private string Localized(string key) => this.TryFindResource(key, out var value) && value is string text ? text : "—";

        // 摄像头元素变化（源替换/启停）：合并为一次 UI 线程刷新，重解析源。
        private void OnCameraElementChanged(SceneElement element, string propertyName)
        {
            // Only the call that flips the flag from 0 to 1 posts; further changes before the
            // refresh runs are folded into it.
            if (!_picking || Interlocked.Exchange(ref _refreshQueued, 1) != 0) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshAfterElementChange);
        }

        private void RefreshAfterElementChange()
        {
            // Reset first so a change arriving during this refresh schedules another.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (!_picking || _taskCompletionSource!.Task.IsCompleted) return;
            try
            {
                RefreshCameraSource();
                SetUnavailable();
            }
            catch (Exception exception)
            {
                // A failed refresh faults the task, so PickColorAsync rethrows after its cleanup.
                _taskCompletionSource.TrySetException(exception);
            }
        }

        /// <summary>控件从视觉树移除时完成 Task：关窗/切页等异常路径不再永久悬挂等待者。</summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Removal cancels with null so the awaiting PickColorAsync can finish its cleanup.
            _taskCompletionSource!.TrySetResult(null);
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>附着且颜色仍未就绪：显示「无信号」提示，等待后续帧/采样重试。</summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Resources are looked up from this control upward, so the texts are set once it is
            // attached.
            _hintDisplay.Text = Localized("ColorPicker_Hint");
            if (_currentColor is null) SetUnavailable();
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Closing the host window cancels the session.
            _taskCompletionSource!.TrySetResult(null);
        }

        /// <summary>
        /// Records the click first so a GPU request from this sample is accepted and a later result
        /// at the same position can finish it. Returns true only if the session completed right
        /// here.
        /// </summary>
        internal bool TryCompleteSelection(Point position)
        {
            _pendingPickPosition = position;
            if (SampleColorAtPosition(position))
            {
                _pendingPickPosition = null;
                return _taskCompletionSource!.TrySetResult(_currentColor);
            }
            // The first consumer frame may not exist yet. Keep the session open
            // and let the next published frame finish this click.
            return false;
        }

        /// <summary>
        /// 鼠标按下事件 - 确认取色
        /// </summary>
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this);
            // Only left presses pick; the event stays unhandled when the colour is not ready yet.
            if (!point.Properties.IsLeftButtonPressed) return;

            if (TryCompleteSelection(e.GetPosition(this)))
                e.Handled = true;
        }
        
        /// <summary>
        /// 键盘事件 - 支持ESC取消
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape on the focused overlay cancels the session.
            if (e.Key == Key.Escape)
            {
                _taskCompletionSource!.TrySetResult(null);
                e.Handled = true;
            }
        }

        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            // Only the active instance reacts to Escape in the window, so an older overlay still
            // subscribed ignores it.
            if (e.Key == Key.Escape && ReferenceEquals(_activeInstance, this))
            {
                _taskCompletionSource!.TrySetResult(null);
                e.Handled = true;
            }
        }
    }
}
