/*
 * Keeps a bounded, reference-counted cache of PDF pages rendered to bitmaps at an exact pixel
 * size, shared by every caller asking for the same path, page and size. Acquire either returns an
 * existing entry or reserves memory for a new one and queues it. A single lazily started
 * background thread drains two queues, visible before background, and calls Render on each job.
 * Callers keep their reference until Release, wait on Completion and then read Image, which stays
 * null unless rendering succeeded. All queue, dictionary, byte-budget and reference-count changes
 * happen under Gate.
 */
using System.Diagnostics;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

internal static class PdfPageRasterCache
{
    /// <summary>
    /// Entries match only on the exact path string, the 1-based page and the pixel size, so two
    /// spellings of one file give two entries.
    /// </summary>
    internal readonly record struct Key(string Path, int Page, int Width, int Height);

    internal sealed class Entry
    {
        /// <summary>
        /// Status moves from Pending to Ready or Failed; it stays Pending if the job is cancelled
        /// or abandoned.
        /// </summary>
        private const int Pending = 0;
        private const int Ready = 1;
        private const int Failed = -1;

        private readonly Key _key;
        private readonly long _bytes;
        private readonly long _queuedAt = Stopwatch.GetTimestamp();
        /// <summary>
        /// TrySetResult is also called while Gate is held, so continuations run asynchronously
        /// rather than inside the lock.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Non-null only while the entry waits in PendingVisible or PendingBackground.
        /// </summary>
        private LinkedListNode<Entry>? _pendingNode;
        private int _references;
        private SKBitmap? _bitmap;
        private SKImage? _image;
        private int _status;
        private int _sourceIsOpen;

        internal Entry(Key key)
        {
            _key = key;
            // Four bytes per pixel, so a 1000x800 raster reserves 3,200,000 bytes of the 128 MiB
            // budget.
            _bytes = (long)key.Width * key.Height * 4;
            // Cache reference plus producer reference.
            _references = 2;
        }

        /// <summary>
        /// The Ready status is written after _image is assigned, so a reader that sees Ready also
        /// sees the image.
        /// </summary>
        internal SKImage? Image => Volatile.Read(ref _status) == Ready ? _image : null;
        internal int Status => Volatile.Read(ref _status);
        internal bool SourceIsOpen => Volatile.Read(ref _sourceIsOpen) != 0;
        internal Task Completion => _completion.Task;

        internal void Release()
        {
            lock (Gate)
            {
                _references--;
                // A count of 1 with a queued node means only the worker's reference is left and
                // the job has not started, so both references are dropped at once.
                if (_references == 1 && _pendingNode is { } node)
                {
                    // No slot needs it; drop the job before it starts.
                    node.List!.Remove(node);
                    _pendingNode = null;
                    _references--;
                    _cancelledJobs++;
                    _completion.TrySetResult();
                }
                if (_references != 0) return;
                Entries.Remove(_key);
                _reservedBytes -= _bytes;
                // Bumping the version tells callers refused by Acquire that bytes or an entry slot
                // have been freed.
                Interlocked.Increment(ref _availabilityVersion);
                _image?.Dispose();
                _bitmap?.Dispose();
                _image = null;
                _bitmap = null;
            }
        }

        /// <summary>
        /// Acquire calls this inside Gate, the same lock Release uses.
        /// </summary>
        internal void AddReference() => _references++;

        internal void Promote(PdfRasterPriority priority)
        {
            // Only a still-pending job can move, and only from the background queue to the tail of
            // the visible queue.
            if (priority != PdfRasterPriority.Visible || Status != Pending) return;
            lock (PdfPageRasterCache.Gate)
                if (_pendingNode is { } node && ReferenceEquals(node.List, PendingBackground))
                {
                    PendingBackground.Remove(node); PendingVisible.AddLast(node);
                }
        }

