/*
 * Buffers outgoing stream packets (native handles released through a caller-supplied callback) in
 * a fixed 4,000-slot FIFO ring guarded by one lock, and sheds queued non-key video under
 * congestion. Video entries are also threaded into per-class linked lists (keyframe, reference,
 * disposable) through a parallel next-slot array, so class heads, tails and the pending-DTS window
 * are found without scanning. A sweep does not remove entries: it bumps a per-class epoch, after
 * which entries stamped with the old epoch count as swept. TryDequeue skips swept entries and
 * releases them lazily, while SweepVideo compacts the ring and rebuilds the lists at once. Packet
 * handles are always released outside the main lock; batches go through a scratch array under a
 * second lock.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output.Streaming;

/// <summary>
/// Outcome of TryEnqueue: the admission result, how many queued video packets this call swept, and
/// the queue duration from the congestion policy, which is 0 when the incoming packet is not video
/// or no non-key video is pending.
/// </summary>
internal readonly record struct StreamingPacketQueueAdmission(
    StreamingPacketAdmissionResult Result,
    int SweptPackets,
    double QueueDurationMs);

internal sealed class StreamingPacketQueue : IDisposable
{
    /// <summary>
    /// Every parallel array below is indexed by the same physical slot, and _count may reach this
    /// limit even while some occupied slots hold swept entries awaiting release.
    /// </summary>
    private const int Capacity = 4_000;
    private readonly StreamingPacketQueueItem[] _packets = new StreamingPacketQueueItem[Capacity];
    /// <summary>
    /// Class epoch at enqueue time; a reference or disposable entry whose stamp differs from its
    /// current class epoch counts as swept. Keyframes and audio always stamp 0 and are never swept.
    /// </summary>
    private readonly int[] _packetEpochs = new int[Capacity];
    /// <summary>
    /// Slot of the next queued video packet of the same class, or -1; these links form singly
    /// linked FIFO lists whose ends are the head/tail fields below.
    /// </summary>
    private readonly int[] _nextVideoClassIndices = new int[Capacity];
    /// <summary>
    /// Monotonic enqueue number (the first packet gets 1, empty slots hold 0), used to order
    /// entries because slot order breaks once the ring wraps.
    /// </summary>
    private readonly long[] _packetSequences = new long[Capacity];
    /// <summary>
    /// Holds handles copied out under _lock so they can be released after it is dropped; sized to
    /// Capacity so a full ring fits.
    /// </summary>
    private readonly nint[] _releaseScratch = new nint[Capacity];
    private readonly Action<nint> _releasePacket;
    private readonly Lock _lock = new();
    /// <summary>
    /// Serializes SweepVideo and ReleaseAllQueuedPackets across both the copy and release phases,
    /// so one batch cannot overwrite another's handles in _releaseScratch.
    /// </summary>
    private readonly Lock _releaseBatchLock = new();
    private int _head;
    /// <summary>
    /// Occupied ring slots, including swept entries not yet released; live depth is _videoCount +
    /// _audioCount.
    /// </summary>
    private int _count;
    private int _videoCount;
    private int _audioCount;
    private int _disposableVideoCount;
    private int _referenceVideoCount;
    private int _nonKeyVideoCount;
    /// <summary>
    /// Head/tail slot pairs of the per-class lists; -1 means the class has no live entry.
    /// </summary>
    private int _keyframeHead = -1;
    private int _keyframeTail = -1;
    private int _referenceHead = -1;
    private int _referenceTail = -1;
    private int _disposableHead = -1;
    private int _disposableTail = -1;
    /// <summary>
    /// Highest live depth seen after an enqueue; never lowered, not even by Drain.
    /// </summary>
    private int _highWatermark;
    /// <summary>
    /// Lowest video priority (disposable 0, reference 1, keyframe 2) the next incoming video packet
    /// must meet; raised by sweeps and reset to 0 once a video packet passes.
    /// </summary>
    private int _minimumVideoPriority;
    /// <summary>
    /// Bumped by each sweep of its class; checked arithmetic makes overflow throw rather than wrap
    /// back to an old stamp.
    /// </summary>
    private int _disposableEpoch;
    private int _referenceEpoch;
    private long _nextPacketSequence;
    private long _firstPendingNonKeyVideoDtsUsec;
    private long _lastQueuedVideoDtsUsec;
    /// <summary>
    /// 0 while live, 1 once Dispose has run.
    /// </summary>
    private int _disposeState;
    private CallaVia.Studio.Engine.Diagnostics.OutputRuntimeMetricsSession? _runtimeMetrics;

    internal StreamingPacketQueue(Action<nint> releasePacket)
    {
        ArgumentNullException.ThrowIfNull(releasePacket);
        _releasePacket = releasePacket;
        // Slots start unlinked; -1 is the list terminator the class-list helpers rely on.
        Array.Fill(_nextVideoClassIndices, -1);
    }

    internal StreamingPacketQueueSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                // Depth fields count live packets only, so swept entries still sitting in the ring
                // are excluded.
                return new StreamingPacketQueueSnapshot(
                    _videoCount + _audioCount,
                    _highWatermark,
                    _videoCount,
                    _audioCount,
                    _nonKeyVideoCount,
                    _firstPendingNonKeyVideoDtsUsec,
                    _lastQueuedVideoDtsUsec);
            }
        }
    }

    internal bool IsEmpty
    {
        get
        {
            lock (_lock)
            {
                // Tests ring occupancy, so it stays false while swept entries await release even
                // if no live packet remains; TryDequeue then releases them and returns false.
                return _count == 0;
            }
        }
    }

    internal void AttachRuntimeMetrics(CallaVia.Studio.Engine.Diagnostics.OutputRuntimeMetricsSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only the first session attaches; a second call throws and leaves the first in place.
        if (Interlocked.CompareExchange(ref _runtimeMetrics, session, null) is not null)
        {
            throw new InvalidOperationException("Streaming packet queue already owns a runtime metrics session.");
        }

        lock (_lock)
        {
            // Publishes at once so the new session reflects packets queued before it attached.
            PublishRuntimeDepthUnderLock();
        }
    }

    internal void Enqueue(StreamingPacketQueueItem item)
    {
        ValidateItem(item);
        lock (_lock)
        {
            ThrowIfDisposed();
            // Throws on a full ring; unlike TryEnqueue there is no drop path here.
            EnqueueUnderLock(item);
            ObserveHighWatermarkUnderLock();
            PublishRuntimeDepthUnderLock();
        }
    }

    /// <summary>
    /// Applies the complete streaming admission transition under one queue lock:
    /// congestion sweep, class admission, enqueue/drop, and depth publication.
    /// The caller owns the packet handle edge and destroys a dropped packet.
    /// </summary>
    internal StreamingPacketQueueAdmission TryEnqueue(
        StreamingPacketQueueItem item,
        double frameRate,
        int dropThresholdMs,
        int pFrameDropThresholdMs,
        bool allowCongestionDrop)
    {
        ValidateItem(item);
        StreamingAdmissionPolicy.ValidateCongestionThresholds(dropThresholdMs, pFrameDropThresholdMs);
        int swept;
        StreamingPacketAdmissionResult result;
        double queueDurationMs;
        int releaseCount;
        lock (_lock)
        {
            ThrowIfDisposed();

            // Taken on pre-sweep counts and only fed to the congestion policy; admission is
            // decided again after any sweep.
            var initialAdmission = StreamingAdmissionPolicy.Decide(
                item.Class,
                _videoCount,
                _audioCount);
            StreamingAdmissionPolicy.CongestionDecision congestion;
            // Duration is measured only when incoming video could trigger a sweep of pending
            // non-key video.
            if (item.IsVideo && _nonKeyVideoCount > 0)
            {
                congestion = allowCongestionDrop
                    ? StreamingAdmissionPolicy.DecideCongestionSweep(
                        item.Class,
                        initialAdmission,
                        _lastQueuedVideoDtsUsec,
                        _firstPendingNonKeyVideoDtsUsec,
                        _videoCount,
                        frameRate,
                        dropThresholdMs,
                        pFrameDropThresholdMs)
                    : new StreamingAdmissionPolicy.CongestionDecision(
                        StreamingAdmissionPolicy.QueueDurationMs(
                            _lastQueuedVideoDtsUsec,
                            _firstPendingNonKeyVideoDtsUsec,
                            _videoCount,
                            frameRate),
                        StreamingAdmissionPolicy.CongestionSweep.None);
            }
            else
            {
                congestion = new StreamingAdmissionPolicy.CongestionDecision(
                    0d,
                    StreamingAdmissionPolicy.CongestionSweep.None);
            }
            queueDurationMs = congestion.QueueDurationMs;
            // The sweep only marks entries by epoch; their handles are released later by
            // TryDequeue, SweepVideo or Drain, not in this call.
            swept = congestion.Sweep == StreamingAdmissionPolicy.CongestionSweep.None
                ? 0
                : MarkVideoSweepUnderLock(
                    congestion.Sweep == StreamingAdmissionPolicy.CongestionSweep.Reference);

            // Re-decided with counts that now exclude the swept packets.
            var admission = StreamingAdmissionPolicy.Decide(item.Class, _videoCount, _audioCount);
            // _count includes swept-but-unreleased slots, so such slots still count toward a full
            // ring. A full ring fails terminally unless the item is non-key video, which is
            // dropped instead.
            if (admission == StreamingAdmissionPolicy.Admission.FailTerminal ||
                (_count >= Capacity && !item.IsNonKeyVideo))
            {
                result = StreamingPacketAdmissionResult.FailTerminal;
            }
            else if (_count >= Capacity ||
                     (allowCongestionDrop &&
                      (admission == StreamingAdmissionPolicy.Admission.DropCongestion ||
                       (item.IsVideo &&
                        !AcceptIncomingVideoPriorityUnderLock(item.Class)))))
            {
                result = StreamingPacketAdmissionResult.DroppedCongestion;
            }
            else
            {
                EnqueueUnderLock(item);
                ObserveHighWatermarkUnderLock();
                result = StreamingPacketAdmissionResult.Admitted;
            }

            // Published even when nothing was enqueued, because a sweep may have lowered live
            // depth.
            PublishRuntimeDepthUnderLock();
        }

        // The metric counts swept packets plus the incoming one when it was not admitted (dropped
        // or failed); e.g. 5 swept and a dropped item add 6.
        releaseCount = swept;
        if (result != StreamingPacketAdmissionResult.Admitted)
        {
            releaseCount++;
        }
        if (releaseCount > 0)
        {
            Volatile.Read(ref _runtimeMetrics)?.AddNetworkDropped(releaseCount);
        }
        return new StreamingPacketQueueAdmission(result, swept, queueDurationMs);
    }

    internal bool TryDequeue(out StreamingPacketQueueItem item)
    {
        // Each swept front entry is popped under the lock, released after the lock is dropped, and
        // the loop then tries the next front.
        while (true)
        {
            nint packetToRelease = nint.Zero;
            lock (_lock)
            {
                if (_count == 0)
                {
                    item = default;
                    return false;
                }

                var index = _head;
                item = _packets[index];
                var itemEpoch = _packetEpochs[index];
                _packets[index] = default;
                _packetEpochs[index] = 0;
                _packetSequences[index] = 0;
                _head = (_head + 1) % Capacity;
                _count--;

                // A swept entry was already removed from counts and class lists by its sweep, so
                // only its handle remains to release.
                if (IsSweptUnderLock(item, itemEpoch))
                {
                    packetToRelease = item.Packet;
                }
                else
                {
                    // A live front video entry must head its class list, since lists and ring both
                    // keep FIFO order; RemoveVideoClassHeadUnderLock throws otherwise.
                    RemoveDerivedStateForFront(item, index);
                    if (_count == 0)
                    {
                        // Resetting on empty makes the next enqueue start at slot 0.
                        _head = 0;
                    }

                    PublishRuntimeDepthUnderLock();
                    return true;
                }

                if (_count == 0)
                {
                    _head = 0;
                }
            }
            // Runs outside _lock so packet cleanup never blocks other queue callers; if it throws,
            // the entry is already gone from the ring.
            _releasePacket(packetToRelease);
        }
    }

    internal int SweepVideo(bool includeReferenceFrames)
    {
        lock (_releaseBatchLock)
        {
            int swept;
            int releaseCount;
            lock (_lock)
            {
                ThrowIfDisposed();
                // Mark, compact and rebuild share one lock hold, so no swept entry remains in the
                // ring when it is released.
                swept = MarkVideoSweepUnderLock(includeReferenceFrames);
                // releaseCount can exceed swept, because entries marked by earlier TryEnqueue
                // sweeps are compacted out here too; only swept goes to the metric, the earlier
                // ones having been counted when marked.
                releaseCount = CompactSweptPacketsUnderLock();
                // Compaction reset every link, so counts, class lists and timestamps are rebuilt
                // from the survivors.
                RebuildDerivedStateUnderLock();
                PublishRuntimeDepthUnderLock();
            }

            if (swept > 0)
            {
                Volatile.Read(ref _runtimeMetrics)?.AddNetworkDropped(swept);
            }
            ReleaseScratch(releaseCount);
            return swept;
        }
    }

    internal bool AcceptIncomingVideoPriority(StreamingAdmissionPolicy.PacketClass packetClass)
    {
        if (packetClass == StreamingAdmissionPolicy.PacketClass.Audio)
        {
            throw new ArgumentOutOfRangeException(
                nameof(packetClass),
                packetClass,
                "Video priority admission cannot be evaluated for an audio packet.");
        }
        lock (_lock)
        {
            ThrowIfDisposed();
            // Consumes the floor exactly like the internal check: a passing call resets it to 0.
            return AcceptIncomingVideoPriorityUnderLock(packetClass);
        }
    }

    internal StreamingPacketQueueDrainResult Drain() => ReleaseAllQueuedPackets(disposing: false);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // disposing: true skips the disposed check, since _disposeState is already set.
        ReleaseAllQueuedPackets(disposing: true);
    }

    private void EnqueueUnderLock(StreamingPacketQueueItem item)
    {
        if (_count >= Capacity)
        {
            throw new InvalidOperationException(
                $"Streaming packet queue exceeded its fixed {Capacity}-packet terminal capacity.");
        }

        // Logical tail slot; e.g. head 3998 with count 5 gives (3998 + 5) % 4000 = 3.
        var index = (_head + _count) % Capacity;
        _packets[index] = item;
        // The current epoch keeps an entry enqueued after a sweep from reading as swept.
        _packetEpochs[index] = CurrentEpochUnderLock(item.Class);
        _packetSequences[index] = ++_nextPacketSequence;
        _nextVideoClassIndices[index] = -1;
        _count++;
        AddDerivedState(item, index);
    }

    private int MarkVideoSweepUnderLock(bool includeReferenceFrames)
    {
        // Disposable packets are always swept, reference packets only on request. Counts and list
        // ends are cleared without touching ring slots; the epoch bump is what marks the old
        // entries.
        var sweptCount = _disposableVideoCount;
        if (_disposableVideoCount > 0)
        {
            _disposableEpoch = checked(_disposableEpoch + 1);
            _videoCount -= _disposableVideoCount;
            _nonKeyVideoCount -= _disposableVideoCount;
            _disposableVideoCount = 0;
            _disposableHead = -1;
            _disposableTail = -1;
        }

        if (includeReferenceFrames && _referenceVideoCount > 0)
        {
            sweptCount += _referenceVideoCount;
            _referenceEpoch = checked(_referenceEpoch + 1);
            _videoCount -= _referenceVideoCount;
            _nonKeyVideoCount -= _referenceVideoCount;
            _referenceVideoCount = 0;
            _referenceHead = -1;
            _referenceTail = -1;
        }

        RefreshVideoTimestampsUnderLock();
        // A disposable-only sweep requires at least a reference frame next, a reference sweep a
        // keyframe; this applies even when nothing was swept. Max keeps a stricter floor: floor 2
        // then a disposable sweep stays Max(2, 1) = 2.
        var minimumPriority = includeReferenceFrames
            ? VideoPriority(StreamingAdmissionPolicy.PacketClass.VideoKeyframe)
            : VideoPriority(StreamingAdmissionPolicy.PacketClass.VideoReference);
        _minimumVideoPriority = Math.Max(_minimumVideoPriority, minimumPriority);
        return sweptCount;
    }

    /// <summary>
    /// Removes already-swept entries from the fixed-capacity ring while
    /// preserving FIFO order of surviving logical sequences.  The caller
    /// releases the returned scratch range only after this method returns so
    /// the queue lock never waits on native packet cleanup.
    /// </summary>
    private int CompactSweptPacketsUnderLock()
    {
        var originalCount = _count;
        var retainedCount = 0;
        var releaseCount = 0;
        // Stable in-place compaction: the target offset never exceeds the source offset, so a
        // survivor is never overwritten before it is read. Links are reset here and rebuilt by the
        // caller.
        for (var offset = 0; offset < originalCount; offset++)
        {
            var sourceIndex = (_head + offset) % Capacity;
            var item = _packets[sourceIndex];
            var itemEpoch = _packetEpochs[sourceIndex];
            if (IsSweptUnderLock(item, itemEpoch))
            {
                _releaseScratch[releaseCount++] = item.Packet;
                continue;
            }
            var targetIndex = (_head + retainedCount) % Capacity;
            _packets[targetIndex] = item;
            _packetEpochs[targetIndex] = itemEpoch;
            _packetSequences[targetIndex] = _packetSequences[sourceIndex];
            _nextVideoClassIndices[targetIndex] = -1;
            retainedCount++;
        }
        // Clears the slots vacated behind the survivors.
        for (var offset = retainedCount; offset < originalCount; offset++)
        {
            var sourceIndex = (_head + offset) % Capacity;
            _packets[sourceIndex] = default;
            _packetEpochs[sourceIndex] = 0;
            _packetSequences[sourceIndex] = 0;
            _nextVideoClassIndices[sourceIndex] = -1;
        }
        _count = retainedCount;
        if (_count == 0)
        {
            _head = 0;
        }

        return releaseCount;
    }

    private bool AcceptIncomingVideoPriorityUnderLock(
        StreamingAdmissionPolicy.PacketClass packetClass)
    {
        var incomingPriority = VideoPriority(packetClass);
        // E.g. with floor 1 after a disposable sweep, disposable (0) is rejected and reference (1)
        // accepted.
        if (incomingPriority < _minimumVideoPriority)
        {
            return false;
        }

        // Any accepted video lifts the floor entirely, so later packets of every class pass again.
        _minimumVideoPriority = 0;
        return true;
    }

    private StreamingPacketQueueDrainResult ReleaseAllQueuedPackets(bool disposing)
    {
        lock (_releaseBatchLock)
        {
            int originalCount;
            int videoCount;
            int audioCount;
            int queuedCount;
            lock (_lock)
            {
                if (!disposing)
                {
                    ThrowIfDisposed();
                }
                // Copies every occupied slot, swept or live, so handles marked by earlier sweeps
                // are released too.
                originalCount = _count;
                for (var offset = 0; offset < originalCount; offset++)
                {
                    var index = (_head + offset) % Capacity;
                    _releaseScratch[offset] = _packets[index].Packet;
                    _packets[index] = default;
                    _packetEpochs[index] = 0;
                    _packetSequences[index] = 0;
                    _nextVideoClassIndices[index] = -1;
                }
                videoCount = _videoCount;
                audioCount = _audioCount;
                // The metric counts only live packets, since swept ones were counted when marked;
                // the returned originalCount includes swept slots.
                queuedCount = videoCount + audioCount;
                _head = 0;
                _count = 0;
                ClearDerivedState();
                // Drain also lifts the priority floor.
                _minimumVideoPriority = 0;
                PublishRuntimeDepthUnderLock();
            }

            if (queuedCount > 0)
            {
                Volatile.Read(ref _runtimeMetrics)?.AddNetworkDropped(queuedCount);
            }

            ReleaseScratch(originalCount);
            return new StreamingPacketQueueDrainResult(originalCount, videoCount, audioCount);
        }
    }

    private void ReleaseScratch(int count)
    {
        // Every handle is attempted even if an earlier release throws; the first exception is
        // rethrown afterwards with its original stack trace and later ones are discarded.
        ExceptionDispatchInfo? failure = null;
        for (var index = 0; index < count; index++)
        {
            var packet = _releaseScratch[index];
            // Zeroed before the call so no handle is left in scratch even when release fails.
            _releaseScratch[index] = nint.Zero;
            try
            {
                _releasePacket(packet);
            }
            catch (Exception exception)
            {
                failure ??= ExceptionDispatchInfo.Capture(exception);
            }
        }
        failure?.Throw();
    }

    private void AddDerivedState(StreamingPacketQueueItem item, int itemIndex)
    {
        // Audio is only counted, never linked into a class list.
        if (!item.IsVideo)
        {
            _audioCount++;
            return;
        }
        _videoCount++;
        switch (item.Class)
        {
            case StreamingAdmissionPolicy.PacketClass.VideoKeyframe:
                AppendVideoClassUnderLock(itemIndex, ref _keyframeHead, ref _keyframeTail);
                break;
            case StreamingAdmissionPolicy.PacketClass.VideoReference:
                _referenceVideoCount++;
                AppendVideoClassUnderLock(itemIndex, ref _referenceHead, ref _referenceTail);
                break;
            case StreamingAdmissionPolicy.PacketClass.VideoDisposable:
                _disposableVideoCount++;
                AppendVideoClassUnderLock(itemIndex, ref _disposableHead, ref _disposableTail);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(item), item.Class, "Unknown streaming video packet class.");
        }
        if (item.IsNonKeyVideo)
        {
            _nonKeyVideoCount++;
        }
        // A class tail changed, so the pending-DTS window is recomputed.
        RefreshVideoTimestampsUnderLock();
    }

    private void RemoveDerivedStateForFront(StreamingPacketQueueItem item, int itemIndex)
    {
        if (!item.IsVideo)
        {
            _audioCount--;
            return;
        }
        _videoCount--;
        switch (item.Class)
        {
            case StreamingAdmissionPolicy.PacketClass.VideoKeyframe:
                RemoveVideoClassHeadUnderLock(itemIndex, ref _keyframeHead, ref _keyframeTail);
                break;
            case StreamingAdmissionPolicy.PacketClass.VideoReference:
                _referenceVideoCount--;
                RemoveVideoClassHeadUnderLock(itemIndex, ref _referenceHead, ref _referenceTail);
                break;
            case StreamingAdmissionPolicy.PacketClass.VideoDisposable:
                _disposableVideoCount--;
                RemoveVideoClassHeadUnderLock(itemIndex, ref _disposableHead, ref _disposableTail);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(item), item.Class, "Unknown streaming video packet class.");
        }
        if (item.IsNonKeyVideo)
        {
            _nonKeyVideoCount--;
        }
        RefreshVideoTimestampsUnderLock();
    }

    private void AppendVideoClassUnderLock(
        int itemIndex,
        ref int classHead,
        ref int classTail)
    {
        _nextVideoClassIndices[itemIndex] = -1;
        if (classTail >= 0)
        {
            _nextVideoClassIndices[classTail] = itemIndex;
        }
        else
        {
            classHead = itemIndex;
        }
        classTail = itemIndex;
    }

    private void RemoveVideoClassHeadUnderLock(
        int itemIndex,
        ref int classHead,
        ref int classTail)
    {
        // Throws rather than unlink a node other than the one leaving the ring front.
        if (classHead != itemIndex)
        {
            throw new InvalidOperationException(
                "Streaming packet queue class index diverged from its fixed ring.");
        }
        classHead = _nextVideoClassIndices[itemIndex];
        _nextVideoClassIndices[itemIndex] = -1;
        if (classHead < 0)
        {
            classTail = -1;
        }
    }

    private void RefreshVideoTimestampsUnderLock()
    {
        // First pending non-key DTS comes from the older of the disposable and reference heads by
        // sequence, or 0 when both lists are empty.
        var firstPendingIndex = EarlierIndexUnderLock(_disposableHead, _referenceHead);
        _firstPendingNonKeyVideoDtsUsec = firstPendingIndex >= 0
            ? _packets[firstPendingIndex].DtsUsec
            : 0L;
        // Last queued DTS comes from the newest of the three tails; a non-positive DTS is reported
        // as 0.
        var lastQueuedIndex = LaterIndexUnderLock(
            LaterIndexUnderLock(_keyframeTail, _referenceTail),
            _disposableTail);
        var lastQueued = lastQueuedIndex >= 0 ? _packets[lastQueuedIndex].DtsUsec : 0L;
        _lastQueuedVideoDtsUsec = lastQueued > 0 ? lastQueued : 0L;
    }

    private int EarlierIndexUnderLock(int firstIndex, int secondIndex)
    {
        if (firstIndex < 0) { return secondIndex; }
        if (secondIndex < 0) { return firstIndex; }
        // Compares sequences, not slots: after a wrap, slot 3999 holding sequence 10 is older than
        // slot 2 holding sequence 13.
        return _packetSequences[firstIndex] <= _packetSequences[secondIndex]
            ? firstIndex
            : secondIndex;
    }

    private int LaterIndexUnderLock(int firstIndex, int secondIndex)
    {
        if (firstIndex < 0) { return secondIndex; }
        if (secondIndex < 0) { return firstIndex; }
        return _packetSequences[firstIndex] >= _packetSequences[secondIndex]
            ? firstIndex
            : secondIndex;
    }

    private void RebuildDerivedStateUnderLock()
    {
        ClearDerivedState();
        // Walks entries in FIFO order, relinking each non-swept one.
        for (var offset = 0; offset < _count; offset++)
        {
            var index = (_head + offset) % Capacity;
            var item = _packets[index];
            if (!IsSweptUnderLock(item, _packetEpochs[index]))
            {
                AddDerivedState(item, index);
            }
        }
    }

    private void ClearDerivedState()
    {
        _videoCount = 0;
        _audioCount = 0;
        _disposableVideoCount = 0;
        _referenceVideoCount = 0;
        _nonKeyVideoCount = 0;
        _firstPendingNonKeyVideoDtsUsec = 0;
        _lastQueuedVideoDtsUsec = 0;
        _keyframeHead = -1;
        _keyframeTail = -1;
        _referenceHead = -1;
        _referenceTail = -1;
        _disposableHead = -1;
        _disposableTail = -1;
    }

    private void ObserveHighWatermarkUnderLock()
    {
        var depth = _videoCount + _audioCount;
        if (depth > _highWatermark)
        {
            _highWatermark = depth;
        }
    }

    private void PublishRuntimeDepthUnderLock()
    {
        // Reports live depth and the high watermark to the attached session, if any.
        Volatile.Read(ref _runtimeMetrics)?.SetQueueDepth(
            CallaVia.Studio.Engine.Diagnostics.OutputRuntimeQueueKind.Network,
            _videoCount + _audioCount,
            _highWatermark);
    }

    /// <summary>
    /// Keyframes and audio share epoch 0, which no sweep bumps.
    /// </summary>
    private int CurrentEpochUnderLock(StreamingAdmissionPolicy.PacketClass packetClass)
        => packetClass switch
        {
            StreamingAdmissionPolicy.PacketClass.VideoReference => _referenceEpoch,
            StreamingAdmissionPolicy.PacketClass.VideoDisposable => _disposableEpoch,
            _ => 0,
        };

    /// <summary>
    /// Entries stamped before the last bump of their class epoch compare unequal and read as swept.
    /// </summary>
    private bool IsSweptUnderLock(StreamingPacketQueueItem item, int itemEpoch)
        => item.Class switch
        {
            StreamingAdmissionPolicy.PacketClass.VideoReference => itemEpoch != _referenceEpoch,
            StreamingAdmissionPolicy.PacketClass.VideoDisposable => itemEpoch != _disposableEpoch,
            _ => false,
        };

    private static void ValidateItem(StreamingPacketQueueItem item)
    {
        if (item.Packet == nint.Zero)
        {
            throw new ArgumentException("Streaming packet pointer cannot be zero.", nameof(item));
        }
    }

    private static int VideoPriority(StreamingAdmissionPolicy.PacketClass packetClass)
        => packetClass switch
        {
            StreamingAdmissionPolicy.PacketClass.VideoDisposable => 0,
            StreamingAdmissionPolicy.PacketClass.VideoReference => 1,
            StreamingAdmissionPolicy.PacketClass.VideoKeyframe => 2,
            _ => throw new ArgumentOutOfRangeException(
                nameof(packetClass),
                packetClass,
                "Unknown streaming video packet class."),
        };

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
}
