/*
 * Decodes an animated GIF with SkiaSharp into a small set of BGRA bitmaps and hands the most
 * recently decoded one to readers as leased frames. The GIF is loaded on construction and reloaded
 * when the image properties change, while the loop and autoplay settings drive looping, play and
 * pause. Two locks split the state: _codecGate guards the codec, frame tables, timer and playback
 * position, and _frameGate guards the decode slots, their lease tokens and which slot is
 * published. Code holding the codec gate may take the frame gate inside it, but no code takes them
 * in the reverse order. A one-shot thread-pool timer steps frames, and each tick rearms it with
 * the next frame's delay. Ticks whose generation no longer matches are ignored, and slots still
 * leased when the codec is dropped are retired and disposed on their last release.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// A CPU frame provider for animated GIF images, decoding individual frames via <see cref="SKCodec"/>
/// and publishing each as a BGRA <see cref="FrameData"/>. Frame timing is driven by an internal
/// high-resolution timer using the per-frame delays read from the GIF codec. Latest-frame-wins —
/// the provider never accumulates frames beyond one in-flight publish.
///
/// <para>
/// Lifecycle: construct → auto-loads the GIF from <see cref="SceneElement"/>'s
/// <see cref="ImageProperties.AbsoluteImagePath"/>. <see cref="TryAcquireFrame"/> returns the current
/// decoded frame as a pooled BGRA bitmap. The timer advances through frames in a loop
/// (<see cref="ImageProperties.Loop"/>) or stops at the last frame.
/// </para>
///
/// <para>
/// Thread-safe: the internal animation timer runs on a ThreadPool thread; the owned current-frame
/// bitmap is disposed and replaced while holding <see cref="_frameGate"/>. Acquire/Release
/// wraps frame access in <c>_frameGate</c>.
/// </para>
/// </summary>
public sealed class GifFrameProvider : ILeasedFrameProvider, IFrameLeaseOwner, Diagnostics.IAnimatedImageMemorySource
{
    /// <summary>
    /// Bitmaps allocated per load. One is normally published, so if readers keep the others leased,
    /// TryRentDecodeSlot finds none free and that frame is skipped.
    /// </summary>
    private const int DecodeSlotCount = 3;
    /// <summary>
    /// Shared by all instances so each provider draws a distinct nonzero generation at
    /// construction.
    /// </summary>
    private static long s_providerGeneration;

    private readonly SceneElement _element;
    private readonly ImageProperties _properties;
    private readonly Action? _onFrameReceived;
    private readonly Lock _codecGate = new();
    private readonly Lock _frameGate = new();
    /// <summary>
    /// Stamped into every lease identity; ReleaseFrame ignores identities whose owner generation
    /// differs.
    /// </summary>
    private readonly long _providerGeneration = NextNonZero(ref s_providerGeneration);
    /// <summary>
    /// Slots of the current load only, searched when renting and cleared on retirement.
    /// </summary>
    private readonly List<DecodeSlot> _decodeSlots = new();
    /// <summary>
    /// Every slot not yet disposed, keyed by index, including retired slots still leased.
    /// ReleaseFrame looks slots up here, and once the provider is disposed an empty map lets the
    /// memory gauge registration end.
    /// </summary>
    private readonly Dictionary<int, DecodeSlot> _allDecodeSlots = new();
    /// <summary>
    /// Only ever increases, so a slot index is never reused across loads and a lease from an old
    /// load cannot match a newer slot.
    /// </summary>
    private int _nextDecodeSlotIndex;

    private SKCodec? _codec;
    private int _frameCount;
    private int _currentFrameIndex;
    private DecodeSlot? _publishedSlot;
    /// <summary>
    /// Incremented on each publish and when a visible frame is cleared, so pollers of FrameVersion
    /// notice both.
    /// </summary>
    private long _frameVersion;
    private long _nextLeaseToken;
    private int[] _frameDurations = Array.Empty<int>(); // ms per frame
    /// <summary>
    /// Holds one more entry than there are frames: entry i is where frame i starts and the last
    /// entry is the total duration. For example, delays of 50, 100 and 20 ms give offsets of 0, 50,
    /// 150 and 170 ms, stored as ticks.
    /// </summary>
    private long[] _frameOffsetsTicks = Array.Empty<long>(); // Position at the start of each frame.
    private System.Threading.Timer? _animationTimer;
    /// <summary>
    /// Bumped whenever a timer is created or playback stops; a tick carrying an older value returns
    /// without touching state.
    /// </summary>
    private long _timerGeneration;
    private volatile bool _isAnimating;
    private volatile bool _isLooping;
    /// <summary>
    /// Last autoplay value acted on, so property changes that leave autoplay alone neither play nor
    /// pause.
    /// </summary>
    private bool _lastAutoplay;
    private long _durationTicks;
    private long _positionTicks;
    private volatile bool _disposed;
    private string _loadedPath = string.Empty;
    /// <summary>
    /// Holds the first decode failure since the last load, and _reportedDecodeError holds the one
    /// already raised, so each distinct error fires DecodeFailed once.
    /// </summary>
    private Exception? _decodeError;
    private Exception? _reportedDecodeError;

    public GifFrameProvider(SceneElement element, Action? onFrameReceived = null)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _properties = element.GetProperties<ImageProperties>();
        _onFrameReceived = onFrameReceived;
        _lastAutoplay = _properties.Autoplay;
        _isLooping = _properties.Loop;

        // Subscription and gauge registration come before the first load, so if anything here
        // throws, the catch undoes both, marks the instance disposed and frees codec state before
        // rethrowing.
        try
        {
            _properties.Changed += OnPropertiesChanged;
            MemoryCacheGauges.RegisterAnimatedImage(this);
            TryLoadGif();
        }
        catch
        {
            _properties.Changed -= OnPropertiesChanged;
            MemoryCacheGauges.UnregisterAnimatedImage(this);
            _disposed = true;
            StopAnimation();
            using (_codecGate.EnterScope())
            {
                DisposeCodecResourcesUnderLock();
            }

            throw;
        }
    }

    // ── ILeasedFrameProvider.FrameVersion ──────────────────────

    public long FrameVersion => Interlocked.Read(ref _frameVersion);
    public FrameTimingMode TimingMode => FrameTimingMode.Sync;
    public long PresentationTimestampNs => 0L;
    public event Action? PlaybackStateChanged;
    public event Action<Exception>? DecodeFailed;

    // ── Playback control ───────────────────────────────────────

    public bool IsPlaying => _isAnimating;

    public bool IsLooping => _isLooping;

    /// <summary>
    /// Advances in whole-frame steps with each tick, to the start offset of the shown frame. After
    /// a seek it holds the exact clamped time instead.
    /// </summary>
    public TimeSpan Position => TimeSpan.FromTicks(Interlocked.Read(ref _positionTicks));

    public TimeSpan Duration => TimeSpan.FromTicks(Interlocked.Read(ref _durationTicks));

    /// <summary>
    /// Runs on every property change. Reload does nothing when the path and codec are unchanged,
    /// loop is re-read each time, and play or pause happens only when autoplay flips.
    /// </summary>
    private void OnPropertiesChanged()
    {
        if (_disposed) return;
        TryLoadGif();
        _isLooping = _properties.Loop;
        bool autoplay = _properties.Autoplay;
        if (autoplay == _lastAutoplay) return;

        _lastAutoplay = autoplay;
        if (autoplay)
        {
            Play();
            return;
        }

        Pause();
    }

    private void TryLoadGif()
    {
        string? path = _properties.AbsoluteImagePath;
        // An empty or missing path tears down the codec and frames. A frame event is raised only
        // if a frame had been visible, and a playback event only if animation was running.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            bool wasAnimating = StopAnimation();
            bool clearedFrame;
            using (_codecGate.EnterScope())
            {
                clearedFrame = HasPublishedFrame();
                DisposeCodecResourcesUnderLock();
                Volatile.Write(ref _loadedPath, string.Empty);
            }

            if (clearedFrame) NotifyFrameReceivedObservers();
            if (wasAnimating) NotifyPlaybackStateObservers();
            return;
        }

        using (_codecGate.EnterScope())
        {
            // The same path with a live codec means nothing changed. Failed loads leave the loaded
            // path empty, so the same path is tried again.
            if (string.Equals(path, Volatile.Read(ref _loadedPath), StringComparison.Ordinal) && _codec != null)
                return; // Already loaded.
        }

        LoadGif(path);
    }

    private void LoadGif(string path)
    {
        // Animation stops before the codec is replaced, so no tick advances across the reload.
        // wasAnimating later decides whether a playback event is needed.
        bool wasAnimating = StopAnimation();
        bool firstFrameDecoded = false, hadVisibleFrame, shouldAutoplay = false;
        using (_codecGate.EnterScope())
        {
            // Disposal may have happened between stopping the timer and taking the gate.
            if (_disposed) return;

            // Both error fields are cleared so that a failure during this load is reported even if
            // an earlier one was.
            Volatile.Write(ref _decodeError, null);
            Volatile.Write(ref _reportedDecodeError, null);
            hadVisibleFrame = HasPublishedFrame();
            DisposeCodecResourcesUnderLock();

            try
            {
                using var stream = SKFileStream.OpenStream(path)
                    ?? throw new IOException("Could not open the GIF stream.");
                using var data = SKData.Create(stream)
                    ?? throw new InvalidDataException("Could not read the GIF stream.");
                _codec = SKCodec.Create(data) ?? throw new InvalidDataException("SKCodec could not decode the GIF stream.");
                // A codec reporting no frames is treated as one still frame shown for 100 ms.
                _frameCount = _codec.FrameCount > 0 ? _codec.FrameCount : 1;
                _frameDurations = new int[_frameCount];
                _frameOffsetsTicks = new long[_frameCount + 1];
                for (int i = 0; i < _frameCount; i++)
                {
                    // Delays below 20 ms are raised to 20 ms. For example, a frame declaring 0 ms
                    // adds 20 ms, or 200,000 ticks, to the next offset.
                    int durationMs = _codec.FrameCount > 0
                        ? Math.Max(20, _codec.FrameInfo[i].Duration)
                        : 100;
                    _frameDurations[i] = durationMs;
                    _frameOffsetsTicks[i + 1] = _frameOffsetsTicks[i] + durationMs * TimeSpan.TicksPerMillisecond;
                }

                Interlocked.Exchange(ref _durationTicks, _frameOffsetsTicks[^1]);
                Interlocked.Exchange(ref _positionTicks, 0L);

                var info = _codec.Info;
                // Slot bitmaps take the codec's width and height but always use premultiplied
                // BGRA.
                InitializeDecodeSlots(info);
                Volatile.Write(ref _currentFrameIndex, 0);
                // Frame 0 is decoded synchronously, so the load counts as done only once a visible
                // frame exists.
                firstFrameDecoded = DecodeNextFrameUnderLock(0);
                if (!firstFrameDecoded)
                {
                    DiagnosticsLogger.Warn(nameof(GifFrameProvider), $"First frame decode failed for '{Path.GetFileName(path)}'; the source remains unloaded and can be retried.");
                    DisposeCodecResourcesUnderLock();
                    Volatile.Write(ref _loadedPath, string.Empty);
                }
                else
                {
                    Volatile.Write(ref _loadedPath, path);
                    // Single-frame images never autoplay.
                    shouldAutoplay = _frameCount > 1 && _properties.Autoplay;
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(GifFrameProvider), $"Load failed for '{Path.GetFileName(path)}': {ex}");
                DisposeCodecResourcesUnderLock();
                Volatile.Write(ref _loadedPath, string.Empty);
            }
        }

        // Observer callbacks run outside the codec gate. They must be able to call Stop/Seek.
        NotifyDecodeFailure();
        // A frame event is needed either when a new first frame appeared or when a previously
        // visible frame was cleared by this reload.
        if (firstFrameDecoded || hadVisibleFrame) NotifyFrameReceivedObservers();
        // Play raises its own playback event, so the else branch covers only a stop with no
        // restart.
        if (shouldAutoplay) Play();
        else if (wasAnimating) NotifyPlaybackStateObservers();
    }

    /// <summary>
    /// The caller must hold _codecGate. This rents a free slot, decodes the requested frame into it
    /// and publishes it. Any failure frees the slot again and leaves the previously published frame
    /// visible.
    /// </summary>
    private bool DecodeNextFrameUnderLock(int frameIndex)
    {
        SKCodec? codec = _codec;
        if (codec is null || _disposed) return false;

        var slot = TryRentDecodeSlot();
        if (slot is null)
        {
            DiagnosticsLogger.Warn(nameof(GifFrameProvider), $"Frame {frameIndex} skipped because every bounded decode slot is leased.");
            return false;
        }

        SKCodecResult result;
        try
        {
            var options = new SKCodecOptions(frameIndex);
            // Decodes the requested frame index straight into the slot bitmap's pixel memory.
            result = codec.GetPixels(slot.Bitmap.Info, slot.Bitmap.GetPixels(), options);
        }
        catch (ObjectDisposedException ex)
        {
            // A codec disposed mid-decode is only logged and is not recorded as a decode error.
            CancelDecodeSlot(slot);
            DiagnosticsLogger.Warn(nameof(GifFrameProvider), $"Decode skipped because codec was disposed: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            CancelDecodeSlot(slot);
            // CompareExchange keeps only the first error; later failures before the next load are
            // logged but not stored.
            Interlocked.CompareExchange(ref _decodeError, ex, null);
            DiagnosticsLogger.Error(nameof(GifFrameProvider), ex);
            return false;
        }

        if (result != SKCodecResult.Success)
        {
            CancelDecodeSlot(slot);
            Interlocked.CompareExchange(ref _decodeError, new InvalidDataException(
                $"GIF frame {frameIndex} decode failed: {result}."), null);
            DiagnosticsLogger.Warn(nameof(GifFrameProvider), $"Frame {frameIndex} decode returned {result}.");
            return false;
        }

        PublishDecodedSlot(slot);
        return true;
    }

    private void InitializeDecodeSlots(SKImageInfo info)
    {
        // Three is the fixed rendering watermark for an animated image. Object identities
        // rotate from a monotonic sequence and never come from a finite reusable pool.
        using (_frameGate.EnterScope())
        {
            for (int i = 0; i < DecodeSlotCount; i++)
            {
                int index = _nextDecodeSlotIndex++;
                var bitmap = new SKBitmap(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                var slot = new DecodeSlot(index, bitmap);
                _decodeSlots.Add(slot);
                _allDecodeSlots.Add(index, slot);
            }
        }
    }

    private DecodeSlot? TryRentDecodeSlot()
    {
        using (_frameGate.EnterScope())
        {
            foreach (var slot in _decodeSlots)
            {
                // A slot is free only if it is not published, not decoding and holds no leases.
                // Marking it decoding under the gate stops another rent from picking it.
                if (!slot.IsPublished && !slot.IsDecoding && slot.ActiveLeaseTokens.Count == 0)
                {
                    slot.IsDecoding = true;
                    return slot;
                }
            }
        }
        return null;
    }

    private void CancelDecodeSlot(DecodeSlot slot)
    {
        using (_frameGate.EnterScope()) slot.IsDecoding = false;
    }

    private void PublishDecodedSlot(DecodeSlot slot)
    {
        using (_frameGate.EnterScope())
        {
            var previous = _publishedSlot;
            // The previous slot stops being published and becomes rentable once its leases are
            // released. Versions come from _frameVersion, so they rise with each publish.
            if (previous is not null) previous.IsPublished = false;
            slot.IsDecoding = false;
            slot.IsPublished = true;
            slot.FrameVersion = Interlocked.Increment(ref _frameVersion);
            _publishedSlot = slot;
        }
    }

    public void Play()
    {
        bool loopedToStart = false;
        using (_codecGate.EnterScope())
        {
            // Unloaded sources and single-frame images never animate.
            if (_disposed || _isAnimating || _frameCount <= 1) return;
            int current = Volatile.Read(ref _currentFrameIndex);
            // A finished finite animation starts a new play-through; looping images continue.
            if (!_isLooping && current >= _frameCount - 1)
            {
                current = 0;
                Volatile.Write(ref _currentFrameIndex, current);
                Interlocked.Exchange(ref _positionTicks, 0L);
                loopedToStart = DecodeNextFrameUnderLock(current);
            }
            // The timer is one-shot and first fires after the current frame's delay; each tick
            // rearms it for the next frame.
            _isAnimating = true;
            long generation = ++_timerGeneration;
            _animationTimer = new System.Threading.Timer(OnTimerTick, generation,
                dueTime: _frameDurations[current], period: Timeout.Infinite);
        }
        // Events are raised after the gate is released, so handlers can call back into the
        // provider.
        if (loopedToStart) NotifyFrameReceivedObservers();
        NotifyPlaybackStateObservers();
    }

    public void Pause()
    {
        // Keeps the current frame and position; an event is raised only if playback was running.
        if (StopAnimation()) NotifyPlaybackStateObservers();
    }

    /// <summary>
    /// Stops animation and resets to the first frame.
    /// </summary>
    public void Stop()
    {
        bool wasAnimating = StopAnimation();
        bool firstFrameChanged = false;
        using (_codecGate.EnterScope())
        {
            if (!_disposed && _frameCount > 0)
            {
                // Frame 0 is decoded again only when another frame is showing. On frame 0 already,
                // only the position resets.
                if (Volatile.Read(ref _currentFrameIndex) != 0)
                {
                    Volatile.Write(ref _currentFrameIndex, 0);
                    firstFrameChanged = DecodeNextFrameUnderLock(0);
                }
                Interlocked.Exchange(ref _positionTicks, 0L);
            }
        }
        NotifyDecodeFailure();
        if (firstFrameChanged) NotifyFrameReceivedObservers();
        if (wasAnimating || firstFrameChanged) NotifyPlaybackStateObservers();
    }

    /// <summary>
    /// Seeks to the specified position, decoding the target GIF frame and continuing from it.
    /// Out-of-range positions are clamped.
    /// </summary>
    /// <param name="position">Target time within <c>[0, Duration]</c>.</param>
    /// <returns>A completed task after the bounded local frame decode completes.</returns>
    public Task SeekAsync(TimeSpan position)
    {
        bool decoded;
        System.Threading.Timer? replacedTimer = null;
        using (_codecGate.EnterScope())
        {
            if (_disposed || _frameCount <= 0) return Task.CompletedTask;
            long durationTicks = Interlocked.Read(ref _durationTicks);
            // For example, with offsets of 0, 50, 150 and 170 ms, a seek to 60 ms shows frame 1.
            // Any position at or past 170 ms, the full duration, shows the last frame.
            long clampedTicks = Math.Clamp(position.Ticks, 0L, durationTicks);
            int targetIndex = clampedTicks >= durationTicks ? _frameCount - 1 : FindFrameIndexUnderLock(clampedTicks);
            Volatile.Write(ref _currentFrameIndex, targetIndex);
            Interlocked.Exchange(ref _positionTicks, clampedTicks);
            decoded = DecodeNextFrameUnderLock(targetIndex);
            // While playing, the timer is replaced by one due at the end of the target frame,
            // measured from the seek point, with a minimum of 1 ms. Seeking to 60 ms in a frame
            // ending at 150 ms schedules the next step 90 ms later.
            if (_isAnimating)
            {
                long nextBoundaryTicks = _frameOffsetsTicks[targetIndex + 1];
                int remainingMs = Math.Max(1, (int)Math.Ceiling((nextBoundaryTicks - clampedTicks) / (double)TimeSpan.TicksPerMillisecond));
                // The replaced timer is disposed after the gate is released, and its queued ticks
                // carry the old generation.
                replacedTimer = _animationTimer;
                long generation = ++_timerGeneration;
                _animationTimer = new System.Threading.Timer(OnTimerTick, generation,
                    dueTime: remainingMs, period: Timeout.Infinite);
            }
        }

        replacedTimer?.Dispose();
        // Observers stay outside the codec lock because they may inspect provider state.
        NotifyDecodeFailure();
        if (decoded) NotifyFrameReceivedObservers();
        NotifyPlaybackStateObservers();
        return Task.CompletedTask;
    }

    private int FindFrameIndexUnderLock(long positionTicks)
    {
        // An exact hit on a frame start returns that frame, and Math.Min maps a hit on the final
        // total-duration entry to the last frame. On a miss, the complement is the first larger
        // offset, and the frame before it contains the position: 60 ms gives complement 2, so
        // frame 1.
        int exactIndex = Array.BinarySearch(_frameOffsetsTicks, positionTicks);
        if (exactIndex >= 0) return Math.Min(exactIndex, _frameCount - 1);
        return Math.Clamp(~exactIndex - 1, 0, _frameCount - 1);
    }

    // ── Animation timer ────────────────────────────────────────

    private bool StopAnimation()
    {
        bool wasAnimating;
        System.Threading.Timer? timer;
        using (_codecGate.EnterScope())
        {
            wasAnimating = _isAnimating;
            _isAnimating = false;
            // Bumping the generation makes a tick already queued return without effect.
            _timerGeneration++;
            timer = _animationTimer;
            _animationTimer = null;
        }

        // The timer is disposed outside the gate. The returned flag tells callers whether a
        // playback event is due.
        timer?.Dispose();
        return wasAnimating;
    }

    private void OnTimerTick(object? state)
    {
        // Exceptions are logged and never propagated out of the thread-pool callback.
        try { OnTimerTickCore(state); }
        catch (Exception ex) { DiagnosticsLogger.Error(nameof(GifFrameProvider), $"Animation timer callback failed: {ex}"); }
    }

    private void OnTimerTickCore(object? state)
    {
        // The timer state is the generation that was current when this timer was created.
        long generation; if (state is long g) generation = g; else { DiagnosticsLogger.Warn(nameof(GifFrameProvider), "Animation timer callback had no generation identity."); return; }
        int nextDue = 0;
        bool frameChanged = false;
        bool animationCompleted = false;
        System.Threading.Timer? completedTimer = null;
        System.Threading.Timer? scheduledTimer = null;

        using (_codecGate.EnterScope())
        {
            if (_disposed || !_isAnimating || generation != _timerGeneration || _frameCount <= 0) return;

            int current = Volatile.Read(ref _currentFrameIndex);
            // A non-looping animation that is already on its last frame ends here: the position
            // jumps to the full duration and the timer is discarded.
            if (!_isLooping && current >= _frameCount - 1)
            {
                _isAnimating = false;
                _timerGeneration++;
                completedTimer = _animationTimer;
                _animationTimer = null;
                Interlocked.Exchange(ref _positionTicks, Interlocked.Read(ref _durationTicks));
                animationCompleted = true;
            }
            else
            {
                // Wraps to frame 0 when looping. With three frames, frame 2 is followed by frame
                // 0.
                int next = (current + 1) % _frameCount;
                Volatile.Write(ref _currentFrameIndex, next);
                Interlocked.Exchange(ref _positionTicks, _frameOffsetsTicks[next]);
                frameChanged = DecodeNextFrameUnderLock(next);
                nextDue = _frameDurations[next];
                // The same timer is rearmed outside the gate with the new frame's delay.
                scheduledTimer = _animationTimer;
            }
        }

        completedTimer?.Dispose();
        NotifyDecodeFailure();
        if (frameChanged) NotifyFrameReceivedObservers();
        if (animationCompleted)
        {
            NotifyPlaybackStateObservers();
        }
        else
        {
            // If a seek or stop replaced this timer meanwhile, Change either throws or arms a tick
            // whose stale generation makes it return.
            try { scheduledTimer?.Change(nextDue, Timeout.Infinite); }
            catch (ObjectDisposedException) { /* Disposal may race the completion of this callback. */ }
        }
    }

    // ── ILeasedFrameProvider.TryAcquireFrame ────────────────────

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        // Each lease records a fresh nonzero token on the slot. While any token remains, the slot
        // cannot be rented for decoding or disposed.
        using var _ = _frameGate.EnterScope();
        var slot = _publishedSlot;
        if (_disposed || slot is null || !slot.IsPublished || slot.Bitmap.IsNull)
        {
            lease = default;
            return false;
        }

        long token = NextNonZero(ref _nextLeaseToken);
        slot.ActiveLeaseTokens.Add(token);
        // The identity binds the token, provider generation, slot index and the slot's frame
        // version, and ReleaseFrame checks all four. The frame carries a zero timestamp.
        lease = FrameReadLease.CreateOwned(
            new FrameData(slot.Bitmap, 0L, default),
            slot.FrameVersion,
            this,
            new FrameLeaseIdentity(token, _providerGeneration, slot.Index, slot.FrameVersion));
        return true;
    }

    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
		DecodeSlot? slotToDispose = null;
		bool disposeCacheRegistration = false;
		using (_frameGate.EnterScope())
		{
			// Releases for another provider or for a slot already disposed are ignored.
			if (identity.OwnerGeneration != _providerGeneration
				|| !_allDecodeSlots.TryGetValue(identity.ResourceSlot, out var slot))
				return;

			// The retirement snapshot and slot generation must identify the same frame. This prevents
			// concurrent release calls and a stale handle from touching a reused decode-slot object.
			if (slot.FrameVersion != identity.ResourceGeneration
				|| !slot.ActiveLeaseTokens.Remove(identity.LeaseToken))
				return;

			// A retired slot is disposed by whichever release removes its last token. If the
			// provider is disposed and this was the last slot, the gauge registration ends too.
			if (slot.IsRetired && slot.ActiveLeaseTokens.Count == 0)
			{
				slotToDispose = slot;
				_allDecodeSlots.Remove(slot.Index);
				disposeCacheRegistration = _disposed && _allDecodeSlots.Count == 0;
			}
		}

        // The bitmap is freed and the gauge unregistered after the frame gate is released.
        slotToDispose?.Dispose();
        if (disposeCacheRegistration)
            MemoryCacheGauges.UnregisterAnimatedImage(this);
    }

    private void DisposeCodecResourcesUnderLock()
    {
        // The caller must hold _codecGate. This empties all codec state and retires every slot. If
        // a frame had been published, bumping the version tells pollers that the frame is gone.
        bool hadFrame = HasPublishedFrame();
        var codec = _codec;
        _codec = null;
        codec?.Dispose();
        _frameCount = 0;
        _frameDurations = Array.Empty<int>();
        _frameOffsetsTicks = Array.Empty<long>();
        Volatile.Write(ref _currentFrameIndex, 0);
        Interlocked.Exchange(ref _durationTicks, 0L);
        Interlocked.Exchange(ref _positionTicks, 0L);
        RetireDecodeSlots();
        if (hadFrame) Interlocked.Increment(ref _frameVersion);
    }

    private bool HasPublishedFrame()
    {
        using (_frameGate.EnterScope()) return _publishedSlot is not null;
    }

    private void RetireDecodeSlots()
    {
        // Slots with no leases are unindexed here and disposed after the frame gate is released.
        var dormant = new List<DecodeSlot>();
        using (_frameGate.EnterScope())
        {
            _publishedSlot = null;
            foreach (var slot in _decodeSlots)
            {
                slot.IsPublished = false;
                slot.IsDecoding = false;
                slot.IsRetired = true;
                if (slot.ActiveLeaseTokens.Count == 0)
                {
                    dormant.Add(slot);
                    _allDecodeSlots.Remove(slot.Index);
                }
            }
            _decodeSlots.Clear();
        }
        // Leased slots remain indexed until every owner grants release.
        foreach (var slot in dormant) slot.Dispose();
    }

    private static long NextNonZero(ref long value)
    {
        // A second increment skips zero on wraparound, so the returned value is never zero.
        long generation = Interlocked.Increment(ref value);
        if (generation == 0L) generation = Interlocked.Increment(ref value);
        return generation;
    }

    /// <summary>
    /// Pairs one decode bitmap with its flags, the version of the frame it holds and the tokens of
    /// open leases. Every read and write of this state happens under _frameGate.
    /// </summary>
    private sealed class DecodeSlot : IDisposable
    {
        private int _disposed;
        public DecodeSlot(int index, SKBitmap bitmap)
        {
            Index = index;
            Bitmap = bitmap;
        }

        public int Index { get; }
        public SKBitmap Bitmap { get; }
        public HashSet<long> ActiveLeaseTokens { get; } = new();
        public bool IsPublished { get; set; }
        public bool IsDecoding { get; set; }
        public bool IsRetired { get; set; }
        public long FrameVersion { get; set; }
        public void Dispose()
        {
            // The exchange makes a second Dispose do nothing, whether it comes from retirement or
            // from the last release.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Bitmap.Dispose();
        }
    }

    private void NotifyDecodeFailure()
    {
        Exception? failure = Volatile.Read(ref _decodeError);
        if (failure is null || Interlocked.Exchange(ref _reportedDecodeError, failure) == failure)
            return; // Report one distinct decode error, not one event per subsequent frame tick.

        // Each handler runs on its own, so one that throws is logged and the rest still run.
        var observers = DecodeFailed;
        if (observers is null) return;
        foreach (Action<Exception> observer in observers.GetInvocationList())
        {
            try { observer(failure); }
            catch (Exception ex) { DiagnosticsLogger.Error(nameof(GifFrameProvider), ex); }
        }
    }

    private void NotifyFrameReceivedObservers() => NotifyObservers(_onFrameReceived, "frame received");

    private void NotifyPlaybackStateObservers() => NotifyObservers(PlaybackStateChanged, "playback state changed");

    /// <summary>
    /// Each handler is called separately; a throwing one is logged, tagged with the channel name,
    /// and the rest still run.
    /// </summary>
    private static void NotifyObservers(Action? observers, string channel)
    {
        if (observers is null) return;
        foreach (Action observer in observers.GetInvocationList())
        {
            try { observer(); }
            catch (Exception ex) { DiagnosticsLogger.Error(nameof(GifFrameProvider), $"{channel} observer failed: {ex}"); }
        }
    }

    // ── IDisposable ────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so that loads, ticks, acquires and property changes racing with
        // disposal bail out.
        _disposed = true;

        _properties.Changed -= OnPropertiesChanged;
        StopAnimation();

        bool hasActiveLeases;
        using (_codecGate.EnterScope())
        {
            DisposeCodecResourcesUnderLock();
        }

        // If leases remain, the ReleaseFrame that disposes the last slot removes the gauge
        // registration later.
        using (_frameGate.EnterScope()) hasActiveLeases = _allDecodeSlots.Count != 0;
        if (!hasActiveLeases) MemoryCacheGauges.UnregisterAnimatedImage(this);
    }

    AnimatedImageMemoryDiagnostics IAnimatedImageMemorySource.SnapshotMemory()
    {
        long reusable = 0; long retiredAwaiting = 0; int retired = 0; int activeLeases = 0;
        using (_frameGate.EnterScope())
        {
            foreach (var slot in _allDecodeSlots.Values)
            {
                // Bytes per slot are row bytes times height; a 100x50 BGRA bitmap with 400-byte
                // rows counts 20,000. Retired slots still leased count as awaiting release, and
                // the others count as reusable.
                long bytes = (long)slot.Bitmap.RowBytes * slot.Bitmap.Height;
                activeLeases += slot.ActiveLeaseTokens.Count;
                if (slot.IsRetired) { retired++; retiredAwaiting += bytes; }
                else reusable += bytes;
            }
        }
        return new AnimatedImageMemoryDiagnostics(1, reusable, retired, retiredAwaiting, activeLeases);
    }

    void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity) => ReleaseFrame(in identity);
}
