using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Services;

/// <summary>The slidebar's thumbnail actor: the one owner of a bitmap and its renderer cache.</summary>
public sealed class SlideThumbnailService : IDisposable
{
    private const int TickIntervalMs = 100;

    /// <summary>How many inactive entries may be kept; each of them can hold a bitmap.</summary>
    private const int InactiveCap = 64;

    /// <summary>How many visible renders may run at once: half the cores, between one and
    /// three. Further calls during a lap are cheap revisit ticks.</summary>
    internal static readonly int MaxVisibleJobs = Math.Clamp(Environment.ProcessorCount / 2, 1, 3);

    /// <summary>How far from the visible block the economy front may reach, in scenes. In scene
    /// order, not pixels: project scenes are different sizes, and only order gives "adjacent
    /// first" a meaning worth testing.</summary>
    internal const int EconomyRadius = 24;

    /// <summary>Gap between two economy renders, so the pass does not press against the UI
    /// thread no matter how fast idle cycles run.</summary>
    internal const int EconomyPauseMs = 250;

    // Injection seams: production uses the parameterless constructor, tests drive jobs one at
    // a time and may substitute the render.
    private readonly Func<Action, Task> _runJob;
    private readonly ThumbnailRender _render;
    internal delegate Bitmap? ThumbnailRender(
        Scene scene, PixelSize size,
        Dictionary<SceneElement, IDirectCanvasRenderer> renderers,
        List<SceneElement> sortScratch, CancellationToken cancellationToken);

    /// <summary>
    /// Fires on the UI thread when a render starts; the flag tells whether it is an economy
    /// render. Exists for the tests that need to observe scheduling; nothing in the shell
    /// subscribes.
    /// </summary>
    internal event Action<Scene, bool>? RenderStarted;

    /// <summary>
    /// Fires on the UI thread when <paramref name="scene"/>'s bitmap is ready to show. This is
    /// the whole reason the service is shaped this way: the owner does not have to guess
    /// whether a request will be answered.
    /// </summary>
    public event Action<Scene>? ThumbnailUpdated;

    public SlideThumbnailService() : this(startTimer: true, runJob: null) {}

    internal TimeSpan EconomyPause { get; set; } = TimeSpan.FromMilliseconds(EconomyPauseMs);

    /// <summary>
    /// <paramref name="runJob"/> / <paramref name="render"/> are the test seams. Null gives
    /// production behaviour: <see cref="Task.Run(Action)"/> and a real render. The timer runs
    /// only when <paramref name="startTimer"/> is set.
    /// </summary>
    internal SlideThumbnailService(
        bool startTimer, Func<Action, Task>? runJob, ThumbnailRender? render = null)
    {
        _runJob = runJob ?? (static job => Task.Run(job));
        _render = render ?? RenderBitmap;
        if (!startTimer) return; // Tests drive RunSchedulingPass directly; no dispatcher thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(TickIntervalMs)
        };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>
    /// Authoritative scene order for the look-ahead. A collection that raises change
    /// notifications is resynced on the next schedule pass; <see cref="Dispose"/> detaches.
    /// </summary>
    public void SetSceneOrder(IReadOnlyList<Scene>? scenes)
    {
        if (ReferenceEquals(_order, scenes)) return;
        if (_order is INotifyCollectionChanged oldSource)
            oldSource.CollectionChanged -= OnOrderChanged;
        _order = scenes;
        if (_order is INotifyCollectionChanged source)
            source.CollectionChanged += OnOrderChanged;
        _orderDirty = true;
    }

    private void OnOrderChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => _orderDirty = true;

    public void Activate(Scene scene, PixelSize size)
    {
        if (_disposed || scene is null) return;
        _refs.TryGetValue(scene, out int refs);
        _refs[scene] = refs + 1;
        PixelSize clamped = Clamp(size);
        _lastRequestedSize = clamped;
        if (!_entries.TryGetValue(scene, out Entry? entry))
        {
            _entries[scene] = new Entry { Size = clamped };
        }
        else
        {
            // A re-activated scene leaves the LRU so trimming can never evict an entry that is on
            // screen.
            _inactiveLru.Remove(scene);
            if (clamped != entry.Size)
            {
                entry.Size = clamped;
                // long.MinValue marks the entry as never rendered, so the next pass sees any
                // fingerprint as changed and renders at the new size.
                entry.RenderedFp = long.MinValue;
            }
        }
    }

