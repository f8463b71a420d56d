/*
 * Records one audio stream, the program mix or a selected bus, into an IEEE-float RF64 WAVE file
 * that is staged and then published or rolled back. Emit copies each mixer chunk into a
 * preallocated ring of slots, stamps it with an offset timestamp and releases a semaphore. A
 * dedicated writer loop drains the ring and places each chunk on a timeline that starts at an
 * origin timestamp from a provider, filling gaps with silence and trimming overlaps. The writer
 * appends samples after an 80-byte header written at construction, and rewrites that header with
 * the final sizes when publishing. CompleteAsync, RollbackAsync and DisposeAsync set a termination
 * mode and return the writer task. The first failure from either side is stored once, stops intake
 * and wakes the writer, which reports it, rolls back the staging file and faults the task.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Raised as the terminal failure when Emit finds the ring full, meaning the writer fell a whole
/// queue capacity behind; that chunk is not queued and intake stops.
/// </summary>
internal sealed class ProgramAudioWaveQueueOverflowException : IOException
{
    internal ProgramAudioWaveQueueOverflowException(int capacity)
        : base($"Program-audio WAV queue reached its bounded capacity of {capacity} chunks.")
    {
    }
}

/// <summary>
/// Thrown by the writer when completion is requested while chunks are queued but the origin
/// provider still returns null, so the audio cannot be placed on the timeline.
/// </summary>
internal sealed class ProgramAudioWaveAlignmentException : InvalidOperationException
{
    internal ProgramAudioWaveAlignmentException()
        : base("Program-audio PCM was captured, but no exact video timeline origin timestamp was available at completion.")
    {
    }
}

internal sealed class ProgramAudioWaveSink : IAudioOutputSink, IAudioOutputTerminalSink, IAsyncDisposable
{
    // The float-encoded body is declared as RF64/ds64.
    internal const int Rf64HeaderSize = 80;
    private const long NanosecondsPerSecond = 1_000_000_000L;

    private const int FloatBitsPerSample = 32;
    private const int BytesPerSample = sizeof(float);

    // OBS's source audio buffer holds at most this many frames.
    private const int ObsSourceAudioBufferFrameCapacity = 1_024_000;

    /// <summary>
    /// Stored as an int in _terminationMode so it can be read with Volatile across threads; None
    /// keeps the writer draining, Publish drains then finalizes, and Rollback discards queued
    /// chunks and removes the staging file.
    /// </summary>
    private enum TerminationMode
    {
        None,
        Publish,
        Rollback
    }

    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly AudioOutputSelection _selection;
    private readonly int _samplesPerChunk;
    private readonly int _queueCapacity;
    /// <summary>
    /// Ring of preallocated chunk buffers indexed by sequence modulo capacity; Emit fills a slot
    /// before advancing _writeSequence, and the writer frees a slot only by advancing _readSequence
    /// after writing it.
    /// </summary>
    private readonly float[][] _sampleSlots;
    private readonly int[] _sampleCounts;
    private readonly long[] _timestampsNs;
    /// <summary>
    /// Silence source of one chunk's length, reused in pieces by WriteSilenceFrames.
    /// </summary>
    private readonly float[] _zeroSamples;
    /// <summary>
    /// Added to every emitted timestamp before queueing, with overflow checked.
    /// </summary>
    private readonly long _ptsOffsetNs;
    private readonly Func<long?> _timelineOriginTimestampProvider;
    private readonly Action<Exception> _terminalFailureReporter;
    private readonly IProgramAudioWaveSinkHooks? _hooks;
    private readonly Task _writerTask;
    private RetainedOutputArtifact? _artifact;
    private ExceptionDispatchInfo? _terminalFailure;
    private readonly Lock _terminationLock = new();
    private Task? _terminationTask;
    /// <summary>
    /// _writeSequence is advanced only by Emit and _readSequence only by the writer; their
    /// difference is the number of queued chunks.
    /// </summary>
    private long _writeSequence;
    private long _readSequence;
    /// <summary>
    /// Bytes of sample data appended after the header, silence included; becomes the data size when
    /// publishing.
    /// </summary>
    private long _dataByteCount;
    private long _timelineOriginTimestampNs;
    /// <summary>
    /// Frames already placed on the timeline since the origin, counting silence; used to detect
    /// gaps and overlaps.
    /// </summary>
    private long _timelineFrameCount;
    private int _timelineOriginObserved;
    /// <summary>
    /// Released once per queued chunk, once per termination request and once for the first failure;
    /// the writer consumes one release per loop pass.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    /// <summary>
    /// 1 while Emit accepts chunks; cleared by termination or the first failure, after which Emit
    /// ignores input.
    /// </summary>
    private int _accepting = 1;
    private int _terminationMode = (int)TerminationMode.None;
    private int _terminalFailureReported;
    private int _signalDisposed;

    internal ProgramAudioWaveSink(
        string finalPath,
        int sampleRate,
        int channels,
        int samplesPerChunk,
        long ptsOffsetNs,
        Func<long?> timelineOriginTimestampProvider,
        Action<Exception> terminalFailureReporter,
        int? queueCapacity = null,
        IProgramAudioWaveSinkHooks? hooks = null,
        AudioOutputSelection? selection = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalPath);
        ArgumentNullException.ThrowIfNull(timelineOriginTimestampProvider);
        ArgumentNullException.ThrowIfNull(terminalFailureReporter);

        // Samples are written as raw host-order float bytes, so only a little-endian host produces
        // the little-endian data WAVE requires.
        if (!BitConverter.IsLittleEndian)
        {
            throw new PlatformNotSupportedException("IEEE-float WAVE persistence requires a little-endian target.");
        }

        _sampleRate = sampleRate;
        _channels = channels;
        // A null selection records the program buffer; otherwise the selection's bus buffer is
        // recorded.
        _selection = selection!;
        _samplesPerChunk = samplesPerChunk;
        // Validating before allocation also proves the header's byte rate and block align casts
        // fit their fields.
        ValidateFormat(_sampleRate, _channels, _samplesPerChunk);
        // Default example: 2048 samples per chunk in stereo is 1024 frames per chunk, giving a
        // capacity of 1000 chunks.
        var resolvedQueueCapacity = queueCapacity ?? ComputeDefaultQueueCapacity(samplesPerChunk, channels);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            resolvedQueueCapacity);
        _ptsOffsetNs = ptsOffsetNs;
        _timelineOriginTimestampProvider = timelineOriginTimestampProvider;
        _terminalFailureReporter = terminalFailureReporter;
        _queueCapacity = resolvedQueueCapacity;
        _hooks = hooks;
        FinalPath = RecordingOutputPathPolicy.EnsureSupported(finalPath);
        _sampleSlots = new float[resolvedQueueCapacity][];
        _sampleCounts = new int[resolvedQueueCapacity];
        _timestampsNs = new long[resolvedQueueCapacity];
        _zeroSamples = new float[_samplesPerChunk];
        // Every slot buffer is allocated here, so Emit only copies and never allocates.
        for (var i = 0; i < resolvedQueueCapacity; i++)
        {
            _sampleSlots[i] = new float[_samplesPerChunk];
        }

        StagingPath = null;
        StagingLeafName = "<uncreated>";
        RetainedOutputArtifact? candidate = null;
        try
        {
            candidate = RetainedOutputArtifact.CreateNew(
                FinalPath,
                RetainedOutputArtifactStagingPattern.ProgramAudioWave,
                64 * 1024);
            StagingPath = candidate.StagingPath;
            StagingLeafName = candidate.StagingLeafName;
            // Writes a header with zero data size and leaves the stream at byte 80, where samples
            // are appended.
            WriteRf64Header(candidate.Stream, _sampleRate, _channels, 0);
            // _artifact is set and candidate cleared before the writer starts, so whichever of the
            // two still holds the artifact is the one cleanup must roll back.
            _artifact = candidate;
            candidate = null;
            // Started last, once the staging file and header exist, because the writer loop waits
            // for signals and then writes to _artifact.
            _writerTask = DedicatedOutputWorker.Start(WriterLoop);
        }
        catch (Exception failure)
        {
            // Rollback and dispose are each attempted even if the other fails.
            List<Exception>? cleanupFailures = null;
            var storage = _artifact ?? candidate;
            _artifact = null;
            try
            {
                storage?.Rollback();
            }
            catch (Exception cleanupFailure)
            {
                (cleanupFailures ??= []).Add(cleanupFailure);
            }

            try
            {
                storage?.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                (cleanupFailures ??= []).Add(cleanupFailure);
            }

            // Cleanup failures are attached to the original exception's Data and logged, so the
            // construction failure is still what the caller sees.
            if (cleanupFailures is { Count: > 0 })
            {
                var cleanupFailure = cleanupFailures.Count == 1
                    ? cleanupFailures[0]
                    : new AggregateException(
                        "Program-audio WAV construction cleanup failed.",
                        cleanupFailures);
                failure.Data["ProgramAudioWaveSink.ConstructionCleanupFailure"] =
                    RecordingPathDisclosure.FormatFailure(
                        "Clean up incomplete WAV construction",
                        StorageDiagnosticPath,
                        cleanupFailure);
                DiagnosticsLogger.Error(
                    nameof(ProgramAudioWaveSink),
                    RecordingPathDisclosure.FormatFailure(
                        "Clean up incomplete WAV construction",
                        StorageDiagnosticPath,
                        cleanupFailure));
            }

            // Storage-type failures are rewrapped with the path description; other failures are
            // rethrown unchanged with their stack kept.
            ExceptionDispatchInfo.Capture(
                SanitizeStorageFailure(
                    "Create program-audio WAV staging artifact",
                    StorageDiagnosticPath,
                    failure))
                .Throw();
            // Not reached, because Throw above always throws; it ends the catch block without
            // falling through.
            throw;
        }
    }

    internal string FinalPath { get; }
    internal string? StagingPath { get; }
    internal string StagingLeafName { get; }
    private string StorageDiagnosticPath =>
        StagingPath ?? FinalPath;

    /// <summary>
    /// The first failure recorded from Emit, ReportTerminalFailure or the writer, or null.
    /// </summary>
    internal Exception? TerminalFailure =>
        Volatile.Read(ref _terminalFailure)?.SourceException;

    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        // After termination or a failure begins, chunks are dropped without error.
        if (Volatile.Read(ref _accepting) == 0)
        {
            return;
        }

        // A changed format would not match the fixed header and slot sizes, so it ends the
        // recording instead of being written.
        if (mixer.SampleRate != _sampleRate ||
            mixer.Channels != _channels ||
            mixer.SamplesPerFrame != _samplesPerChunk)
        {
            TrySetTerminalFailure(new InvalidOperationException(
                "Program-audio sink received a mixer with a different audio format or chunk size."));
            return;
        }

        ReadOnlySpan<float> buffer = _selection is null
            ? mixer.GetProgramBuffer()
            : mixer.GetBusBuffer(_selection.BusId);
        if (buffer.Length != _samplesPerChunk)
        {
            TrySetTerminalFailure(new InvalidOperationException(
                $"Program buffer length changed from {_samplesPerChunk} to {buffer.Length}."));
            return;
        }

        long offsetTimestampNs;
        try
        {
            // Overflow here becomes the terminal failure instead of escaping to the caller.
            offsetTimestampNs = checked(outputTimestampNs + _ptsOffsetNs);
        }
        catch (OverflowException overflow)
        {
            TrySetTerminalFailure(overflow);
            return;
        }

        // Read plainly because only Emit writes it; the reader's position is read with Volatile to
        // see slots the writer has freed.
        var writeSequence = _writeSequence;
        var readSequence = Volatile.Read(ref _readSequence);
        // Example: with capacity 1000, written 1500 and read 500 means the ring is full, so the
        // chunk is not queued and intake stops.
        if (writeSequence - readSequence >= _queueCapacity)
        {
            TrySetTerminalFailure(new ProgramAudioWaveQueueOverflowException(_queueCapacity));
            return;
        }

        var slot = checked((int)(writeSequence % _queueCapacity));
        buffer.CopyTo(_sampleSlots[slot]);
        _sampleCounts[slot] = buffer.Length;
        _timestampsNs[slot] = offsetTimestampNs;
        // Published with Volatile only after the slot is filled, so a writer that sees the new
        // sequence also sees the samples and timestamp.
        Volatile.Write(ref _writeSequence, checked(writeSequence + 1));
        _available.Release();
    }

    /// <summary>
    /// Lets other components end the recording with their own failure; only the first failure is
    /// kept, and the writer then passes it to the reporter and rolls back.
    /// </summary>
    public void ReportTerminalFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        TrySetTerminalFailure(failure);
    }

    /// <summary>
    /// Returns the writer task, which completes once queued chunks are written and the file is
    /// published, or faults with the terminal failure.
    /// </summary>
    internal Task CompleteAsync()
    {
        return BeginTermination(TerminationMode.Publish);
    }

    /// <summary>
    /// Queued chunks are discarded and the staging file is rolled back.
    /// </summary>
    internal Task RollbackAsync()
    {
        return BeginTermination(TerminationMode.Rollback);
    }

    /// <summary>
    /// Ends a sink that was never terminated by rolling it back; if CompleteAsync or RollbackAsync
    /// already ran, it awaits that task instead, without a mode check.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task termination;
        lock (_terminationLock)
        {
            termination = _terminationTask ?? BeginTerminationLocked(TerminationMode.Rollback);
        }

        ExceptionDispatchInfo? terminalFailure = null;
        try
        {
            await termination.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // Kept so storage cleanup and semaphore disposal still run before it is rethrown.
            terminalFailure = ExceptionDispatchInfo.Capture(failure);
        }

        Exception? storageFailure = null;
        // Normally already null after publish or rollback; this closes whatever the writer left
        // open.
        var storage = _artifact;
        _artifact = null;
        try
        {
            storage?.Dispose();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            storageFailure = RecordingPathDisclosure.CreateIOException(
                "Close remaining program-audio WAV retained artifact",
                StorageDiagnosticPath,
                failure);
        }
        finally
        {
            DisposeSignal();
        }

        // The termination failure takes precedence; a storage close failure is then only logged.
        if (terminalFailure is not null)
        {
            if (storageFailure is not null)
            {
                DiagnosticsLogger.Error(
                    nameof(ProgramAudioWaveSink),
                    RecordingPathDisclosure.FormatFailure(
                        "Close WAV staging after terminal failure",
                        StorageDiagnosticPath,
                        storageFailure));
            }
            terminalFailure.Throw();
        }
        if (storageFailure is not null)
        {
            ExceptionDispatchInfo.Capture(storageFailure).Throw();
        }
    }

    /// <summary>
    /// Persists one RIFF/RF64 WAVE header in place. The stream position is
    /// restored so appends after the 80-byte ds64 header continue safely.
    /// </summary>
    internal static void WriteRf64Header(
        Stream stream,
        int sampleRate,
        int channels,
        long dataByteCount)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Channels is passed as the chunk size, so the frame divisibility check always passes and
        // only the rate and channel limits apply.
        ValidateFormat(sampleRate, channels, channels);
        ArgumentOutOfRangeException.ThrowIfNegative(dataByteCount);

        var blockAlign = checked(channels * BytesPerSample);
        // Example: stereo has a block align of 8, so 8000 bytes are accepted and 8004 are
        // rejected.
        if (dataByteCount % blockAlign != 0)
        {
            throw new ArgumentException(
                "RF64 data byte count must contain complete interleaved sample frames.",
                nameof(dataByteCount));
        }

        var restoredPosition = stream.Position;

        // The 80 bytes are 12 for the RF64 id, size and WAVE tag, 36 for ds64 with its 28-byte
        // payload, 24 for fmt, and 8 for the data id and size.
        Span<byte> header = stackalloc byte[Rf64HeaderSize];
        header.Clear();

        // RIFF/WAVE uses unsigned 32-bit chunk sizes; the 0xffffffff
        // sentinels route readers through ds64.
        "RF64"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..8], uint.MaxValue);
        "WAVE"u8.CopyTo(header[8..12]);

        // ds64 payload, in declaration order: RIFF size, data size, sample
        // count, then a zero table length.
        "ds64"u8.CopyTo(header[12..16]);
        // The ds64 payload is three 8-byte sizes plus a 4-byte table length, which is 28.
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..20], 28);
        // The RIFF size counts everything after the 8-byte id and size field: the header minus 8,
        // plus the data.
        BinaryPrimitives.WriteUInt64LittleEndian(
            header[20..28],
            checked((ulong)(dataByteCount + Rf64HeaderSize - 8)));
        BinaryPrimitives.WriteUInt64LittleEndian(
            header[28..36],
            checked((ulong)dataByteCount));
        // Sample count in frames; for example, 8000 bytes in stereo is 1000 frames.
        BinaryPrimitives.WriteUInt64LittleEndian(
            header[36..44],
            checked((ulong)(dataByteCount / blockAlign)));
        BinaryPrimitives.WriteUInt32LittleEndian(header[44..48], 0);

        // fmt uses the 16-byte layout with format tag WAVE_FORMAT_IEEE_FLOAT (3).
        "fmt "u8.CopyTo(header[48..52]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[52..56], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(
            header[56..58],
            3);
        BinaryPrimitives.WriteUInt16LittleEndian(header[58..60], checked((ushort)channels));
        BinaryPrimitives.WriteUInt32LittleEndian(header[60..64], checked((uint)sampleRate));
        // Byte rate; for 48000 Hz stereo it is 48000 × 8 = 384000.
        BinaryPrimitives.WriteUInt32LittleEndian(
            header[64..68],
            checked((uint)(sampleRate * blockAlign)));
        BinaryPrimitives.WriteUInt16LittleEndian(header[68..70], checked((ushort)blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(header[70..72], FloatBitsPerSample);

        // The saturated data length is resolved through ds64.dataSize above.
        "data"u8.CopyTo(header[72..76]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[76..80], uint.MaxValue);

        stream.Position = 0;
        stream.Write(header);
        // At construction the position is 0, so appending resumes at 80; at publish the position
        // is the end of the data and is kept.
        stream.Position = Math.Max(restoredPosition, Rf64HeaderSize);
    }

    private static void ValidateFormat(int sampleRate, int channels, int samplesPerChunk)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channels, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(samplesPerChunk);
        // Each chunk must hold whole interleaved frames; for example, 1023 samples in stereo are
        // rejected.
        if (samplesPerChunk % channels != 0)
        {
            throw new ArgumentException(
                "Program buffer must contain complete interleaved sample frames.",
                nameof(samplesPerChunk));
        }

        var blockAlign = checked(channels * BytesPerSample);
        // Makes the checked casts used by WriteRf64Header fail here, at construction, rather than
        // at publish.
        _ = checked((uint)(sampleRate * blockAlign));
        _ = checked((ushort)blockAlign);
    }

    /// <summary>
    /// Computes the number of chunks of the supplied size needed to hold
    /// OBS's fixed source buffer frame capacity.
    /// </summary>
    internal static int ComputeDefaultQueueCapacity(int samplesPerChunk, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(samplesPerChunk);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        if (samplesPerChunk % channels != 0)
        {
            throw new ArgumentException(
                "Program buffer must contain complete interleaved sample frames.",
                nameof(samplesPerChunk));
        }

        var framesPerChunk = samplesPerChunk / channels;
        // Ceiling division: 960 samples in stereo is 480 frames, so (1_024_000 + 479) / 480 = 2134
        // chunks, rounding 2133.33 up.
        return checked(
            (ObsSourceAudioBufferFrameCapacity + framesPerChunk - 1)
            / framesPerChunk);
    }

    private static Exception SanitizeStorageFailure(
        string operation,
        string path,
        Exception failure)
    {
        // Only storage-related failures are rewrapped with the path description; anything else
        // passes through unchanged.
        if (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            return RecordingPathDisclosure.CreateIOException(operation, path, failure);
        }

        return failure;
    }

    private Task BeginTermination(TerminationMode mode)
    {
        lock (_terminationLock)
        {
            if (_terminationTask is not null)
            {
                // Repeated calls with the same mode share one task; requesting the other mode
                // after either has begun throws.
                if (_terminationMode != (int)mode)
                {
                    throw new InvalidOperationException(
                        $"Program-audio sink already began {(TerminationMode)_terminationMode}.");
                }
                return _terminationTask;
            }

            return BeginTerminationLocked(mode);
        }
    }

    /// <summary>
    /// The caller must hold _terminationLock.
    /// </summary>
    private Task BeginTerminationLocked(TerminationMode mode)
    {
        _terminationMode = (int)mode;
        Interlocked.Exchange(ref _accepting, 0);
        // Termination has no work of its own; its task is the writer task, which ends after acting
        // on the mode.
        _terminationTask = _writerTask;
        // This extra release wakes a writer blocked on an empty queue so it sees the new mode.
        _available.Release();
        return _terminationTask;
    }

    private void WriterLoop()
    {
        try
        {
            while (true)
            {
                // Blocks the dedicated worker; each release leads to one pass that rereads the
                // failure, the mode and both sequences.
                _available.Wait();
                var terminal = Volatile.Read(ref _terminalFailure);
                if (terminal is not null)
                {
                    // Rethrows the stored failure, with its original stack, into the catch below.
                    terminal.Throw();
                }

                var mode = (TerminationMode)Volatile.Read(ref _terminationMode);
                // Rollback takes precedence over queued chunks, which are discarded.
                if (mode == TerminationMode.Rollback)
                {
                    RollbackStorage();
                    return;
                }

                var readSequence = _readSequence;
                var writeSequence = Volatile.Read(ref _writeSequence);
                // With nothing queued, Publish finishes, producing a header-only file if no chunk
                // ever arrived; otherwise the loop waits for the next signal.
                if (readSequence >= writeSequence)
                {
                    if (mode == TerminationMode.Publish)
                    {
                        break;
                    }
                    continue;
                }

                // Queued chunks stay in the ring until the origin is known, so an origin that
                // appears later still places them; once publishing, a missing origin is fatal.
                if (!TryObserveTimelineOrigin())
                {
                    if (mode != TerminationMode.Publish)
                    {
                        continue;
                    }
                    throw new ProgramAudioWaveAlignmentException();
                }

                // Drains everything queued at this moment, not only the chunk that raised the
                // signal, so later passes may find the queue empty.
                DrainQueuedChunks();
                // When Publish was requested during the drain and nothing is left, the writer
                // finishes here without waiting for another signal.
                if (
                    Volatile.Read(ref _terminationMode) == (int)TerminationMode.Publish &&
                    Volatile.Read(ref _readSequence) >= Volatile.Read(ref _writeSequence))
                {
                    PublishStorage();
                    return;
                }
            }

            // Reached only through the break above.
            PublishStorage();
        }
        catch (Exception failure)
        {
            // Records the failure if none was stored yet, reports it once, rolls back without
            // letting cleanup errors replace it, then faults the writer task so awaiting callers
            // see it.
            TrySetTerminalFailure(failure);
            ReportTerminalFailureIfNeeded();
            TryRollbackStorageAfterFailure();
            throw;
        }
    }

    /// <summary>
    /// Queries the provider until it returns a value, then caches that value for the rest of the
    /// recording; only the writer thread touches these fields.
    /// </summary>
    private bool TryObserveTimelineOrigin()
    {
        if (_timelineOriginObserved != 0)
        {
            return true;
        }

        var origin = _timelineOriginTimestampProvider();
        if (origin == null)
        {
            return false;
        }

        _timelineOriginTimestampNs = origin.Value;
        _timelineOriginObserved = 1;
        return true;
    }

    private void DrainQueuedChunks()
    {
        while (true)
        {
            // Checked before every chunk, so a failure or a rollback requested mid-drain stops
            // writing before the next chunk.
            var terminal = Volatile.Read(ref _terminalFailure);
            if (terminal is not null)
            {
                terminal.Throw();
            }

            var termination = Volatile.Read(ref _terminationMode);
            if (termination == (int)TerminationMode.Rollback)
            {
                return;
            }

            var readSequence = _readSequence;
            var writeSequence = Volatile.Read(ref _writeSequence);
            if (readSequence >= writeSequence)
            {
                return;
            }

            var slot = checked((int)(readSequence % _queueCapacity));
            WriteAlignedChunk(_sampleSlots[slot], _sampleCounts[slot], _timestampsNs[slot]);
            // Advanced only after the slot is written, which is what frees the slot for Emit.
            Volatile.Write(ref _readSequence, checked(readSequence + 1));
        }
    }

    private void WriteAlignedChunk(float[] samples, int sampleCount, long chunkTimestampNs)
    {
        var totalFrames = sampleCount / _channels;
        // Start frame of this chunk on the timeline, rounded up. With 1024-frame chunks and 1000
        // frames written, a targetFrame of 1100 adds 100 silent frames first, while a targetFrame
        // of 990 skips the 10 overlapping frames and writes 1014.
        var targetFrame = GetTimelineFrameOffset(
            chunkTimestampNs,
            _timelineOriginTimestampNs,
            _sampleRate);

        if (targetFrame > _timelineFrameCount)
        {
            WriteSilenceFrames(checked(targetFrame - _timelineFrameCount));
        }

        // Frames of this chunk already covered by earlier output; a chunk starting before the
        // origin with nothing written yet, such as targetFrame -2000, skips all 1024 frames and
        // writes nothing.
        var chunkStartFrame = Math.Max(0, checked(_timelineFrameCount - targetFrame));
        // Clamped to the chunk length, so the int cast and the skip never exceed the buffer.
        var skippedSamples = checked(
            (chunkStartFrame >= totalFrames ? totalFrames : (int)chunkStartFrame) * _channels);
        var samplesToWrite = sampleCount - skippedSamples;
        if (samplesToWrite == 0)
        {
            return;
        }

        var output = samples.AsSpan(skippedSamples, samplesToWrite);
        WriteSamples(output);
        _timelineFrameCount = checked(_timelineFrameCount + (samplesToWrite / _channels));
    }

    private void WriteSilenceFrames(long frameCount)
    {
        var totalSamples = checked(frameCount * _channels);
        // Writes in pieces no longer than one chunk; 48000 stereo frames are 96000 samples,
        // written with 2048-sample chunks as 46 pieces of 2048 and one of 1792.
        while (totalSamples > 0)
        {
            var count = (int)Math.Min(
                totalSamples,
                _zeroSamples.Length);
            WriteSamples(_zeroSamples.AsSpan(0, count));
            totalSamples -= count;
        }
        _timelineFrameCount = checked(_timelineFrameCount + frameCount);
    }

    private void WriteSamples(ReadOnlySpan<float> samples)
    {
        // The hook runs before every write, silence included, with the sample count.
        _hooks?.BeforeWrite(samples.Length);
        var terminal = Volatile.Read(ref _terminalFailure);
        if (terminal is not null)
        {
            terminal.Throw();
        }
        // Rollback turns the remaining writes into no-ops, so a drain or silence fill already
        // running stops touching the file.
        if (Volatile.Read(ref _terminationMode) == (int)TerminationMode.Rollback)
        {
            return;
        }

        var artifact = _artifact ??
            throw new ObjectDisposedException(nameof(ProgramAudioWaveSink));
        try
        {
            // Raw float bytes in host order; the little-endian check in the constructor makes
            // these match the declared format.
            artifact.Stream.Write(MemoryMarshal.AsBytes(samples));
        }
        catch (Exception failure)
            when (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            throw RecordingPathDisclosure.CreateIOException(
                "Write program-audio WAV samples",
                StorageDiagnosticPath,
                failure);
        }
        // Four bytes per sample, counted only after a successful write.
        _dataByteCount = checked(_dataByteCount + samples.Length * (long)BytesPerSample);
    }

    internal static long GetTimelineFrameOffset(
        long chunkTimestampNs,
        long timelineOriginTimestampNs,
        int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        // Int128 keeps nanoseconds times sample rate from overflowing; one day in nanoseconds
        // times 192000 already exceeds the long range.
        var elapsedTimesSampleRate =
            ((Int128)chunkTimestampNs - timelineOriginTimestampNs) * sampleRate;
        var (quotient, remainder) = Int128.DivRem(elapsedTimesSampleRate, NanosecondsPerSecond);
        // The result is the ceiling of elapsed seconds times rate: division truncates toward zero,
        // which already rounds negatives up, so only a positive remainder needs the increment. At
        // 48000 Hz, 20834 ns gives 1000032000 / 1e9 = 1 remainder 32000, hence frame 2, and -1 ns
        // gives 0.
        if (remainder > 0)
        {
            quotient += 1;
        }

        return checked((long)quotient);
    }

    private void PublishStorage()
    {
        var artifact = _artifact ??
            throw new ObjectDisposedException(nameof(ProgramAudioWaveSink));
        try
        {
            // Rewrites the header with the final data size; the write leaves the stream position
            // at the end of the data.
            WriteRf64Header(artifact.Stream, _sampleRate, _channels, _dataByteCount);
            _hooks?.BeforePublish();
            // _artifact is cleared only after publish succeeds, so a failure here leaves it for
            // the writer's rollback.
            artifact.Publish();
        }
        catch (Exception failure)
            when (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            throw RecordingPathDisclosure.CreateIOException(
                "Finalize and publish program-audio WAV retained artifact",
                FinalPath,
                failure);
        }
        _artifact = null;
        try
        {
            // Once the file is published, a close failure is logged as a warning and does not fail
            // completion.
            artifact.Dispose();
        }
        catch (Exception failure)
            when (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            DiagnosticsLogger.Warn(
                nameof(ProgramAudioWaveSink),
                RecordingPathDisclosure.FormatFailure(
                    "Close published program-audio WAV retained artifact",
                    FinalPath,
                    failure));
        }
    }

    private void RollbackStorage()
    {
        var artifact = _artifact;
        // If the artifact was already published, rolled back or never stored, there is nothing to
        // do, so repeated rollbacks are no-ops.
        if (artifact is null)
        {
            return;
        }
        _artifact = null;

        Exception? rollbackFailure = null;
        // Dispose is still attempted after a rollback storage failure; when both fail, the
        // failures are thrown together.
        try
        {
            artifact.Rollback();
        }
        catch (Exception failure)
            when (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            rollbackFailure = RecordingPathDisclosure.CreateIOException(
                "Roll back program-audio WAV retained artifact",
                StorageDiagnosticPath,
                failure);
        }

        Exception? disposeFailure = null;
        try
        {
            artifact.Dispose();
        }
        catch (Exception failure)
            when (failure is IOException or UnauthorizedAccessException or SecurityException)
        {
            disposeFailure = RecordingPathDisclosure.CreateIOException(
                "Close rolled-back program-audio WAV retained artifact",
                StorageDiagnosticPath,
                failure);
        }

        if (rollbackFailure is not null && disposeFailure is not null)
        {
            throw new AggregateException(
                "Program-audio WAV rollback encountered multiple storage failures.",
                rollbackFailure,
                disposeFailure);
        }
        if (rollbackFailure is not null)
        {
            ExceptionDispatchInfo.Capture(rollbackFailure).Throw();
        }
        if (disposeFailure is not null)
        {
            ExceptionDispatchInfo.Capture(disposeFailure).Throw();
        }
    }

    private void TryRollbackStorageAfterFailure()
    {
        // Logs instead of throwing, so the caller's failure remains the one that propagates.
        try
        {
            RollbackStorage();
        }
        catch (Exception failure)
        {
            DiagnosticsLogger.Error(
                nameof(ProgramAudioWaveSink),
                RecordingPathDisclosure.FormatFailure(
                    "Roll back program-audio WAV staging artifact",
                    StorageDiagnosticPath,
                    failure));
        }
    }

    private void TrySetTerminalFailure(Exception failure)
    {
        var captured = ExceptionDispatchInfo.Capture(failure);
        // The first failure wins; later ones, from any thread, are dropped.
        if (Interlocked.CompareExchange(ref _terminalFailure, captured, null) is not null)
        {
            return;
        }

        // Stops intake and wakes the writer so it rethrows the failure even when nothing is
        // queued.
        Interlocked.Exchange(ref _accepting, 0);
        _available.Release();
    }

    private void ReportTerminalFailureIfNeeded()
    {
        var terminal = Volatile.Read(ref _terminalFailure);
        if (terminal is null)
        {
            return;
        }

        // The reporter is called at most once per sink.
        if (Interlocked.Exchange(ref _terminalFailureReported, 1) != 0)
        {
            return;
        }

        try
        {
            // Errors from the reporter are logged and swallowed so they do not replace the failure
            // being rethrown.
            _terminalFailureReporter(terminal.SourceException);
        }
        catch (Exception reportFailure)
        {
            DiagnosticsLogger.Error(
                nameof(ProgramAudioWaveSink),
                RecordingPathDisclosure.FormatFailure(
                    "Report program-audio WAV terminal failure",
                    FinalPath,
                    reportFailure));
        }
    }

    private void DisposeSignal()
    {
        // The semaphore must survive normal termination so CompleteAsync and a
        // later defensive DisposeAsync may finish. After the shared writer task
        // is finally observed, it is safe to release it.
        if (Interlocked.Exchange(ref _signalDisposed, 1) == 0)
        {
            _available.Dispose();
        }
    }
}
