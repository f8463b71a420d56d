/*
 * Gathers camera pipeline measurements from many threads and turns them into one snapshot on
 * demand. Plain counters are bumped with Interlocked operations and read with Volatile reads, so
 * each value in a snapshot is current but the values are not read at one instant. Media Foundation
 * reader diagnostics live behind _readerGate and count only for the session opened by
 * BeginMfReaderSession. Calls carrying another session id, or id 0, are ignored. Frame timing
 * feeds duration histograms chosen by timestamp confidence. Lifetime sources are polled when a
 * snapshot is taken and dropped once they report completion.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// The one place camera work is counted, so "pipeline working" is a
/// measurement or a number, never an adjective. This owns the aggregate
/// ledgers. Counters are interlocked; reader diagnostics, frame timing and
/// lifetime sources are guarded by their own locks.
/// </summary>
public sealed class CameraGpuPathTelemetry
{
    /// <summary>
    /// Sizes both per-work arrays. RecordCpuWork throws for any work value at or above this, so a
    /// CameraCpuFrameWork member with a larger value needs this raised first.
    /// </summary>
    private const int CpuWorkKinds = 10;
    /// <summary>
    /// Sizes _rejections. RecordRejectedFrame throws for any reason value at or above this, so a
    /// new CameraFrameRejection value past the end needs this raised.
    /// </summary>
    private const int RejectionKinds = 22;

    /// <summary>
    /// Live lease count. It can go below zero when releases outnumber acquires; that is tallied in
    /// _leaseCounterUnderflowCount and the count is not clamped back.
    /// </summary>
    private long _activeDecodedFrameLeaseCount;
    private long _decoderGeneration;
    private long _deviceEpoch;
    private long _hardwareFrameTransferCount;
    private long _hardwareFrameTransferBytes;
    private long _framesReceived;
    private long _framesPublished;
    private long _admissionDrops;
    private long _overloadDrops;
    private long _unconsumedFrames;
    private long _discardedDecodes;
    private long _callbackFailures;
    /// <summary>
    /// Holds the exception type name and message of the latest callback failure only; each failure
    /// overwrites it.
    /// </summary>
    private string? _lastCallbackFailure;
    private long _ringBufferBytes;
    private long _ringAllocations;
    private long _readerHighWater;
    private long _aiInputs;
    private long _aiInputDrops;
    private long _aiProcessed;
    private long _aiSkipped;
    private long _aiFailures;
    private string? _lastAiFailure;
    /// <summary>
    /// The sum feeds the mean mask age in SnapshotAi (sum divided by processed inferences); the max
    /// is raised by a compare-exchange loop in RecordAiInference.
    /// </summary>
    private long _aiMaskAgeFramesSum;
    private long _aiMaskAgeFramesMax;
    /// <summary>
    /// Stored as int so Interlocked.Exchange can hand back the previous rotation for change
    /// detection; SnapshotLedger casts it back through byte.
    /// </summary>
    private int _deviceRotation;
    private long _deviceRotationDegrees;
    private long _deviceRotationChanges;
    private long _inexactDeviceRotations;
    private long _aiGpuReads;
    private long _aiGpuReadFailures;
    private string? _lastAiGpuReadFailure;
    private long _compositorCpuUploadCount;
    private long _compositorCpuUploadBytes;
    private long _filterIntermediateCount;
    private long _filterCopyCount;
    private long _staleOrRevokedPublicationCount;
    private long _poolDisposeCount;
    private long _routeTransitionCount;
    private long _leaseCounterUnderflowCount;
    /// <summary>
    /// Bit set of CameraRouteClass flags. It is only ever OR-ed into, never cleared, so it holds
    /// every route class seen since construction.
    /// </summary>
    private int _routeClasses;
    private long _cpuCopyCount;
    private long _cpuCopyBytes;
    private long _cpuConversionCount;
    private long _cpuConversionBytes;
    private long _deviceCopyCount;
    private long _deviceCopyBytes;

    /// <summary>
    /// One counter per rejection reason, indexed by the enum's numeric value.
    /// </summary>
    private readonly long[] _rejections = new long[RejectionKinds];
    private readonly long[] _cpuWorkFrames = new long[CpuWorkKinds];
    private readonly long[] _cpuWorkBytes = new long[CpuWorkKinds];

    private readonly DurationHistogram _callback = new();
    private readonly DurationHistogram _callbackSubscribers = new();
    private readonly DurationHistogram _captureToAcquire = new();
    private readonly DurationHistogram _leaseHold = new();
    private readonly DurationHistogram _aiInference = new();
    private readonly DurationHistogram _aiMaskLatency = new();
    private readonly DurationHistogram _aiGpuRead = new();

    /// <summary>
    /// Guards every _reader* field and the event ring below. They are plain fields updated with ++
    /// and assignments, so each read or write must happen under this lock.
    /// </summary>
    private readonly Lock _readerGate = new();
    /// <summary>
    /// Fixed ring of 64 events. _readerEventStart is the oldest live slot and _readerEventCount the
    /// number of live slots, wrapping modulo the length.
    /// </summary>
    private readonly CameraMfReaderEvent[] _readerEvents = new CameraMfReaderEvent[64];
    private CameraMfReaderStartup _readerStartup;
    /// <summary>
    /// Zero means no session. Reader methods drop calls whose session id is zero or differs from
    /// this, so late calls from an earlier session leave no trace.
    /// </summary>
    private long _readerSessionId;
    private long? _readerDecoderGeneration;
    private long? _readerTimelineEpoch;
    /// <summary>
    /// Stays 0 until one observation has both current and native types complete. It then becomes 1
    /// and rises by one at each later type boundary.
    /// </summary>
    private long _readerTypeEpoch;
    private CameraMfReaderCallback? _readerLastCallback;
    private CameraMfReaderMediaType? _readerCurrentType;
    private CameraMfReaderMediaType? _readerNativeType;
    /// <summary>
    /// Signatures keep the last complete types seen, while _readerCurrentType and _readerNativeType
    /// keep the latest observed ones even when incomplete. Change detection compares against the
    /// signatures.
    /// </summary>
    private CameraMfReaderMediaType? _readerCurrentSignature;
    private CameraMfReaderMediaType? _readerNativeSignature;
    private long _readerCallbacks;
    private long _readerNormalCallbacks;
    private long _readerTicks;
    private long _readerTypeFlags;
    private long _readerErrors;
    private long _readerEos;
    private long _readerNullSamples;
    private long _readerUnknownFlags;
    private long _readerTypeObservations;
    private long _readerTypeBoundaries;
    private long _readerDiagnosticFailures;
    private long _readerReadRequestFailures;
    private long _readerCoalesced;
    private long _readerOverflow;
    private long _readerOverflowObservations;
    private int _readerEventStart;
    private int _readerEventCount;

    /// <summary>
    /// Guards only _lastFrameTiming so the whole timing value is stored and read together; the
    /// counters beside it use Interlocked.
    /// </summary>
    private readonly Lock _timingGate = new();
    private CameraFrameTiming _lastFrameTiming;
    private long _arrivalOnlyFrames;
    private long _relativeTimedFrames;
    private long _hardwareTimedFrames;
    private readonly DurationHistogram _sourceToCallback = new();
    private readonly DurationHistogram _relativeSampleToCallback = new();
    private readonly DurationHistogram _callbackToPublish = new();
    private readonly DurationHistogram _arrivalToProgram = new();
    private readonly DurationHistogram _captureToProgram = new();
    private readonly DurationHistogram _relativeCaptureToProgram = new();
    private readonly DurationHistogram _arrivalToEncoderSubmit = new();
    private readonly DurationHistogram _captureToEncoderSubmit = new();
    private readonly DurationHistogram _relativeCaptureToEncoderSubmit = new();
    private readonly DurationHistogram _programToProjectionPresent = new();
    private readonly DurationHistogram _nativeProjectionRenderToPresent = new();

    /// <summary>
    /// Start with default values, so CurrentRoute and CurrentIngest have a record to read before
    /// anything is published.
    /// </summary>
    private RoutePublication _route = new(default);
    private IngestPublication _ingest = new(default);

    public CameraGpuPathTelemetry()
        : this(CameraCaptureBackend.None)
    {
    }

    public CameraGpuPathTelemetry(CameraCaptureBackend captureBackend)
    {
        // Enum.IsDefined rejects any numeric value that is not a declared member, so a cast
        // integer outside the enum throws here.
        if (!Enum.IsDefined(captureBackend))
        {
            throw new ArgumentOutOfRangeException(nameof(captureBackend));
        }

        CaptureBackend = captureBackend;
    }

    public CameraCaptureBackend CaptureBackend { get; }

    /// <summary>
    /// Returns every route class accumulated so far, not only the classes of the latest frame.
    /// </summary>
    public CameraRouteClass CurrentRouteClasses =>
        (CameraRouteClass)Volatile.Read(ref _routeClasses);

    public CameraGpuRouteSnapshot CurrentRoute => Volatile.Read(ref _route).Snapshot;

    // Route and wire format are each published as one immutable record, so a
    // reader never observes a torn value.
    public CameraFrameIngest CurrentIngest => Volatile.Read(ref _ingest).Ingest;

    /// <summary>
    /// Raised on the thread that changed the ingest, after the new record is published, so a
    /// handler that reads CurrentIngest sees the new value.
    /// </summary>
    public event Action? FrameIngestChanged;

    /// <summary>Records the device-reported rotation; a changed value counts as a rotation change.</summary>
    public void RecordDeviceRotation(
        VideoRotation rotation,
        long reportedDegrees,
        bool exact)
    {
        // Exchange returns the previous value, so only a real change is counted. The field starts
        // at 0, so a first report whose rotation is numerically 0 is not counted as a change.
        if (Interlocked.Exchange(ref _deviceRotation, (int)rotation) != (int)rotation)
        {
            Interlocked.Increment(ref _deviceRotationChanges);
        }

        // The reported degrees are stored as given, separately from the enum, and the last write
        // wins.
        Volatile.Write(ref _deviceRotationDegrees, reportedDegrees);
        if (!exact)
        {
            Interlocked.Increment(ref _inexactDeviceRotations);
        }
    }

    /// <summary>Stamps the wire format of the incoming frames.</summary>
    public void SetInputFormat(string inputFormat)
    {
        // An equal format returns early, so FrameIngestChanged fires only on an actual change. The
        // comparison is ordinal, so a case difference counts as a change.
        var current = Volatile.Read(ref _ingest).Ingest;
        if (string.Equals(current.InputFormat, inputFormat, StringComparison.Ordinal))
        {
            return;
        }

        current.InputFormat = inputFormat;
        UpdateIngest(current);
    }

    /// <summary>
    /// Publishes the new record first and then notifies, so listeners never see the event before
    /// the value.
    /// </summary>
    private void UpdateIngest(CameraFrameIngest next)
    {
        Volatile.Write(ref _ingest, new IngestPublication(next));
        FrameIngestChanged?.Invoke();
    }

    public void PublishRoute(in CameraGpuRouteSnapshot route)
    {
        // DeviceEpoch is copied into its own field so Snapshot can report it next to the route
        // counters.
        Volatile.Write(ref _route, new RoutePublication(route));
        Volatile.Write(ref _deviceEpoch, route.DeviceEpoch);
    }

    internal void PublishRouteTransition(in CameraGpuRouteSnapshot route)
    {
        PublishRoute(route);
        // The transition is counted after the route is visible.
        Interlocked.Increment(ref _routeTransitionCount);
    }

    public void PublishRouteTransitionIfChanged(in CameraGpuRouteSnapshot route)
    {
        // Uses the route type's own != operator. An equal route publishes nothing and adds no
        // transition.
        if (Volatile.Read(ref _route).Snapshot != route)
        {
            PublishRouteTransition(route);
        }
    }

    internal void SetDecoderGeneration(long generation) =>
        Volatile.Write(ref _decoderGeneration, generation);

    /// <summary>
    /// Counts a live decoded-frame lease and raises the concurrent-reader
    /// high-water mark.
    /// </summary>
    internal void AcquireDecodedFrameLease()
    {
        // The new lease count, clamped to int.MaxValue, also feeds the concurrent-reader
        // high-water mark, so leases and explicit reader observations share one peak.
        long active = Interlocked.Increment(ref _activeDecodedFrameLeaseCount);
        ObserveConcurrentReaders((int)Math.Min(active, int.MaxValue));
    }

    internal void ReleaseDecodedFrameLease()
    {
        // A count below zero means more releases than acquires. The count is left negative, so
        // later acquires start from below zero.
        if (Interlocked.Decrement(ref _activeDecodedFrameLeaseCount) < 0)
        {
            Interlocked.Increment(ref _leaseCounterUnderflowCount);
        }
    }

    /// <summary>
    /// A hardware frame transfer; marks the route as hardware-allocated.
    /// </summary>
    public void RecordHardwareFrameTransfer(long bytes)
    {
        // The argument check runs before any counter changes, so a negative byte count leaves the
        // ledger untouched.
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Interlocked.Increment(ref _hardwareFrameTransferCount);
        Interlocked.Add(ref _hardwareFrameTransferBytes, bytes);
        Interlocked.Or(ref _routeClasses, (int)CameraRouteClass.HardwareAllocated);
    }

    public void RecordFrameReceived() => Interlocked.Increment(ref _framesReceived);

    public void RecordFramePublished(CameraFrameProcessing processing)
    {
        // Maps the processing kind to the route classes it implies. For example, GpuDecode adds
        // GpuResident and GpuDecoded, CpuDecode adds HostCopied and CpuDecoded, and any unlisted
        // value adds Unknown.
        var routeClasses = processing switch
        {
            CameraFrameProcessing.CpuCopy or CameraFrameProcessing.CpuConversion =>
                CameraRouteClass.HostCopied,
            CameraFrameProcessing.CpuDecode =>
                CameraRouteClass.HostCopied | CameraRouteClass.CpuDecoded,
            CameraFrameProcessing.GpuDecode =>
                CameraRouteClass.GpuResident | CameraRouteClass.GpuDecoded,
            CameraFrameProcessing.GpuConversion or CameraFrameProcessing.GpuResident =>
                CameraRouteClass.GpuResident,
            _ => CameraRouteClass.Unknown
        };
        RecordFramePublished(processing, routeClasses);
    }

    /// <summary>
    /// A composite frame and its exact constituents (for example a GPU base
    /// plus CPU overlay readback) contribute all observed route classes to one
    /// measured preview.
    /// </summary>
    public void RecordFramePublished(
        CameraFrameProcessing processing,
        CameraRouteClass routeClasses)
    {
        // Route classes and the published count are updated on every frame, but the ingest record
        // is replaced only when the processing kind differs from the current one. A steady stream
        // therefore raises FrameIngestChanged once, not once per frame.
        Interlocked.Or(ref _routeClasses, (int)routeClasses);
        Interlocked.Increment(ref _framesPublished);
        var current = Volatile.Read(ref _ingest).Ingest;
        if (current.Processing == processing)
        {
            return;
        }

        current.Processing = processing;
        UpdateIngest(current);
    }

    public void RecordAdmissionDrop() => Interlocked.Increment(ref _admissionDrops);

    public void RecordOverloadDrop() => Interlocked.Increment(ref _overloadDrops);

    public void RecordRejectedFrame(CameraFrameRejection reason)
    {
        // The cast to uint turns a negative value into a huge one, so a single comparison rejects
        // both ends. For example, -1 becomes 4294967295.
        var class_ = (int)reason;
        if ((uint)class_ >= RejectionKinds)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        Interlocked.Increment(ref _rejections[class_]);
    }

    public void RecordUnconsumedFrame() => Interlocked.Increment(ref _unconsumedFrames);

    public void RecordDiscardedDecode() => Interlocked.Increment(ref _discardedDecodes);

    public void RecordCallbackFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Interlocked.Increment(ref _callbackFailures);
        Volatile.Write(ref _lastCallbackFailure, failure.GetType().Name + ": " + failure.Message);
    }

    public void RecordAiInput() => Interlocked.Increment(ref _aiInputs);

    public void RecordAiDrop() => Interlocked.Increment(ref _aiInputDrops);

    /// <summary>
    /// A completed inference: its own cost, the latency of its mask, and how
    /// many new frames had been published meanwhile (the mask's age in frames).
    /// </summary>
    public void RecordAiInference(
        long inferenceTicks,
        long maskLatencyTicks,
        long framesPublishedMeanwhile)
    {
        // Both durations go into the histograms unchanged. Only the frame age is clamped, so a
        // negative framesPublishedMeanwhile counts as age 0.
        Interlocked.Increment(ref _aiProcessed);
        _aiInference.Record(inferenceTicks);
        _aiMaskLatency.Record(maskLatencyTicks);

        var age = Math.Max(0, framesPublishedMeanwhile);
        Interlocked.Add(ref _aiMaskAgeFramesSum, age);
        // Lock-free maximum: CompareExchange returns the value it found, and the loop ends once
        // that is not below age. For example, with max 3 and age 5, if another thread has just
        // written 7, the exchange returns 7 and the loop stops, keeping 7.
        for (var observed = Volatile.Read(ref _aiMaskAgeFramesMax);
             age > observed;
             observed = Interlocked.CompareExchange(ref _aiMaskAgeFramesMax, age, observed))
        {
        }
    }

    public void RecordAiSkipped() => Interlocked.Increment(ref _aiSkipped);

    public void RecordAiGpuRead(long ticks)
    {
        Interlocked.Increment(ref _aiGpuReads);
        _aiGpuRead.Record(ticks);
    }

    public void RecordAiGpuReadFailure(string failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Interlocked.Increment(ref _aiGpuReadFailures);
        // A failed GPU read also counts as a skipped inference, so the skipped total includes
        // these failures.
        Interlocked.Increment(ref _aiSkipped);
        Volatile.Write(ref _lastAiGpuReadFailure, failure);
    }

    public void RecordAiFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Interlocked.Increment(ref _aiFailures);
        Volatile.Write(ref _lastAiFailure, failure.GetType().Name + ": " + failure.Message);
    }

    /// <summary>
    /// Every call adds one frame and the byte count to the per-kind arrays, then adds the same
    /// bytes to either the CPU copy or the CPU conversion totals.
    /// </summary>
    public void RecordCpuWork(CameraCpuFrameWork work, long ringBytes, bool ownershipConversion = false)
    {
        var class_ = (int)work;
        if ((uint)class_ >= CpuWorkKinds)
        {
            throw new ArgumentOutOfRangeException(nameof(work));
        }

        // The byte check comes after the kind check but before any counter moves, so a rejected
        // call changes nothing.
        ArgumentOutOfRangeException.ThrowIfNegative(ringBytes);
        Interlocked.Increment(ref _cpuWorkFrames[class_]);
        Interlocked.Add(ref _cpuWorkBytes[class_], ringBytes);
        // FfmpegGraph work and a plain Copy count as copies. A Copy flagged as an ownership
        // conversion, and every other work kind, count as conversions.
        if (work == CameraCpuFrameWork.FfmpegGraph || (work == CameraCpuFrameWork.Copy && !ownershipConversion))
        {
            RecordCpuCopy(ringBytes);
        }
        else
        {
            RecordCpuConversion(ringBytes);
        }
    }

    /// <summary>Marks the route as host-leased.</summary>
    public void RecordHostLease() =>
        Interlocked.Or(ref _routeClasses, (int)CameraRouteClass.HostLeased);

    public void RecordCpuCopy(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Interlocked.Increment(ref _cpuCopyCount);
        Interlocked.Add(ref _cpuCopyBytes, bytes);
    }

    public void RecordCpuConversion(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Interlocked.Increment(ref _cpuConversionCount);
        Interlocked.Add(ref _cpuConversionBytes, bytes);
    }

    /// <summary>A device-to-device transfer or filter-graph upload.</summary>
    public void RecordDeviceCopy(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Interlocked.Increment(ref _deviceCopyCount);
        Interlocked.Add(ref _deviceCopyBytes, bytes);
    }

    /// <summary>
    /// The byte size is overwritten rather than added, so it reports the current ring, while the
    /// allocation count keeps growing.
    /// </summary>
    public void RecordRingAllocation(long totalBytes)
    {
        Volatile.Write(ref _ringBufferBytes, totalBytes);
        Interlocked.Increment(ref _ringAllocations);
    }

    /// <summary>
    /// Release zeroes the size but keeps the allocation count.
    /// </summary>
    public void RecordRingReleased() => Volatile.Write(ref _ringBufferBytes, 0);

    /// <summary>Raises the high-water mark of concurrently active readers.</summary>
    public void ObserveConcurrentReaders(int activeReaders)
    {
        // Same compare-exchange maximum as the mask age: it only raises the mark and stops once
        // the stored value is at least activeReaders.
        for (var observed = Volatile.Read(ref _readerHighWater);
             activeReaders > observed;
             observed = Interlocked.CompareExchange(ref _readerHighWater, activeReaders, observed))
        {
        }
    }

    public void RecordCallbackDuration(long elapsedTicks) => _callback.Record(elapsedTicks);

    public void RecordCallbackSubscribers(long elapsedTicks) =>
        _callbackSubscribers.Record(elapsedTicks);

    public void RecordCaptureToAcquire(long elapsedTicks) => _captureToAcquire.Record(elapsedTicks);

    public void RecordLeaseHold(long elapsedTicks) => _leaseHold.Record(elapsedTicks);

    /// <summary>Host pixels uploaded to the GPU by the compositor.</summary>
    public void RecordCompositorCpuUpload(long bytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        Interlocked.Increment(ref _compositorCpuUploadCount);
        Interlocked.Add(ref _compositorCpuUploadBytes, bytes);
    }

    public void RecordFilterIntermediate() => Interlocked.Increment(ref _filterIntermediateCount);

    public void RecordFilterCopy(long bytes)
    {
        // A filter copy is also recorded as a device copy, so the device copy totals include
        // filter copies and _filterCopyCount is a subset of them.
        RecordDeviceCopy(bytes);
        Interlocked.Increment(ref _filterCopyCount);
    }

    internal void RecordStaleOrRevokedPublication() =>
        Interlocked.Increment(ref _staleOrRevokedPublicationCount);

    internal void RecordPoolDispose() => Interlocked.Increment(ref _poolDisposeCount);

    /// <summary>
    /// Every part is read on its own, so counters from different parts may differ by in-flight
    /// updates. Taking a snapshot also drops completed lifetime sources.
    /// </summary>
    public CameraGpuPathSnapshot Snapshot()
    {
        return new CameraGpuPathSnapshot(
            Volatile.Read(ref _route).Snapshot,
            Volatile.Read(ref _activeDecodedFrameLeaseCount),
            Volatile.Read(ref _decoderGeneration),
            Volatile.Read(ref _deviceEpoch),
            Volatile.Read(ref _hardwareFrameTransferCount),
            Volatile.Read(ref _hardwareFrameTransferBytes),
            Volatile.Read(ref _compositorCpuUploadCount),
            Volatile.Read(ref _compositorCpuUploadBytes),
            Volatile.Read(ref _filterIntermediateCount),
            Volatile.Read(ref _filterCopyCount),
            Volatile.Read(ref _staleOrRevokedPublicationCount),
            Volatile.Read(ref _poolDisposeCount),
            Volatile.Read(ref _routeTransitionCount),
            Volatile.Read(ref _leaseCounterUnderflowCount),
            SnapshotLedger(),
            CurrentIngest)
        {
            CaptureBackend = CaptureBackend,
            CopyLedger = SnapshotCopyLedger(),
            Timing = SnapshotTiming(),
            FrameLifetime = SnapshotFrameLifetime(),
            Reader = SnapshotMfReader()
        };
    }

    /// <summary>
    /// Sources are added by RegisterFrameLifetimeSource and removed during a snapshot once they
    /// report completion.
    /// </summary>
    private readonly Lock _lifetimeGate = new();
    private readonly List<ICameraFrameLifetimeDiagnosticsSource> _lifetimeSources = [];

    internal void RegisterFrameLifetimeSource(
        ICameraFrameLifetimeDiagnosticsSource source,
        in CameraD3D11DeviceBinding binding = default)
    {
        using var _ = _lifetimeGate.EnterScope();
        // Verification runs under the lock before the add, so a binding that throws leaves the
        // source unregistered.
        binding.VerifyDevicePublication();
        _lifetimeSources.Add(source);
    }

    private CameraFrameLifetimeSnapshot SnapshotFrameLifetime()
    {
        // One timestamp is handed to every source so that all lease ages are measured against the
        // same instant.
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        long resident = 0, oldResident = 0;
        int oldSlots = 0, blocked = 0, active = 0, owners = 0, retired = 0;
        double maxAge = 0;
        using var _ = _lifetimeGate.EnterScope();
        // Walks backwards so that RemoveAt shifts only entries already visited.
        for (var index = _lifetimeSources.Count - 1; index >= 0; index--)
        {
            var source = _lifetimeSources[index];
            var snapshot = source.CaptureFrameLifetime(now);
            resident += snapshot.ResidentBytes;
            oldResident += snapshot.OldGenerationResidentBytes;
            oldSlots += snapshot.OldGenerationGpuFrameSlots;
            blocked += snapshot.SlotsBlockedByOldGeneration;
            active += snapshot.ActiveFrameLeases;
            // The age is the largest across sources, while every other figure is summed.
            maxAge = Math.Max(maxAge, snapshot.MaxFrameLeaseAgeMilliseconds);
            owners += snapshot.RetainedOwners;
            retired += snapshot.RetiredOwners;
            // A completed source still contributes to this snapshot and is omitted from the next
            // one.
            if (source.LifetimeDiagnosticsComplete)
            {
                _lifetimeSources.RemoveAt(index);
            }
        }

        return new CameraFrameLifetimeSnapshot(
            resident,
            oldResident,
            oldSlots,
            blocked,
            active,
            maxAge,
            owners,
            retired);
    }

    private CameraCopyLedgerSnapshot SnapshotCopyLedger()
    {
        // The published-frame count is read once and used as the divisor for every counter, so all
        // the per-frame averages share a denominator.
        var frames = Volatile.Read(ref _framesPublished);
        return new CameraCopyLedgerSnapshot(
            CurrentRouteClasses,
            frames,
            CopyCounter(ref _cpuCopyCount, ref _cpuCopyBytes, frames),
            CopyCounter(ref _cpuConversionCount, ref _cpuConversionBytes, frames),
            CopyCounter(ref _compositorCpuUploadCount, ref _compositorCpuUploadBytes, frames),
            CopyCounter(ref _deviceCopyCount, ref _deviceCopyBytes, frames),
            CopyCounter(ref _hardwareFrameTransferCount, ref _hardwareFrameTransferBytes, frames));
    }

    private static CameraCopyCounter CopyCounter(ref long count, ref long bytes, long frames)
    {
        // Per-frame volume is bytes divided by published frames, for example 6,000,000 bytes over
        // 4 frames gives 1,500,000. With no frames published it reports 0.
        var volume = Volatile.Read(ref bytes);
        return new CameraCopyCounter(
            Volatile.Read(ref count),
            volume,
            frames > 0 ? (double)volume / frames : 0);
    }

    private CameraIngestLedgerSnapshot SnapshotLedger()
    {
        return new CameraIngestLedgerSnapshot(
            Volatile.Read(ref _framesReceived),
            Volatile.Read(ref _framesPublished),
            Volatile.Read(ref _admissionDrops),
            Volatile.Read(ref _unconsumedFrames),
            Volatile.Read(ref _discardedDecodes),
            Volatile.Read(ref _callbackFailures),
            Volatile.Read(ref _lastCallbackFailure),
            new CameraFrameRejections(
                Rejections(CameraFrameRejection.SizeMismatch),
                Rejections(CameraFrameRejection.UnknownLayout),
                Rejections(CameraFrameRejection.UnsupportedFormat),
                Rejections(CameraFrameRejection.OddGeometry),
                Rejections(CameraFrameRejection.NoDecodedFrame),
                Rejections(CameraFrameRejection.ConversionFailed),
                Rejections(CameraFrameRejection.PublishRejected),
                Rejections(CameraFrameRejection.NoInputSignal)),
            WorkCounter(CameraCpuFrameWork.Copy),
            WorkCounter(CameraCpuFrameWork.PlanarRepack),
            WorkCounter(CameraCpuFrameWork.Packed422ToNv12),
            WorkCounter(CameraCpuFrameWork.SoftwareDecode),
            WorkCounter(CameraCpuFrameWork.FfmpegGraph),
            Volatile.Read(ref _ringBufferBytes),
            Volatile.Read(ref _ringAllocations),
            Volatile.Read(ref _readerHighWater),
            _callback.Summarize(),
            _callbackSubscribers.Summarize(),
            _captureToAcquire.Summarize(),
            _leaseHold.Summarize(),
            SnapshotAi(),
            new CameraRotationLedgerSnapshot(
                (VideoRotation)(byte)Volatile.Read(ref _deviceRotation),
                Volatile.Read(ref _deviceRotationDegrees),
                Volatile.Read(ref _deviceRotationChanges),
                Volatile.Read(ref _inexactDeviceRotations)))
        {
            // Overload drops are set through the initializer rather than the constructor
            // arguments.
            OverloadDrops = Volatile.Read(ref _overloadDrops),
        };
    }

    private CameraAiLedgerSnapshot SnapshotAi()
    {
        // Processed is read once so the count and the mean mask age agree. For example, an age sum
        // of 12 over 4 inferences gives a mean of 3, and no inferences gives 0.
        var processed = Volatile.Read(ref _aiProcessed);
        return new CameraAiLedgerSnapshot(
            Volatile.Read(ref _aiInputs),
            Volatile.Read(ref _aiInputDrops),
            processed,
            Volatile.Read(ref _aiSkipped),
            Volatile.Read(ref _aiFailures),
            Volatile.Read(ref _lastAiFailure),
            _aiInference.Summarize(),
            _aiMaskLatency.Summarize(),
            Volatile.Read(ref _aiMaskAgeFramesMax),
            processed > 0 ? (double)Volatile.Read(ref _aiMaskAgeFramesSum) / processed : 0,
            Volatile.Read(ref _aiGpuReads),
            Volatile.Read(ref _aiGpuReadFailures),
            Volatile.Read(ref _lastAiGpuReadFailure),
            _aiGpuRead.Summarize());
    }

    /// <summary>
    /// No range check here. It is called only with named reasons, each of which must lie below
    /// RejectionKinds.
    /// </summary>
    private long Rejections(CameraFrameRejection reason) =>
        Volatile.Read(ref _rejections[(int)reason]);

    private CameraCpuWorkCounter WorkCounter(CameraCpuFrameWork work) =>
        new(
            Volatile.Read(ref _cpuWorkFrames[(int)work]),
            Volatile.Read(ref _cpuWorkBytes[(int)work]));

    /// <summary>
    /// The decoder generation is applied only for the current, nonzero session.
    /// </summary>
    internal void SetMfReaderDecoderGeneration(long sessionId, long? generation)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId == _readerSessionId && sessionId != 0)
        {
            _readerDecoderGeneration = generation;
        }
    }

    internal void ObserveMfReaderMilestone(long sessionId, CameraMfReaderMilestone milestone) =>
        ObserveMfReaderMilestone(sessionId, milestone, System.Diagnostics.Stopwatch.GetTimestamp());

    /// <summary>
    /// Loads the startup record into a local, sets the one timestamp this milestone owns, and
    /// stores it back, all under the lock.
    /// </summary>
    internal void ObserveMfReaderMilestone(long sessionId, CameraMfReaderMilestone milestone, long qpc)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        var startup = _readerStartup;
        switch (milestone)
        {
            case CameraMfReaderMilestone.ReservationAcquired:
                // First keeps the earliest timestamp, so repeating a milestone never moves it
                // later, while an earlier qpc reported late replaces it.
                startup.ReservationAcquiredQpc = First(startup.ReservationAcquiredQpc, qpc);
                break;
            case CameraMfReaderMilestone.SessionCreated:
                startup.SessionCreatedQpc = First(startup.SessionCreatedQpc, qpc);
                break;
            case CameraMfReaderMilestone.MediaFoundationStarted:
                startup.MediaFoundationStartedQpc = First(startup.MediaFoundationStartedQpc, qpc);
                break;
            case CameraMfReaderMilestone.SourceCreated:
                startup.SourceCreatedQpc = First(startup.SourceCreatedQpc, qpc);
                break;
            case CameraMfReaderMilestone.ReaderCreated:
                startup.ReaderCreatedQpc = First(startup.ReaderCreatedQpc, qpc);
                break;
            case CameraMfReaderMilestone.NativeTypeSelected:
                startup.NativeTypeSelectedQpc = First(startup.NativeTypeSelectedQpc, qpc);
                break;
            case CameraMfReaderMilestone.OutputTypeSelected:
                startup.OutputTypeSelectedQpc = First(startup.OutputTypeSelectedQpc, qpc);
                break;
            case CameraMfReaderMilestone.FirstValidated:
                startup.FirstValidatedQpc = First(startup.FirstValidatedQpc, qpc);
                break;
            case CameraMfReaderMilestone.FirstPublished:
                startup.FirstPublishedQpc = First(startup.FirstPublishedQpc, qpc);
                break;
            case CameraMfReaderMilestone.FlushRequested:
                startup.FlushRequestedQpc = First(startup.FlushRequestedQpc, qpc);
                break;
            case CameraMfReaderMilestone.FlushReturned:
                startup.FlushReturnedQpc = First(startup.FlushReturnedQpc, qpc);
                break;
            case CameraMfReaderMilestone.FlushAcknowledged:
                startup.FlushAcknowledgedQpc = First(startup.FlushAcknowledgedQpc, qpc);
                break;
            case CameraMfReaderMilestone.NativeCleanupCompleted:
                startup.NativeCleanupCompletedQpc = First(startup.NativeCleanupCompletedQpc, qpc);
                break;
            case CameraMfReaderMilestone.ReservationReleased:
                startup.ReservationReleasedQpc = First(startup.ReservationReleasedQpc, qpc);
                break;
            default:
                // Throwing inside the using scope still releases the lock, and _readerStartup
                // stays unchanged.
                throw new ArgumentOutOfRangeException(nameof(milestone));
        }

        _readerStartup = startup;
    }

    /// <summary>
    /// Returns the 1-based number of this read request, or 0 for a foreign session.
    /// CompleteMfReaderReadRequest ignores 0, so a rejected begin makes the matching completion a
    /// no-op. Only requests 1 and 2 keep timestamps; later ones are only counted.
    /// </summary>
    internal long BeginMfReaderReadRequest(long sessionId, long qpc)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return 0;
        }

        var request = _readerStartup.ReadRequests + 1;
        var startup = _readerStartup;
        startup.ReadRequests = request;
        startup.FirstReadRequest = request == 1
            ? new CameraMfReaderReadRequest(request, qpc, null, null)
            : _readerStartup.FirstReadRequest;
        startup.SecondReadRequest = request == 2
            ? new CameraMfReaderReadRequest(request, qpc, null, null)
            : _readerStartup.SecondReadRequest;
        _readerStartup = startup;
        return request;
    }

    internal void CompleteMfReaderReadRequest(long sessionId, long request, long qpc, int hresult)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0 || request <= 0)
        {
            return;
        }

        var startup = _readerStartup;
        // ReadReturns counts every accepted completion, including request numbers above 2 whose
        // details are not stored.
        startup.ReadReturns = _readerStartup.ReadReturns + 1;
        startup.FirstReadRequest = request == 1
            ? Completed(_readerStartup.FirstReadRequest, qpc, hresult)
            : _readerStartup.FirstReadRequest;
        startup.SecondReadRequest = request == 2
            ? Completed(_readerStartup.SecondReadRequest, qpc, hresult)
            : _readerStartup.SecondReadRequest;
        _readerStartup = startup;

        // If no entry exists for that slot, it returns the empty value unchanged rather than
        // creating one.
        static CameraMfReaderReadRequest? Completed(CameraMfReaderReadRequest? pending, long qpc, int hresult)
        {
            if (pending is not { } value)
            {
                return pending;
            }

            value.ReturnQpc = qpc;
            value.HResult = hresult;
            return value;
        }
    }

    /// <summary>
    /// Returns the 1-based callback number, or 0 for a foreign session. Only callbacks 1 and 2 get
    /// detail slots, which the admission and exit methods later fill in.
    /// </summary>
    internal long ObserveMfReaderCallbackEntry(long sessionId, in CameraMfReaderCallback callback)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return 0;
        }

        var id = _readerStartup.SinkCallbacks + 1;
        var startup = _readerStartup;
        startup.SinkCallbacks = id;
        startup.FirstSinkCallback = id == 1
            ? new CameraMfReaderSinkCallback(id, callback, null, null, null)
            : _readerStartup.FirstSinkCallback;
        startup.SecondSinkCallback = id == 2
            ? new CameraMfReaderSinkCallback(id, callback, null, null, null)
            : _readerStartup.SecondSinkCallback;
        // Keeps the callback with the earliest qpc rather than the first to arrive. For example, a
        // stored first at qpc 500 is replaced by a new callback at qpc 450.
        startup.FirstCallback = _readerStartup.FirstCallback is { } first && callback.Qpc >= first.Qpc
            ? first
            : callback;
        // Only callbacks that carry a sample move the first-sample time, again keeping the
        // earliest.
        startup.FirstSampleQpc = callback.SamplePresent
            ? First(_readerStartup.FirstSampleQpc, callback.Qpc)
            : _readerStartup.FirstSampleQpc;
        _readerStartup = startup;
        return id;
    }

    internal void ObserveMfReaderCallbackAdmission(long sessionId, long id, long qpc, bool admitted)
    {
        // Ids outside 1 and 2 have no detail slot, so they return before the lock is taken.
        if (id is < 1 or > 2)
        {
            return;
        }

        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        var startup = _readerStartup;
        startup.FirstSinkCallback = id == 1
            ? Admitted(_readerStartup.FirstSinkCallback, qpc, admitted)
            : _readerStartup.FirstSinkCallback;
        startup.SecondSinkCallback = id == 2
            ? Admitted(_readerStartup.SecondSinkCallback, qpc, admitted)
            : _readerStartup.SecondSinkCallback;
        _readerStartup = startup;

        // Stamps admission time and outcome on an existing entry. A missing entry, such as one
        // cleared by a session reset, stays empty.
        static CameraMfReaderSinkCallback? Admitted(CameraMfReaderSinkCallback? entry, long qpc, bool admitted)
        {
            if (entry is not { } value)
            {
                return entry;
            }

            value.AdmissionQpc = qpc;
            value.Admitted = admitted;
            return value;
        }
    }

    internal void CompleteMfReaderCallback(long sessionId, long id, long qpc)
    {
        // As with admission, only the first two callbacks record an exit time.
        if (id is < 1 or > 2)
        {
            return;
        }

        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        var startup = _readerStartup;
        startup.FirstSinkCallback = id == 1
            ? Exited(_readerStartup.FirstSinkCallback, qpc)
            : _readerStartup.FirstSinkCallback;
        startup.SecondSinkCallback = id == 2
            ? Exited(_readerStartup.SecondSinkCallback, qpc)
            : _readerStartup.SecondSinkCallback;
        _readerStartup = startup;

        static CameraMfReaderSinkCallback? Exited(CameraMfReaderSinkCallback? entry, long qpc)
        {
            if (entry is not { } value)
            {
                return entry;
            }

            value.ExitQpc = qpc;
            return value;
        }
    }

    /// <summary>
    /// Earliest-wins merge: with no previous value it returns qpc, otherwise the smaller of the
    /// two. For example, previous 100 and qpc 90 give 90.
    /// </summary>
    private static long First(long? previous, long qpc) =>
        previous.HasValue ? Math.Min(previous.Value, qpc) : qpc;

    internal void BeginMfReaderSession(long sessionId, long? decoderGeneration = null)
    {
        // Session ids must be positive because 0 is the no-session marker checked everywhere else.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionId);
        using var _ = _readerGate.EnterScope();
        // Replacing the id first means that, from this point on, calls tagged with the old id are
        // dropped. The lines below reset all per-session counters, types, startup data and the
        // event ring.
        _readerSessionId = sessionId;
        _readerDecoderGeneration = decoderGeneration;
        _readerTimelineEpoch = null;
        _readerTypeEpoch = 0;
        _readerLastCallback = null;
        _readerCurrentType = _readerNativeType = null;
        _readerCurrentSignature = _readerNativeSignature = null;
        _readerCallbacks = _readerNormalCallbacks = _readerTicks = _readerTypeFlags = _readerErrors = _readerEos = 0;
        _readerNullSamples = _readerUnknownFlags = _readerTypeObservations = _readerTypeBoundaries = 0;
        _readerDiagnosticFailures = _readerReadRequestFailures = _readerCoalesced = _readerOverflow = _readerOverflowObservations = 0;
        _readerEventStart = _readerEventCount = 0;
        _readerStartup = default;
        Array.Clear(_readerEvents);
    }

    /// <summary>
    /// One callback can raise several counters, such as an end-of-stream callback without a sample.
    /// The decoder generation passed in replaces the stored one on every accepted callback.
    /// </summary>
    internal void RecordMfReaderCallback(long sessionId, in CameraMfReaderCallback callback, long? decoderGeneration)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        _readerDecoderGeneration = decoderGeneration;
        _readerLastCallback = callback;
        _readerCallbacks++;
        if (callback.StreamTick)
        {
            _readerTicks++;
        }

        if (callback.TypeChange)
        {
            _readerTypeFlags++;
        }

        // A negative status counts as an error even when the Error flag is clear.
        if (callback.Error || callback.Status < 0)
        {
            _readerErrors++;
        }

        if (callback.EndOfStream)
        {
            _readerEos++;
        }

        if (!callback.SamplePresent)
        {
            _readerNullSamples++;
        }

        if (callback.UnknownFlags != 0u)
        {
            _readerUnknownFlags++;
        }

        // Fully normal callbacks, with status 0, no flags and a sample present, are counted and
        // not logged, so the ring holds only unusual callbacks.
        if (callback.Status == 0 && callback.Flags == 0u && callback.SamplePresent)
        {
            _readerNormalCallbacks++;
            return;
        }

        // Each logged event starts with count 1, and its first and last qpc are both the
        // callback's qpc.
        var observation = new CameraMfReaderEvent(
            CameraMfReaderEventKind.Callback,
            sessionId,
            _readerDecoderGeneration,
            _readerTimelineEpoch,
            _readerTypeEpoch,
            callback,
            null,
            null,
            null,
            1,
            callback.Qpc,
            callback.Qpc);
        AppendMfReaderEvent(observation);
    }

    internal void ObserveMfReaderTypes(
        long sessionId,
        CameraMfReaderMediaType? currentType,
        CameraMfReaderMediaType? nativeType,
        long qpc)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        _readerTypeObservations++;
        // Only complete types take part in change detection and update the signatures, so an
        // incomplete observation never creates a boundary.
        var currentComplete = currentType is { IsComplete: true };
        var nativeComplete = nativeType is { IsComplete: true };
        // A change needs a complete type that differs from an earlier complete signature of the
        // same kind. The very first complete type never counts as a change.
        var changed =
            (currentComplete && _readerCurrentSignature.HasValue && _readerCurrentSignature != currentType) ||
            (nativeComplete && _readerNativeSignature.HasValue && _readerNativeSignature != nativeType);

        _readerCurrentType = currentType;
        _readerNativeType = nativeType;
        if (currentComplete)
        {
            _readerCurrentSignature = currentType;
        }

        if (nativeComplete)
        {
            _readerNativeSignature = nativeType;
        }

        // While the epoch is still 0, a detected change is not counted as a boundary. For example,
        // if observation one has only the current type complete and observation two has both
        // complete with a different current type, the epoch becomes 1 and boundaries stay 0.
        if (_readerTypeEpoch == 0)
        {
            if (currentComplete && nativeComplete)
            {
                _readerTypeEpoch = 1;
            }
        }
        else if (changed)
        {
            _readerTypeEpoch++;
            _readerTypeBoundaries++;
        }

        // Every type observation is logged, changed or not, and repeats within a second coalesce
        // in AppendMfReaderEvent.
        var observation = new CameraMfReaderEvent(
            CameraMfReaderEventKind.MediaType,
            sessionId,
            _readerDecoderGeneration,
            _readerTimelineEpoch,
            _readerTypeEpoch,
            _readerLastCallback,
            currentType,
            nativeType,
            null,
            1,
            qpc,
            qpc);
        AppendMfReaderEvent(observation);
    }

    internal void ObserveMfReaderTiming(long sessionId, in CameraFrameTiming timing)
    {
        using var _ = _readerGate.EnterScope();
        // Only the epoch is kept; the rest of the timing goes to RecordFrameTiming.
        if (sessionId == _readerSessionId && sessionId != 0)
        {
            _readerTimelineEpoch = timing.Epoch;
        }
    }

    internal void RecordMfReaderFailure(long sessionId, int hresult, long qpc, bool readRequest = false)
    {
        using var _ = _readerGate.EnterScope();
        if (sessionId != _readerSessionId || sessionId == 0)
        {
            return;
        }

        // The readRequest flag decides both which counter rises and which event kind is logged.
        if (readRequest)
        {
            _readerReadRequestFailures++;
        }
        else
        {
            _readerDiagnosticFailures++;
        }

        var observation = new CameraMfReaderEvent(
            readRequest ? CameraMfReaderEventKind.ReadRequestFailure : CameraMfReaderEventKind.DiagnosticFailure,
            sessionId,
            _readerDecoderGeneration,
            _readerTimelineEpoch,
            _readerTypeEpoch,
            _readerLastCallback,
            null,
            null,
            hresult,
            1,
            qpc,
            qpc);
        AppendMfReaderEvent(observation);
    }

    // Identical events within one second coalesce into a single counted entry;
    // a full ring overwrites its oldest entry and counts the overflow.
    private void AppendMfReaderEvent(in CameraMfReaderEvent observation)
    {
        // Scans live entries from newest to oldest, so a repeat joins the most recent matching
        // entry. An entry qualifies only when the new event is not earlier than its last qpc and
        // at most Stopwatch.Frequency ticks after it.
        for (var offset = _readerEventCount - 1; offset >= 0; offset--)
        {
            // Wraps around the ring, for example start 60 with offset 5 on 64 slots gives slot 1.
            var slot = (_readerEventStart + offset) % _readerEvents.Length;
            var existing = _readerEvents[slot];
            var elapsed = observation.LastQpc - existing.LastQpc;
            if (elapsed < 0
                || elapsed > System.Diagnostics.Stopwatch.Frequency
                || existing.Kind != observation.Kind
                || existing.TypeEpoch != observation.TypeEpoch
                || existing.DecoderGeneration != observation.DecoderGeneration
                || existing.TimelineEpoch != observation.TimelineEpoch
                || existing.FailureHResult != observation.FailureHResult
                || existing.CurrentType != observation.CurrentType
                || existing.NativeType != observation.NativeType
                || !SameMfReaderCallback(existing.Callback, observation.Callback))
            {
                continue;
            }

            // The merged entry keeps its first qpc, takes the newest last qpc and callback, and
            // gains one in count. _readerCoalesced tallies the merges.
            existing.Count = existing.Count + 1;
            existing.LastQpc = observation.LastQpc;
            existing.Callback = observation.Callback;
            _readerEvents[slot] = existing;
            _readerCoalesced++;
            return;
        }

        // When the ring is full the oldest entry is overwritten. Its Count goes into
        // _readerOverflowObservations, so the number of lost observations is kept, and the start
        // moves forward while the count stays at 64.
        if (_readerEventCount == _readerEvents.Length)
        {
            _readerOverflow++;
            _readerOverflowObservations += _readerEvents[_readerEventStart].Count;
            _readerEvents[_readerEventStart] = observation;
            _readerEventStart = (_readerEventStart + 1) % _readerEvents.Length;
            return;
        }

        // Free space: the event goes right after the newest live entry.
        _readerEvents[(_readerEventStart + _readerEventCount) % _readerEvents.Length] = observation;
        _readerEventCount++;
    }

    /// <summary>
    /// Compares only status, flags, sample presence and unknown flags, so identical callbacks at
    /// different times count as the same. Two empty values match, and an empty one never matches a
    /// present one.
    /// </summary>
    private static bool SameMfReaderCallback(CameraMfReaderCallback? left, CameraMfReaderCallback? right)
    {
        if (left is not { } l || right is not { } r)
        {
            return left.HasValue == right.HasValue;
        }

        return l.Status == r.Status
            && l.Flags == r.Flags
            && l.SamplePresent == r.SamplePresent
            && l.UnknownFlags == r.UnknownFlags;
    }

    private CameraMfReaderSnapshot? SnapshotMfReader()
    {
        using var _ = _readerGate.EnterScope();
        // Before any session has begun there is nothing to report, so the reader part is null.
        if (_readerSessionId == 0)
        {
            return null;
        }

        // Copies live events oldest first into a new array, so the snapshot does not share the
        // ring.
        var events = new CameraMfReaderEvent[_readerEventCount];
        for (var index = 0; index < events.Length; index++)
        {
            events[index] = _readerEvents[(_readerEventStart + index) % _readerEvents.Length];
        }

        return new CameraMfReaderSnapshot(
            _readerSessionId,
            _readerDecoderGeneration,
            _readerTimelineEpoch,
            _readerTypeEpoch,
            _readerLastCallback,
            _readerCurrentType,
            _readerNativeType,
            _readerCallbacks,
            _readerNormalCallbacks,
            _readerTicks,
            _readerTypeFlags,
            _readerErrors,
            _readerEos,
            _readerNullSamples,
            _readerUnknownFlags,
            _readerTypeObservations,
            _readerTypeBoundaries,
            _readerDiagnosticFailures,
            _readerReadRequestFailures,
            _readerCoalesced,
            _readerOverflow,
            _readerOverflowObservations,
            events)
        {
            Startup = _readerStartup
        };
    }

    public void RecordFrameTiming(in CameraFrameTiming timing)
    {
        // Invalid timing is ignored entirely: no last timing, no confidence count, no durations.
        if (!timing.IsValid)
        {
            return;
        }

        using (_timingGate.EnterScope())
        {
            _lastFrameTiming = timing;
        }

        // Hardware-correlated and relative-calibrated capture times go into separate histograms
        // because their capture timestamps come from different sources. Arrival-only frames record
        // just the callback-to-publish span.
        switch (timing.Confidence)
        {
            case CameraTimestampConfidence.HardwareCorrelated:
                Interlocked.Increment(ref _hardwareTimedFrames);
                RecordDuration(_sourceToCallback, timing.CaptureQpc, timing.CallbackEnterQpc);
                break;
            case CameraTimestampConfidence.RelativeCalibrated:
                Interlocked.Increment(ref _relativeTimedFrames);
                RecordDuration(_relativeSampleToCallback, timing.CaptureQpc, timing.CallbackEnterQpc);
                break;
            default:
                Interlocked.Increment(ref _arrivalOnlyFrames);
                break;
        }

        RecordDuration(_callbackToPublish, timing.CallbackEnterQpc, timing.PublishQpc);
    }

    public void RecordProgramFrame(in CameraFrameTiming timing, long programQpc)
    {
        if (!timing.IsValid)
        {
            return;
        }

        // The arrival span starts at callback entry and is recorded for every confidence level,
        // while capture spans are recorded only when a capture timestamp is trusted.
        RecordDuration(_arrivalToProgram, timing.CallbackEnterQpc, programQpc);
        if (timing.Confidence == CameraTimestampConfidence.HardwareCorrelated)
        {
            RecordDuration(_captureToProgram, timing.CaptureQpc, programQpc);
        }
        else if (timing.Confidence == CameraTimestampConfidence.RelativeCalibrated)
        {
            RecordDuration(_relativeCaptureToProgram, timing.CaptureQpc, programQpc);
        }
    }

    public void RecordEncoderSubmit(in CameraFrameTiming timing, long submitQpc)
    {
        if (!timing.IsValid)
        {
            return;
        }

        // Same split as RecordProgramFrame, measured up to encoder submission.
        RecordDuration(_arrivalToEncoderSubmit, timing.CallbackEnterQpc, submitQpc);
        if (timing.Confidence == CameraTimestampConfidence.HardwareCorrelated)
        {
            RecordDuration(_captureToEncoderSubmit, timing.CaptureQpc, submitQpc);
        }
        else if (timing.Confidence == CameraTimestampConfidence.RelativeCalibrated)
        {
            RecordDuration(_relativeCaptureToEncoderSubmit, timing.CaptureQpc, submitQpc);
        }
    }

    public void RecordProjectionPresent(long programQpc, long presentQpc) =>
        RecordDuration(_programToProjectionPresent, programQpc, presentQpc);

    public void RecordNativeProjectionPresent(long renderQpc, long presentQpc) =>
        RecordDuration(_nativeProjectionRenderToPresent, renderQpc, presentQpc);

    private static void RecordDuration(DurationHistogram histogram, long from, long to)
    {
        // Skips a missing start (0 or less) and reversed spans. For example, from 1000 to 900
        // records nothing, and from 900 to 1000 records 100 ticks.
        if (from > 0 && to >= from)
        {
            histogram.Record(to - from);
        }
    }

    private CameraTimingLedgerSnapshot SnapshotTiming()
    {
        // Only the last timing is copied under the lock; the histograms are summarized afterwards,
        // outside it.
        CameraFrameTiming last;
        using (_timingGate.EnterScope())
        {
            last = _lastFrameTiming;
        }

        return new CameraTimingLedgerSnapshot(
            last,
            Volatile.Read(ref _arrivalOnlyFrames),
            Volatile.Read(ref _relativeTimedFrames),
            Volatile.Read(ref _hardwareTimedFrames),
            _sourceToCallback.Summarize(),
            _relativeSampleToCallback.Summarize(),
            _callbackToPublish.Summarize(),
            _arrivalToProgram.Summarize(),
            _captureToProgram.Summarize(),
            _relativeCaptureToProgram.Summarize(),
            _arrivalToEncoderSubmit.Summarize(),
            _captureToEncoderSubmit.Summarize(),
            _relativeCaptureToEncoderSubmit.Summarize(),
            _programToProjectionPresent.Summarize(),
            _nativeProjectionRenderToPresent.Summarize());
    }

    /// <summary>
    /// Wrapping the route and ingest values in reference types lets one Volatile.Write publish each
    /// of them as a whole.
    /// </summary>
    private sealed record RoutePublication(CameraGpuRouteSnapshot Snapshot);
    private sealed record IngestPublication(CameraFrameIngest Ingest);
}