    public void Deactivate(Scene scene)
    {
        if (_disposed || scene is null) return;
        if (!_refs.TryGetValue(scene, out int refs)) return;
        if (refs <= 1)
        {
            _refs.Remove(scene);
            if (_entries.TryGetValue(scene, out Entry? entry))
            {
                _inactiveLru.Remove(scene);
                _inactiveLru.AddLast(scene);
                // Renderers of an in-flight entry are still in use by the job; CompleteRender
                // releases them once it sees the scene is no longer referenced.
                if (!entry.InFlight) ReleaseLaidOutRenderers(scene, entry);
                TrimInactive();
            }
        }
        else
        {
            _refs[scene] = refs - 1;
        }
    }

    public Bitmap? TryGetThumbnail(Scene scene)
    {
        if (scene is null || !_entries.TryGetValue(scene, out Entry? entry)) return null;
        return entry.Bitmap;
    }

    // ---------------- scheduler ----------------

    private Avalonia.Threading.DispatcherTimer? _timer;
    private IReadOnlyList<Scene>? _order;

    /// <summary>scene → position in <see cref="_order"/>, rebuilt only when the order changes,
    /// not on every pass.</summary>
    private readonly Dictionary<Scene, int> _orderIndex = new();
    private bool _orderDirty = true;
    private int _visibleInFlight;
    private bool _economyInFlight;
    private long _economyNotBefore;
    private long _rendererReleases;
    private long _entryEvictions;
    private long _cancelledRenders;
    private ThumbnailCacheDiagnostics _publishedDiagnostics;

    private readonly Dictionary<Scene, Entry> _entries = new();

    /// <summary>scene → number of <i>nested</i> Activates. Absent means inactive.</summary>
    private readonly Dictionary<Scene, int> _refs = new();

    /// <summary>Oldest at the head. Only inactive entries, so this list is what bounds
    /// memory.</summary>
    private readonly LinkedList<Scene> _inactiveLru = new();

    private bool _disposed;

    private readonly List<SceneElement> _sorted = new(64);
    private readonly List<SceneElement> _evict = new();
    private readonly List<Scene> _visibleScratch = new(16);
    private PixelSize _lastRequestedSize = new(256, 144);

    private void OnTick(object? sender, EventArgs e) => RunSchedulingPass();

    /// <summary>
    /// One tick's worth of work, internal for tests that must not wait on a dispatcher.
    ///
    ///  1. Fingerprint every <b>visible</b> scene and find the ones that changed.
    ///  2. Start a visible render for a changed scene once its fingerprint has settled for one
    ///     tick: <b>topmost first</b>, at most <see cref="MaxVisibleJobs"/> at a time.
    ///  3. Otherwise, once the economy pause has passed, look at one scene <b>adjacent</b> to
    ///     the visible block. That is the look-ahead.
    /// </summary>
    internal void RunSchedulingPass()
    {
        if (_disposed) return;
        RebuildOrderIndex();

        _visibleScratch.Clear();
        foreach (var kv in _refs)
            if (kv.Value > 0) _visibleScratch.Add(kv.Key);
        // Topmost first.
        _visibleScratch.Sort((left, right) => OrderOf(left).CompareTo(OrderOf(right)));

        // In-flight visible renders count as pending work, so economy never starts while visible
        // renders run.
        bool wantVisibleWork = _visibleInFlight > 0;
        for (int i = 0; i < _visibleScratch.Count; i++)
        {
            Scene scene = _visibleScratch[i];
            if (!_entries.TryGetValue(scene, out Entry? entry) || entry.InFlight) continue;
            long fp = SlideThumbnailRenderer.ComputeFingerprint(scene, entry.Renderers, _evict);
            // A fingerprint seen on two consecutive ticks has settled.
            bool settled = fp == entry.PendingFp;
            entry.PendingFp = fp;
            // Up to date: no render wanted, but PendingFp is still recorded so a later change must
            // settle for one tick.
            if (fp == entry.RenderedFp) continue;
            wantVisibleWork = true;
            if (settled && _visibleInFlight < MaxVisibleJobs) StartRender(scene, entry, fp, economy: false);
        }

        // Economy runs only when no visible scene needs work, none is in flight, and the pause
        // since the last economy render has passed.
        if (!wantVisibleWork && !_economyInFlight
            && Stopwatch.GetTimestamp() >= _economyNotBefore)
            TryStartEconomyRender();

        PublishDiagnostics();
    }