        /// <summary>
        /// Called by Acquire while Gate is held.
        /// </summary>
        internal void Enqueue(PdfRasterPriority priority)
        {
            var queue = priority == PdfRasterPriority.Visible
                ? PendingVisible
                : PendingBackground;
            _pendingNode = queue.AddLast(this);
        }

        internal void Dequeue()
        {
            var node = _pendingNode!;
            node.List!.Remove(node);
            _pendingNode = null;
        }

        internal void Render()
        {
            var start = Stopwatch.GetTimestamp();
            try
            {
                // If every caller released before the worker reached this job, it skips the
                // render; the finally block still drops the worker's reference.
                lock (Gate)
                    if (_references == 1) return; // Released before this owned job began.
                using var stream = OpenSourceStream(_key.Path);
                Volatile.Write(ref _sourceIsOpen, 1);
                if (stream.Length > MaxSourceBytes) throw new InvalidDataException("PDF raster source exceeds the source budget.");
                var pageSize = PDFtoImage.Conversion.GetPageSize(stream, _key.Page - 1, leaveOpen: true, password: null);
                // GetPageSize read from the stream, which was left open, so it is rewound before
                // rendering.
                stream.Position = 0;
                // This is 72 times the mean of the two pixel-to-point ratios; a 612x792 point page
                // requested at 1275x1650 gives 36*(2.0833+2.0833) = 150.
                var scale = Math.Round(36d * (_key.Width / (double)pageSize.Width + _key.Height / (double)pageSize.Height));
                // Prefer an exact DPI when it yields the requested pixel size.
                var options = new PDFtoImage.RenderOptions(Width: _key.Width, Height: _key.Height, BackgroundColor: SKColors.White);
                // The DPI is used only if it reproduces both requested dimensions exactly, as
                // 612*150/72 = 1275 and 792*150/72 = 1650 do; otherwise the explicit width and
                // height are used.
                if (double.IsFinite(scale) && scale >= 1 && scale <= int.MaxValue &&
                    (int)(pageSize.Width * ((float)scale / 72f)) == _key.Width &&
                    (int)(pageSize.Height * ((float)scale / 72f)) == _key.Height)
                    options = new PDFtoImage.RenderOptions(Dpi: (int)scale, BackgroundColor: SKColors.White);
                _bitmap = PDFtoImage.Conversion.ToImage(stream, _key.Page - 1, false, null, options);
                // If callers released during rendering, the bitmap is not wrapped; the Release in
                // the finally block disposes it.
                lock (Gate) if (_references == 1) return;
                _image = SKImage.FromPixels(_bitmap.Info, _bitmap.GetPixels(), _bitmap.RowBytes)
                    ?? throw new InvalidDataException("Cannot wrap the PDF page raster.");
                Volatile.Write(ref _status, Ready);
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _status, Failed);
                Diagnostics.DiagnosticsLogger.Warn("PdfPageRasterCache", "Native PDF raster unavailable: " + ex.Message);
            }
            finally
            {
                Volatile.Write(ref _sourceIsOpen, 0);
                // Dropping the worker's reference may free the entry when no caller holds it;
                // Completion is signalled in every case.
                Release(); _completion.TrySetResult();
                Diagnostics.DiagnosticsLogger.Metric("PdfPageRasterCache", "queue_ms", Stopwatch.GetElapsedTime(_queuedAt, start).TotalMilliseconds);
                Diagnostics.DiagnosticsLogger.Metric("PdfPageRasterCache", "render_ms", Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            }
        }
    }

    private static readonly Lock Gate = new();
    private static readonly Dictionary<Key, Entry> Entries = [];
    private static readonly LinkedList<Entry> PendingBackground = [];
    private static readonly LinkedList<Entry> PendingVisible = [];
    private static int _visibleBurst;
    private static long _availabilityVersion;
    private static long _cancelledJobs;
    private const long MaxBytes = 128 * 1024 * 1024;
    private const long MaxSourceBytes = 256 * 1024 * 1024;
    private static long _reservedBytes;
    private static bool _workerRunning;
    internal static long AvailabilityVersion => Volatile.Read(ref _availabilityVersion);

