/*
 * Carries audio diagnostics from the publishing thread to readers through two channels: a ring of
 * entries holding whole batches, and a single-slot mailbox holding the newest status. TryPublish
 * writes one header entry followed by one entry per source and per bus, then moves the write index
 * forward; if the batch does not fit, it adds to the drop counters instead. Either way it rewrites
 * the mailbox, which TryReadPublishedStatus reads without a lock. CaptureSnapshot drains pending
 * batches into frames under a lock and keeps a bounded history of them. Batches carry the loop
 * generation that BeginLoop advances.
 */
using System.Threading;

namespace CallaVia.Studio.Engine.Output;

internal sealed record AudioDiagnosticsSnapshot(
    int DriverId,
    long LoopGeneration,
    bool LoopActive,
    long CapturedAtNs,
    long DroppedBatches,
    long DroppedSourceObservations,
    AudioDiagnosticsFrame Latest,
    IReadOnlyList<AudioDiagnosticsFrame> History);

internal sealed class AudioDiagnosticsJournal
{
    /// <summary>
    /// Ring storage indexed by ever-growing positions taken modulo its length; a batch takes 1 +
    /// sources + buses consecutive slots and may wrap past the end.
    /// </summary>
    private readonly Entry[] _entries;
    private readonly int _driverId;
    private readonly int _historyCapacity;
    private readonly Queue<AudioDiagnosticsFrame> _history;
    private readonly Lock _readerLock = new();
    private AudioDiagnosticsFrame _latest;
    private long _writeIndex; // Release: producer, Acquire: reader
    private long _readIndex; // Release: reader, Acquire: producer
    private long _loopGeneration; // Release after activation; Acquire on every reader
    private int _loopActive;
    private long _droppedBatches; // monotonic Release/Acquire counters
    private long _droppedSourceObservations;
    private long _publishedSequence; // odd while RT thread publishes to its mailbox
    private AudioDiagnosticsPublishedObservation _publishedObservation;
    private readonly Action? _publicationStartedForTest;

    internal AudioDiagnosticsJournal(int driverId, int capacity = 2048, int historyCapacity = 600,
        Action? publicationStartedForTest = null)
    {
        // A batch needing more slots than capacity can never fit, so such a batch is always
        // counted as dropped.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(historyCapacity);
        _driverId = driverId;
        _entries = new Entry[capacity];
        _historyCapacity = historyCapacity;
        // Holds decoded frames, oldest first, never more than historyCapacity of them.
        _history = new Queue<AudioDiagnosticsFrame>(historyCapacity);
        _publicationStartedForTest = publicationStartedForTest;
    }

    internal long BeginLoop()
    {
        // The incremented value is stamped on every later batch until the next BeginLoop call.
        var generation = Interlocked.Increment(ref _loopGeneration);
        Volatile.Write(ref _loopActive, 1);
        return generation;
    }

    /// <summary>
    /// Only clears the flag; the generation keeps its value, so readers can still tell which loop
    /// ended.
    /// </summary>
    internal void EndLoop() => Volatile.Write(ref _loopActive, 0);

    internal bool TryPublish(
        long capturedAtNs,
        in AudioProgramDiagnostics program,
        in AudioMonitorDiagnostics monitor,
        in LoudnessReading loudness,
        ReadOnlySpan<AudioSourceDiagnostics> sources,
        ReadOnlySpan<AudioBusMetrics> buses = default,
        long unresolvedSendCount = 0)
    {
        // Read without a barrier because only the publishing side stores it.
        var w = _writeIndex;
        var required = 1L + sources.Length + buses.Length;
        var generation = Volatile.Read(ref _loopGeneration);
        // Free space is length minus the slots still unread. With capacity 2048, w = 2040 and a
        // read index of 10, 2030 slots are in use and 18 are free, so a batch of 10 sources and 8
        // buses (19 slots) is dropped.
        if (required > _entries.Length - (w - Volatile.Read(ref _readIndex)))
        {
            Interlocked.Increment(ref _droppedBatches);
            Interlocked.Add(ref _droppedSourceObservations, sources.Length);
            // The mailbox is updated even for a dropped batch, with historyBatchAccepted false, so
            // readers still see the newest values.
            PublishStatus(capturedAtNs, generation, in program, in monitor, in loudness,
                sources.Length, buses.Length, unresolvedSendCount, false);
            return false;
        }
        _entries[(int)(w % _entries.Length)] = new Entry
        {
            CapturedAtNs = capturedAtNs,
            LoopGeneration = generation,
            SourceCount = sources.Length,
            BusCount = buses.Length,
            UnresolvedSendCount = unresolvedSendCount,
            Program = program,
            Monitor = monitor,
            Loudness = loudness
        };
        for (var i = 0; i < sources.Length; i++)
            _entries[(int)((w + i + 1) % _entries.Length)] = new Entry { Source = sources[i] };
        for (var i = 0; i < buses.Length; i++)
            _entries[(int)((w + sources.Length + i + 1L) % _entries.Length)] = new Entry { Bus = buses[i] };
        // Stored only after every entry is written, so a reader that sees the new index also sees
        // the complete batch.
        Volatile.Write(ref _writeIndex, w + required);
        PublishStatus(capturedAtNs, generation, in program, in monitor, in loudness,
            sources.Length, buses.Length, unresolvedSendCount, true);
        return true;
    }