    /// <summary>
    /// Picks the economy job — runs only when no visible work is pending, so its placement
    /// cannot delay visible frames. Walks outward from the visible block, up to
    /// <see cref="EconomyRadius"/> scenes, and stops at the first scene that needs work:
    ///  1. <b>breadth</b>: no entry yet → create it, no render in this pass.
    ///  2. <b>depth</b>: a changed fingerprint → once it has settled, the job.
    /// One economy render runs at a time, with <see cref="EconomyPause"/> between them.
    /// </summary>
    private void TryStartEconomyRender()
    {
        IReadOnlyList<Scene>? order = _order;
        if (order is null || order.Count == 0 || _visibleScratch.Count == 0) return;
        int first = int.MaxValue;
        int last = -1;
        foreach (Scene visible in _visibleScratch)
        {
            int position = OrderOf(visible);
            // Scenes missing from the order report int.MaxValue and are skipped, so they cannot
            // stretch first and last.
            if (position == int.MaxValue) continue;
            first = Math.Min(first, position);
            last = Math.Max(last, position);
        }
        // No visible scene is in the order, so there is no block to walk outward from.
        if (last < 0) return;

        for (int distance = 1; distance <= EconomyRadius; distance++)
        {
            // Forward then backward at the same distance.
            ReadOnlySpan<int> candidates = [last + distance, first - distance];
            foreach (int index in candidates)
            {
                if (index < 0 || index >= order.Count) continue;
                Scene scene = order[index];
                // Any key in _refs is active, whatever its count, so the economy walk leaves it to
                // the visible half.
                if (_refs.ContainsKey(scene)) continue; // visible scenes belong to the first half of the pass
                if (!_entries.TryGetValue(scene, out Entry? entry))
                {
                    // Breadth: record this scene's existence without rendering it.
                    entry = new Entry { Size = SizeFor(scene, _lastRequestedSize) };
                    _entries[scene] = entry;
                    _inactiveLru.AddLast(scene);
                    TrimInactive();
                    // The new entry can be trimmed at once when the cap is already full of entries
                    // closer to the front of the walk; stopping here keeps the walk from evicting
                    // and recreating entries every pass.
                    if (!_entries.ContainsKey(scene)) return; // project larger than the cap
                }
                if (entry.InFlight) continue;
                long fp = SlideThumbnailRenderer.ComputeFingerprint(scene, entry.Renderers, _evict);
                // Unchanged fingerprint: the scene is skipped and the walk moves on to the next
                // candidate.
                if (fp == entry.RenderedFp) continue; // up to date, however old its render is
                bool settled = fp == entry.PendingFp;
                entry.PendingFp = fp;
                if (settled) StartRender(scene, entry, fp, economy: true);
                // Any scene needing work ends the walk, whether or not it started, so at most one
                // economy scene is touched per pass.
                return; // a mid-edit scene gets the next pass to settle
            }
        }
    }