    /// <summary>
    /// Returns null and logs instead of throwing when the path cannot be resolved.
    /// </summary>
    internal static string? NormalizeSourcePath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            Diagnostics.DiagnosticsLogger.Warn("PdfPageRasterCache", "PDF source path unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Other readers and deletion of the file are allowed while the stream is open.
    /// </summary>
    internal static FileStream OpenSourceStream(string path) => new(
        path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

    internal static Entry? Acquire(string path, int page, int width, int height)
        => Acquire(path, page, width, height, out _);

    /// <summary>
    /// On success the caller owns one reference and must call Release. On refusal for capacity,
    /// retryVersion holds the current AvailabilityVersion, so the caller can retry once it changes;
    /// invalid input leaves it at -1.
    /// </summary>
    internal static Entry? Acquire(
        string path, int page, int width, int height, out long retryVersion,
        PdfRasterPriority priority = PdfRasterPriority.Visible)
    {
        retryVersion = -1;
        // Pages are 1-based; each side is capped at 8192 and the area at 16,777,216 pixels.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) ||
            page < 1 || width < 1 || height < 1 ||
            width > 8192 || height > 8192 || (long)width * height > 16777216L)
            return null;
        var key = new Key(path, page, width, height);
        lock (Gate)
        {
            if (Entries.TryGetValue(key, out var existing))
            {
                existing.AddReference();
                existing.Promote(priority);
                return existing;
            }
            var bytes = (long)width * height * 4;
            // Background requests stop at 7 queued jobs, leaving the eighth slot for visible work.
            var limit = priority == PdfRasterPriority.Visible ? 8 : 7;
            if (Entries.Count >= 16 || PendingVisible.Count + PendingBackground.Count >= limit ||
                _reservedBytes + bytes > MaxBytes)
            {
                retryVersion = AvailabilityVersion; return null;
            }
            var created = new Entry(key);
            Entries.Add(key, created); _reservedBytes += bytes;
            created.Enqueue(priority);
            // The worker thread exits when both queues are empty, so the next Acquire starts a new
            // one.
            if (!_workerRunning)
            {
                _workerRunning = true;
                var thread = new Thread(RunWorker) { IsBackground = true, Name = "PDF-raster" };
                // If the thread cannot start, Release drops the caller's reference, which also
                // cancels the queued job and removes the entry.
                try { thread.Start(); }
                catch { _workerRunning = false; created.Release(); throw; }
            }
            return created;
        }
    }

    private static void RunWorker()
    {
        while (true)
        {
            Entry? job;
            lock (Gate)
            {
                job = DequeueNextUnderLock();
                // The flag is cleared under the same lock Acquire checks, so a job queued after
                // this point starts a fresh worker.
                if (job is null) { _workerRunning = false; return; }
            }
            job.Render();
        }
    }

    private static Entry? DequeueNextUnderLock()
    {
        // Visible jobs win until four run in a row; then, if background work waits, one background
        // job runs and the count resets to 0.
        var queue = PendingVisible.Count > 0 && (_visibleBurst < 4 || PendingBackground.Count == 0)
            ? PendingVisible : PendingBackground;
        var first = queue.First;
        if (first is null) { _visibleBurst = 0; return null; }
        var job = first.Value;
        job.Dequeue();
        _visibleBurst = ReferenceEquals(queue, PendingVisible) ? Math.Min(4, _visibleBurst + 1) : 0;
        // Taking a job frees a queue slot that Acquire counts against its limit.
        Interlocked.Increment(ref _availabilityVersion);
        return job;
    }

    /// <summary>
    /// Returns queue lengths, entry count, reserved bytes and cancelled jobs, read together under
    /// Gate.
    /// </summary>
    internal static (int visible, int background, int entries, long bytes, long cancelled) Snapshot()
    {
        lock (Gate) return (PendingVisible.Count, PendingBackground.Count, Entries.Count, _reservedBytes, _cancelledJobs);
    }
}