    private void PublishStatus(
        long capturedAtNs,
        long loopGeneration,
        in AudioProgramDiagnostics program,
        in AudioMonitorDiagnostics monitor,
        in LoudnessReading loudness,
        int sourceCount,
        int busCount,
        long unresolvedSendCount,
        bool historyBatchAccepted)
    {
        // The count becomes odd here; readers that see an odd value skip that attempt.
        var sequence = Interlocked.Increment(ref _publishedSequence);
        _publicationStartedForTest?.Invoke();
        // Numbers the publications from 1: the first publish sees 1 and yields 1, the second sees
        // 3 and yields 2.
        _publishedObservation = new AudioDiagnosticsPublishedObservation(
            sequence / 2 + 1,
            capturedAtNs,
            loopGeneration,
            program,
            monitor,
            loudness,
            sourceCount,
            busCount,
            unresolvedSendCount,
            historyBatchAccepted);
        // The second increment makes the count even again, marking the observation as complete.
        Interlocked.Increment(ref _publishedSequence);
    }

    internal bool TryReadPublishedStatus(
        out AudioDiagnosticsPublishedStatus status,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = AudioDiagnosticsPublishedReadState.Incoherent;
        AudioDiagnosticsPublishedObservation? observation = null;
        // Up to three tries; if each one sees an odd count or a count that changed during the
        // copy, the state stays Incoherent and no observation is returned.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var before = Interlocked.CompareExchange(ref _publishedSequence, 0, 0);
            if ((before & 1) != 0) continue;
            var candidate = _publishedObservation;
            var after = Interlocked.CompareExchange(ref _publishedSequence, 0, 0);
            if (before != after) continue;
            // A count of zero means no publish has ever started.
            state = before == 0
                ? AudioDiagnosticsPublishedReadState.NotPublished
                : AudioDiagnosticsPublishedReadState.Available;
            if (state is AudioDiagnosticsPublishedReadState.Available or AudioDiagnosticsPublishedReadState.NotPublished)
            {
                if (state == AudioDiagnosticsPublishedReadState.Available)
                    observation = candidate;
                break;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // These counters are read after the copy check, so they can come from a slightly later
        // moment than the observation.
        status = new AudioDiagnosticsPublishedStatus(
            _driverId,
            Interlocked.Read(ref _loopGeneration),
            Volatile.Read(ref _loopActive) != 0,
            Interlocked.Read(ref _droppedBatches),
            Interlocked.Read(ref _droppedSourceObservations),
            state,
            observation);
        return state == AudioDiagnosticsPublishedReadState.Available;
    }

    internal AudioDiagnosticsSnapshot CaptureSnapshot(long capturedAtNs, bool includeHistory = true)
    {
        // Serializes readers, because draining changes the read index, the history and the latest
        // frame.
        using var _ = _readerLock.EnterScope();
        var r = _readIndex;
        var w = Volatile.Read(ref _writeIndex);
        // Drains only the batches that were complete when the write index was read; later ones
        // wait for the next call.
        while (r < w)
        {
            var head = _entries[(int)(r % _entries.Length)];
            var sources = new AudioSourceDiagnostics[head.SourceCount];
            for (var i = 0; i < sources.Length; i++)
                sources[i] = _entries[(int)((r + i + 1) % _entries.Length)].Source;
            var buses = new AudioBusMetrics[head.BusCount];
            for (var i = 0; i < buses.Length; i++)
                buses[i] = _entries[(int)((r + sources.Length + i + 1L) % _entries.Length)].Bus;
            var frame = new AudioDiagnosticsFrame(head.CapturedAtNs, head.LoopGeneration,
                head.Program, head.Monitor, head.Loudness, Array.AsReadOnly(sources))
            {
                Buses = Array.AsReadOnly(buses),
                UnresolvedSendCount = head.UnresolvedSendCount
            };
            // Drops the oldest frame so the history never grows past its capacity.
            if (_history.Count == _historyCapacity) _history.Dequeue();
            _history.Enqueue(frame);
            _latest = frame;
            r += sources.Length + buses.Length + 1;
            // Frees the batch's slots to the publisher only after they have been copied into the
            // frame.
            Volatile.Write(ref _readIndex, r);
        }
        // The copy lets the caller keep the history while later drains change the queue; without
        // history an empty array is returned.
        var history = includeHistory ? _history.ToArray() : [];
        return new AudioDiagnosticsSnapshot(_driverId, Volatile.Read(ref _loopGeneration),
            Volatile.Read(ref _loopActive) != 0, capturedAtNs,
            Interlocked.Read(ref _droppedBatches), Interlocked.Read(ref _droppedSourceObservations),
            _latest, Array.AsReadOnly(history));
    }

    /// <summary>
    /// A header entry uses the scalar and program fields; source and bus entries fill only Source
    /// or Bus.
    /// </summary>
    private struct Entry
    {
        internal long CapturedAtNs;
        internal long LoopGeneration;
        internal int SourceCount;
        internal int BusCount;
        internal long UnresolvedSendCount;
        internal AudioProgramDiagnostics Program;
        internal AudioMonitorDiagnostics Monitor;
        internal LoudnessReading Loudness;
        internal AudioSourceDiagnostics Source;
        internal AudioBusMetrics Bus;
    }
}