    private void StartRender(Scene scene, Entry entry, long fp, bool economy)
    {
        entry.InFlight = true;
        // The render lays out renderers in the entry cache, so they must be released later even
        // when the render fails.
        entry.RenderersLaidOut = true;
        var cts = new CancellationTokenSource();
        entry.Cancellation = cts;
        CancellationToken renderCancellation = cts.Token;
        // Counters are raised on the UI thread before the job is queued, so the next pass already
        // sees the slot as taken.
        if (economy) _economyInFlight = true; else _visibleInFlight++;
        PixelSize size = entry.Size;
        RenderStarted?.Invoke(scene, economy);

        _runJob(() =>
        {
            Bitmap? bitmap = null;
            Exception? failure = null;
            Thread job = Thread.CurrentThread;
            ThreadPriority priority = job.Priority;
            try
            {
                // Economy renders run below normal priority, and the thread pool thread's priority
                // is restored afterwards.
                if (economy) job.Priority = ThreadPriority.BelowNormal;
                bitmap = _render(scene, size, entry.Renderers, entry.SortScratch, renderCancellation);
            }
            catch (Exception ex) // One slide must never black out the whole list.
            {
                failure = ex;
            }
            finally
            {
                if (economy) job.Priority = priority;
            }
            // All entry and counter state is touched only on the UI thread; the job only posts its
            // result back.
            Dispatcher.UIThread.Post(
                () => CompleteRender(scene, entry, fp, economy, bitmap, failure, size),
                DispatcherPriority.Background);
        });
    }

    internal static Bitmap? RenderBitmap(
        Scene scene, PixelSize size,
        Dictionary<SceneElement, IDirectCanvasRenderer> renderers,
        List<SceneElement> sortScratch,
        CancellationToken cancellationToken)
    {
        using SKImage? image = SlideThumbnailRenderer.RenderToSKImage(
            scene, size.Width, size.Height, renderers, sortScratch, cancellationToken, true);
        // The pixels are handed to the Avalonia bitmap while the image is still alive.
        if (image is null) return null;
        using SKPixmap? pixmap = image.PeekPixels();
        if (pixmap is null) return null;
        return new Bitmap(
            PixelFormat.Bgra8888, AlphaFormat.Premul,
            pixmap.GetPixels(), new PixelSize(pixmap.Width, pixmap.Height),
            new Vector(96, 96), pixmap.RowBytes);
    }

    private void CompleteRender(
        Scene scene, Entry entry, long fp, bool economy, Bitmap? bitmap, Exception? failure,
        PixelSize size)
    {
        // In-flight bookkeeping is undone first, so a retired or disposed entry still frees its
        // scheduler slot.
        entry.InFlight = false;
        entry.Cancellation?.Dispose();
        entry.Cancellation = null;
        if (economy)
        {
            _economyInFlight = false;
            // Stopwatch ticks: with the default pause, 0.25 s times Frequency is added to now.
            _economyNotBefore = Stopwatch.GetTimestamp() + (long)(EconomyPause.TotalSeconds * Stopwatch.Frequency);
        }
        else
        {
            _visibleInFlight--;
        }

        // A retired or disposed entry is no longer in _entries, so nothing may be published; only
        // the job's output is released.
        if (_disposed || entry.Retired)
        {
            if (failure is OperationCanceledException) _cancelledRenders++;
            bitmap?.Dispose();
            DisposeRenderers(entry);
            return;
        }
        if (failure is not null)
        {
            DiagnosticsLogger.Warn("SlideThumbnailService",
                $"Thumbnail render failed: scene={scene.Metadata.Id}: {failure.GetType().Name}: {failure.Message}");
            // Recording the failed fingerprint stops the scene from being retried until its
            // content changes.
            entry.RenderedFp = fp; // say nothing: a broken slide stays a placeholder
        }
        else if (bitmap is not null)
        {
            Bitmap? previous = entry.Bitmap;
            entry.Bitmap = bitmap;
            // A render at a size that has since changed stays stale, so the new size is rendered.
            if (size == entry.Size) entry.RenderedFp = fp;
            ThumbnailUpdated?.Invoke(scene);
            previous?.Dispose(); // AFTER the update: subscribers have already rebound
        }
        // Inactive scenes and failed renders drop their laid-out renderers; visible scenes keep
        // them for the next render.
        if (failure is not null || !_refs.ContainsKey(scene))
            ReleaseLaidOutRenderers(scene, entry);
    }

    // ---------------- order ----------------

    private void RebuildOrderIndex()
    {
        if (!_orderDirty) return;
        _orderDirty = false;
        _orderIndex.Clear();
        if (_order is null) return;
        for (int i = 0; i < _order.Count; i++) _orderIndex[_order[i]] = i;
    }

    /// <summary>
    /// A scene that is not in the list any more sorts last: it cannot be "adjacent", and it
    /// must not widen the visible block over the scenes the user can see.
    /// </summary>
    private int OrderOf(Scene scene)
        => _orderIndex.TryGetValue(scene, out int index) ? index : int.MaxValue;

    /// <summary>
    /// Fits the scene's aspect ratio into the long edge of <paramref name="reference"/>.
    /// </summary>
    private static PixelSize SizeFor(Scene scene, PixelSize reference)
    {
        int longEdge = Math.Max(reference.Width, reference.Height);
        // An unset scene size falls back to 16:9 so the aspect ratio never divides by zero.
        double w = scene.Metadata.Size.Width > 0 ? scene.Metadata.Size.Width : 1920;
        double h = scene.Metadata.Size.Height > 0 ? scene.Metadata.Size.Height : 1080;
        double aspect = w / h;
        // For example, a 256 long edge and a 4:3 scene give 256x192; a 9:16 scene gives 144x256.
        return aspect >= 1
            ? Clamp(new PixelSize(longEdge, (int)Math.Round(longEdge / aspect)))
            : Clamp(new PixelSize((int)Math.Round(longEdge * aspect), longEdge));
    }

    /// <summary>
    /// Zero or negative sides default to 160x90; each side is then held to 16..1024.
    /// </summary>
    private static PixelSize Clamp(PixelSize s) => new(
        Math.Clamp(s.Width <= 0 ? 160 : s.Width, 16, 1024),
        Math.Clamp(s.Height <= 0 ? 90 : s.Height, 16, 1024));

    /// <summary>Writes <paramref name="scene"/> as a PNG.
    ///
    /// <b>Renders with its own renderers</b>, created for this call and disposed afterwards,
    /// so it never touches an entry's cache. Returns false when nothing could be written.
    /// </summary>
    public bool ExportPng(Scene? scene, PixelSize size, string filePath)
    {
        if (scene is null || string.IsNullOrEmpty(filePath)) return false;
        var renderers = new Dictionary<SceneElement, IDirectCanvasRenderer>();
        try
        {
            // Its own renderers — never an entry's — so a diagnostic export cannot contend
            // with, or corrupt, a render already in flight.
            using SKImage? image = SlideThumbnailRenderer.RenderToSKImage(
                scene, size.Width, size.Height, renderers, _sorted, default, false);
            if (image is null) return false;
            using SKData? png = image.Encode(SKEncodedImageFormat.Png, 100);
            if (png is null) return false;
            using FileStream stream = File.Create(filePath);
            png.SaveTo(stream);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("SlideThumbnailService",
                $"ExportPng failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, since these renderers belong to this
            // call only.
            foreach (var r in renderers.Values) r.Dispose();
        }
    }

    // ---------------- lifetime ----------------

    /// <summary>Nothing above <see cref="InactiveCap"/> inactive entries may live: a project
    /// can have hundreds of scenes, so LRU trimming is the only thing standing between this and
    /// one bitmap per scene ever visited. Visible entries are never in the list, so they are
    /// never trimmed.</summary>
    private void TrimInactive()
    {
        while (_inactiveLru.Count > InactiveCap)
        {
            // Evicts from the head, the scene deactivated longest ago.
            Scene oldest = _inactiveLru.First!.Value;
            _inactiveLru.RemoveFirst();
            DisposeEntry(oldest);
        }
    }

    private void DisposeEntry(Scene scene)
    {
        if (!_entries.Remove(scene, out Entry? entry)) return;
        _entryEvictions++;
        entry.Bitmap?.Dispose();
        entry.Bitmap = null;
        // The running job still uses the renderers, so disposing them is left to CompleteRender.
        if (entry.InFlight) { RetireInFlight(entry); return; }
        DisposeRenderers(entry);
    }

    /// <summary>A no-op when the entry holds no laid-out renderers.</summary>
    private void ReleaseLaidOutRenderers(Scene scene, Entry entry)
    {
        if (!entry.RenderersLaidOut) return;
        DisposeRenderers(entry);
        // Counted only when laid-out renderers are released, not on every call.
        _rendererReleases++;
    }

    private static void DisposeRenderers(Entry entry)
    {
        foreach (var renderer in entry.Renderers.Values) renderer.Dispose();
        entry.Renderers.Clear();
        entry.RenderersLaidOut = false;
    }

    /// <summary>Test/diagnostics snapshot of the renderers an entry holds; empty when the
    /// scene has no entry.</summary>
    internal IReadOnlyList<IDirectCanvasRenderer> RenderersOf(Scene scene)
        => _entries.TryGetValue(scene, out Entry? entry)
            ? entry.Renderers.Values.ToArray()
            : Array.Empty<IDirectCanvasRenderer>();

    /// <summary>
    /// Live counters for the memory gauges. The size components count what the entries hold
    /// right now, not a high-water mark; renderers of an in-flight entry are not read.
    /// </summary>
    internal ThumbnailCacheDiagnostics Diagnostics
    {
        get
        {
            int renderers = 0;
            int layoutBearing = 0;
            long bitmapBytes = 0;
            long rasterBytes = 0;
            long sourceBytes = 0;
            foreach (Entry entry in _entries.Values)
            {
                renderers += entry.Renderers.Count;
                if (entry.RenderersLaidOut) layoutBearing++;
                if (entry.Bitmap is { } bitmap)
                    bitmapBytes += (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4;
                // A job may be mutating an in-flight entry's renderers, so their raster sizes are
                // not read.
                if (!entry.InFlight)
                    foreach (IDirectCanvasRenderer renderer in entry.Renderers.Values)
                        if (renderer is IOutputScaledRaster raster)
                        {
                            rasterBytes += raster.RetainedRasterBytes;
                            sourceBytes += raster.RetainedSourceBytes;
                        }
            }
            return new ThumbnailCacheDiagnostics(
                _entries.Count, _inactiveLru.Count, bitmapBytes, renderers,
                layoutBearing, _rendererReleases, _entryEvictions,
                rasterBytes, sourceBytes, _cancelledRenders);
        }
    }

    private void PublishDiagnostics()
    {
        ThumbnailCacheDiagnostics diagnostics = Diagnostics;
        // Record equality skips publishing when no counter changed since the last pass.
        if (diagnostics == _publishedDiagnostics) return;
        _publishedDiagnostics = diagnostics;
        MemoryCacheGauges.PublishThumbnails(diagnostics);
    }

    private static void RetireInFlight(Entry entry)
    {
        entry.Retired = true; // CompleteRender owns disposal — the running job still uses the renderers
        // Cancel lets the job end early; its result still posts to CompleteRender, which sees
        // Retired.
        entry.Cancellation?.Cancel();
    }

    /// <summary>
    /// Terminal, and total: <b>after</b> Dispose nothing observable may change.
    /// An in-flight job can still finish; when it posts, CompleteRender sees the disposed
    /// service and only releases what the job produced. So: no events, no entries, ever again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer = null;
        }
        // Detaches from the order's change notifications.
        SetSceneOrder(null);
        // Entries HOLD their bitmaps (Entry.Bitmap), so the same loop that stops the renderers
        // must release those too.
        foreach (Entry entry in _entries.Values)
        {
            entry.Bitmap?.Dispose();
            entry.Bitmap = null;
            if (entry.InFlight) RetireInFlight(entry); // CompleteRender owns its disposal
            else DisposeRenderers(entry);
        }
        _entries.Clear();
        _refs.Clear();
        _inactiveLru.Clear();
        ThumbnailUpdated = null; // No subscriber may outlive a detached service.
        // Gauges are reset to zero so they do not show memory this service has released.
        MemoryCacheGauges.PublishThumbnails(default);
    }

    private sealed class Entry
    {
        public Bitmap? Bitmap;
        public PixelSize Size;
        public bool InFlight;
        public bool Retired;
        public CancellationTokenSource? Cancellation;
        public bool RenderersLaidOut;
        public long RenderedFp = long.MinValue;
        public long PendingFp = long.MinValue;
        public readonly Dictionary<SceneElement, IDirectCanvasRenderer> Renderers = new();
        public readonly List<SceneElement> SortScratch = new();
    }
}
