/*
 * Hands decoded D3D11 frames from a publisher to readers without copying them. It uses four frame
 * slots, each with a reference count and one retained entry in the reference store, plus sixteen
 * admission slots that record each reader's lease. TryPublish claims a free frame slot, retains
 * the source frame under that slot index, fills the slot and swaps it in as the current frame,
 * retiring the frame it replaced. Readers pass the frame version they saw to
 * TryEnterD3D11FrameRead, which adds a frame reference and records a lease token;
 * ExitD3D11FrameRead returns it, and TryRetainD3D11FrameRead can add a second lease on the same
 * frame. Revoke and Dispose close admission and retire the current frame, and
 * TryDisposeReferenceStore disposes the store and device lifetime only once the retained-frame
 * count reaches zero, using the publish gate to keep disposal and publication apart.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Zero-copy handoff from a single FFmpeg decoder thread to UI readers. Each published frame lives in
/// one of four reference-counted frame slots whose AVFrame is retained through the reference store.
/// Readers enter through up to sixteen admission slots; each admission holds a frame reference until
/// its lease identity is exited. Revocation or disposal closes admission, retires the current frame,
/// and releases the reference store only after every retained frame has been released.
/// </summary>
internal sealed class D3D11DecodedFrameLeaseSource :
    ICameraD3D11FrameLeaseSource,
    ICameraPathTelemetrySource,
    ICameraD3D11FrameLeaseOwner,
    ICameraD3D11FrameRetainer,
    ICameraFrameLifetimeDiagnosticsSource,
    IDisposable
{
    /// <summary>
    /// Wraps the binding struct in a reference, so a reader gets one whole binding from a single
    /// Volatile.Read of _binding.
    /// </summary>
    private sealed record BindingPublication(CameraD3D11DeviceBinding Binding);

    /// <summary>
    /// One publication slot. State moves Free to Writing when claimed, back to Free if the retain
    /// fails, to Published once filled, to Retired when replaced or revoked, and to Free when the
    /// last reference is released. ReferenceCount holds one reference for the current-frame role
    /// plus one per reader lease, and ReadObserved flips to 1 on the first reader.
    /// </summary>
    private struct FrameSlot
    {
        public int State;
        public int ReferenceCount;
        public long ResourceGeneration;
        public long FrameVersion;
        public nint SourceFramePointer;
        public nint TexturePointer;
        public int ArraySlice;
        public int Width;
        public int Height;
        public long PresentationTimestampNs;
        public bool IsFullRange;
        public bool IsBt709;
        public long DecoderGeneration;
        public long DeviceEpoch;
        public long DecoderAdapterLuid;
        public long ArrivalTimestamp;
        public CameraFrameTiming Timing;
        public int ReadObserved;
    }

    /// <summary>
    /// Also the range of indices passed to the reference store, so slot index 0 to 3 names the
    /// store entry that keeps that slot's frame alive.
    /// </summary>
    internal const int FrameSlotCount = 4;
    private const int AdmissionSlotCount = 16;
    /// <summary>
    /// Value an admission slot holds between being claimed and receiving its lease token; being
    /// non-zero, it keeps the slot from being claimed again while its fields are filled.
    /// </summary>
    private const long AdmissionClaimed = long.MinValue;
    /// <summary>
    /// The four frame-slot states. SlotFree and SlotWriting are also used as plain 0 and 1 for the
    /// publish gate, admission tokens and the store-disposal flag.
    /// </summary>
    private const int SlotFree = 0;
    private const int SlotWriting = 1;
    private const int SlotPublished = 2;
    private const int SlotRetired = 3;
    /// <summary>
    /// Shared by all instances, so each instance gets a distinct owner generation and identities
    /// issued by another instance can be rejected.
    /// </summary>
    private static long s_nextOwnerGeneration;
    private readonly ID3D11FrameReferenceStore _referenceStore;
    private readonly FrameSlot[] _frameSlots = new FrameSlot[FrameSlotCount];
    /// <summary>
    /// The admission arrays are parallel. Index i holds the lease token (0 when free,
    /// AdmissionClaimed while being filled, negative while an exit runs), the frame slot it
    /// references, that frame's resource generation and the entry timestamp.
    /// </summary>
    private readonly long[] _admissionTokens = new long[AdmissionSlotCount];
    private readonly int[] _admissionFrameSlots = new int[AdmissionSlotCount];
    private readonly long[] _admissionResourceGenerations = new long[AdmissionSlotCount];
    private readonly long[] _admissionEnteredAt = new long[AdmissionSlotCount];
    private readonly CameraEncodedBackend _backend;
    private readonly long _ownerGeneration = NextNonZero(ref s_nextOwnerGeneration);
    private BindingPublication _binding;
    /// <summary>
    /// Index of the current frame slot, or -1 when there is none.
    /// </summary>
    private int _currentFrameSlot = -1;
    private long _nextFrameVersion;
    private long _nextResourceGeneration;
    private long _nextLeaseToken;
    private long _decoderGeneration;
    /// <summary>
    /// Gate values: 0 free, 1 held by TryPublish, 2 held by TryDisposeReferenceStore.
    /// </summary>
    private int _publishBusy;
    private int _admissionClosed;
    private int _disposeRequested;
    /// <summary>
    /// 0 while live, 1 while disposing, 2 once the store and device lifetime have been disposed.
    /// </summary>
    private int _referenceStoreDisposed;
    /// <summary>
    /// Number of frame slots that currently hold a reference-store entry; disposal waits until it
    /// is zero.
    /// </summary>
    private int _retainedFrameCount;
    /// <summary>
    /// Callback run by TryDisposeReferenceStore while it holds the gate and must defer disposal.
    /// </summary>
    private readonly Action? _beforeDeferredDisposalGateRelease;
    private readonly GpuDeviceLease? _deviceLifetime;

    /// <summary>
    /// The device lifetime taken from the binding becomes the instance's only if every setup step
    /// succeeds. _decoderGeneration starts at 1 because NextNonZero increments it from zero.
    /// </summary>
    public D3D11DecodedFrameLeaseSource(
        ID3D11FrameReferenceStore referenceStore,
        in CameraD3D11DeviceBinding binding,
        CameraEncodedBackend backend,
        CameraGpuPathTelemetry telemetry,
        Action? beforeDeferredDisposalGateRelease = null)
    {
        _referenceStore = referenceStore ?? throw new ArgumentNullException(nameof(referenceStore));
        _binding = new BindingPublication(binding);
        _backend = backend;
        _beforeDeferredDisposalGateRelease = beforeDeferredDisposalGateRelease;
        _decoderGeneration = NextNonZero(ref _decoderGeneration);
        Telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        GpuDeviceLease? deviceLifetime = binding.AcquireDeviceLifetime();
        Exception? constructionFailure = null;
        try
        {
            Telemetry.SetDecoderGeneration(_decoderGeneration);
            // Classifies the decoder binding against itself to publish the initial route.
            CameraGpuRouteSnapshot route = CameraGpuRoutePolicy.Classify(backend, binding, binding);
            Telemetry.PublishRoute(route);
            // Release the device lifetime if setup fails after acquiring it, preserving the original
            // exception even when that release also faults.
            Telemetry.RegisterFrameLifetimeSource(this, binding);
            // Moving the lease into the field and clearing the local keeps the finally block from
            // disposing it on success.
            _deviceLifetime = deviceLifetime;
            deviceLifetime = null;
        }
        catch (Exception exception)
        {
            constructionFailure = exception;
            throw;
        }
        finally
        {
            try
            {
                deviceLifetime?.Dispose();
            }
            catch (Exception disposeException) when (constructionFailure is not null)
            {
                throw new AggregateException(constructionFailure, disposeException);
            }
        }
    }

    public CameraGpuPathTelemetry Telemetry { get; }
    public CameraGpuPathTelemetry GpuTelemetry => Telemetry;

    /// <summary>
    /// Returns the current frame's version, or 0 when there is none, admission is closed, or the
    /// slot changed while being read. The version is read first and the state, generation, current
    /// index and closure are checked afterwards, so a non-zero result means the slot was still the
    /// published current frame after the read. Readers pass this value to TryEnterD3D11FrameRead.
    /// </summary>
    public long FrameVersion
    {
        get
        {
            int index = Volatile.Read(ref _currentFrameSlot);
            if ((uint)index >= (uint)_frameSlots.Length || Volatile.Read(ref _admissionClosed) != 0)
            {
                return 0;
            }
            ref FrameSlot slot = ref _frameSlots[index];
            long version = Volatile.Read(ref slot.FrameVersion);
            return Volatile.Read(ref slot.State) == SlotPublished &&
                Volatile.Read(ref slot.DecoderGeneration) == Volatile.Read(ref _decoderGeneration) &&
                Volatile.Read(ref _currentFrameSlot) == index &&
                Volatile.Read(ref _admissionClosed) == 0
                    ? version
                    : 0;
        }
    }

    public long D3D11FrameVersion => FrameVersion;
    public long DecoderGeneration => Volatile.Read(ref _decoderGeneration);
    public CameraGpuRouteSnapshot GpuRoute => Telemetry.CurrentRoute;

    public CameraGpuPathSnapshot GetGpuPathSnapshot() => Telemetry.Snapshot();
    bool ICameraFrameLifetimeDiagnosticsSource.LifetimeDiagnosticsComplete =>
        IsLifetimeDiagnosticsComplete();

    private bool IsLifetimeDiagnosticsComplete()
    {
        // Complete only once the reference store is disposed, no gate is held and no admission
        // slot is in use.
        if (Volatile.Read(ref _referenceStoreDisposed) != 2 ||
            Volatile.Read(ref _publishBusy) != SlotFree)
        {
            return false;
        }
        // Any non-zero token counts as a slot in use, including AdmissionClaimed and the negative
        // value written during an exit.
        for (int admission = 0; admission < _admissionTokens.Length; admission++)
        {
            long token = Volatile.Read(ref _admissionTokens[admission]);
            if (token != SlotFree)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Frame slots count only in the Published or Retired state. The last two values are 1 while
    /// lifetime is incomplete, and the second only once admission is also closed.
    /// </summary>
    CameraFrameLifetimeSnapshot ICameraFrameLifetimeDiagnosticsSource.CaptureFrameLifetime(long now)
    {
        // Frame slots are counted only after admission is closed.
        bool closed = Volatile.Read(ref _admissionClosed) != 0;
        int resourcesImported = 0;
        if (closed)
        {
            for (int index = 0; index < _frameSlots.Length; index++)
            {
                int state = Volatile.Read(ref _frameSlots[index].State);
                if (state is SlotPublished or SlotRetired)
                {
                    resourcesImported++;
                }
            }
        }
        int admissionsValid = 0;
        double oldest = 0;
        for (int admission = 0; admission < _admissionTokens.Length; admission++)
        {
            long token = Volatile.Read(ref _admissionTokens[admission]);
            // Free and half-filled admission slots are skipped.
            if (token is 0 or AdmissionClaimed)
            {
                continue;
            }
            long entered = Volatile.Read(ref _admissionEnteredAt[admission]);
            // A zero entry time, or a token that changed since the first read, means the slot was
            // freed or reused mid-scan, so it is not counted.
            if (entered == 0 || Volatile.Read(ref _admissionTokens[admission]) != token)
            {
                continue;
            }
            admissionsValid++;
            // Age in milliseconds is clamped at zero, so an entry time later than now cannot lower
            // the oldest value.
            double age = Stopwatch.GetElapsedTime(entered, now).TotalMilliseconds;
            oldest = Math.Max(oldest, Math.Max(0, age));
        }
        bool complete = IsLifetimeDiagnosticsComplete();
        return new CameraFrameLifetimeSnapshot(
            0, 0,
            resourcesImported, resourcesImported,
            admissionsValid, oldest,
            complete ? 0 : 1,
            !complete && closed ? 1 : 0);
    }

    /// <summary>
    /// Publishes one decoded frame and returns true only if it became the current frame. Each false
    /// result records a telemetry reason. Stale or revoked covers closed admission, an unavailable
    /// binding, malformed input or a changed producer generation. Overload means another
    /// publication holds the gate, and admission drop means all four frame slots are in use. The
    /// optional callbacks run at fixed points between these steps.
    /// </summary>
    public bool TryPublish(
        in D3D11DecodedFramePublication publication,
        Action? beforeRetain = null,
        Action? beforeCurrentFramePublish = null,
        Action? beforePublicationAdmission = null)
    {
        // Cheap checks before taking the gate; the closure and generation checks repeat once the
        // gate is held, because Revoke can run at any time.
        if (Volatile.Read(ref _admissionClosed) != 0 ||
            !Volatile.Read(ref _binding).Binding.IsAvailable ||
            publication.SourceFramePointer == IntPtr.Zero ||
            publication.TexturePointer == IntPtr.Zero ||
            publication.ArraySlice < 0 || publication.Width <= 0 || publication.Height <= 0 ||
            publication.ProducerGeneration != Volatile.Read(ref _decoderGeneration))
        {
            Telemetry.RecordStaleOrRevokedPublication();
            return false;
        }

        if (beforePublicationAdmission is not null) beforePublicationAdmission.Invoke();
        // Gate value 1 marks a publication. If the gate reads 1 while the owner is open with the
        // same generation, the drop is a plain overload. If it reads 2, disposal holds it and the
        // publication counts as revoked.
        int busyState = Interlocked.CompareExchange(ref _publishBusy, 1, SlotFree);
        if (busyState != SlotFree)
        {
            if (busyState == 1 &&
                Volatile.Read(ref _admissionClosed) == 0 &&
                publication.ProducerGeneration == Volatile.Read(ref _decoderGeneration))
            {
                Telemetry.RecordOverloadDrop();
            }
            else
            {
                Telemetry.RecordStaleOrRevokedPublication();
            }
            return false;
        }

        try
        {
            if (Volatile.Read(ref _admissionClosed) != 0 ||
                publication.ProducerGeneration != Volatile.Read(ref _decoderGeneration))
            {
                Telemetry.RecordStaleOrRevokedPublication();
                return false;
            }

            if (beforeRetain is not null) beforeRetain();

            // All four slots can be busy when one is current and the other three are still held by
            // reader leases.
            int nextSlot = ClaimFrameSlot();
            if (nextSlot < 0)
            {
                // When closure or a generation change explains the missing slot, it is counted as
                // revoked rather than as a capacity drop.
                if (Volatile.Read(ref _admissionClosed) != 0 ||
                    publication.ProducerGeneration != Volatile.Read(ref _decoderGeneration))
                {
                    Telemetry.RecordStaleOrRevokedPublication();
                    return false;
                }

                Telemetry.RecordAdmissionDrop();
                CameraD3D11DeviceBinding boundAtDrop = Volatile.Read(ref _binding).Binding;
                CameraGpuRouteSnapshot capacityRoute = new(_backend,
                    CameraGpuRoute.Rejected, CameraGpuFallbackReason.LeaseCapacityExhausted,
                    boundAtDrop.AdapterLuid, boundAtDrop.AdapterLuid, boundAtDrop.DeviceEpoch);
                Telemetry.PublishRouteTransitionIfChanged(capacityRoute);
                return false;
            }
            ref FrameSlot slot = ref _frameSlots[nextSlot];

            // Each frame slot owns its own retained reference to the decoded frame. A failed retain
            // frees the slot again.
            Interlocked.Increment(ref _retainedFrameCount);
            bool referenceKept;
            try
            {
                referenceKept = _referenceStore.Retain(nextSlot, publication.SourceFramePointer);
            }
            catch
            {
                Interlocked.Decrement(ref _retainedFrameCount);
                // The slot never reached Published, so it is freed directly without touching
                // ReferenceCount. TryDisposeReferenceStore finds the gate held by this call and
                // returns; the call in the finally block repeats it after the gate is released.
                Volatile.Write(ref slot.State, SlotFree);
                TryDisposeReferenceStore();
                throw;
            }
            if (!referenceKept)
            {
                Interlocked.Decrement(ref _retainedFrameCount);
                Volatile.Write(ref slot.State, SlotFree);
                TryDisposeReferenceStore();
                return false;
            }

            // These are plain writes; the later Volatile.Write of SlotPublished orders them before
            // the state change, so a reader whose volatile read sees Published also sees these
            // values.
            slot.ResourceGeneration = NextNonZero(ref _nextResourceGeneration);
            slot.SourceFramePointer = publication.SourceFramePointer;
            slot.TexturePointer = publication.TexturePointer;
            slot.ArraySlice = publication.ArraySlice;
            slot.Width = publication.Width;
            slot.Height = publication.Height;
            slot.PresentationTimestampNs = publication.PresentationTimestampNs;
            slot.IsFullRange = publication.IsFullRange;
            slot.IsBt709 = publication.IsBt709;
            slot.DecoderGeneration = publication.ProducerGeneration;
            CameraD3D11DeviceBinding boundVersion = Volatile.Read(ref _binding).Binding;
            slot.DeviceEpoch = boundVersion.DeviceEpoch;
            slot.DecoderAdapterLuid = boundVersion.AdapterLuid;
            slot.ArrivalTimestamp = publication.ArrivalTimestamp;
            // Preserve arrival timing even when the publication carries no valid timing.
            slot.Timing = (publication.Timing.IsValid
                ? publication.Timing
                : CameraFrameTiming.ArrivalOnly(
                    publication.PresentationTimestampNs, publication.ArrivalTimestamp,
                    publication.ProducerGeneration)).PublishedAt(Stopwatch.GetTimestamp());
            Volatile.Write(ref slot.ReadObserved, 0);
            // This one reference stands for the current-frame role and is dropped by
            // RetireFrameSlot.
            slot.ReferenceCount = 1;
            // After versions 1 and 2 the next frame gets 3; zero is skipped on wraparound because
            // 0 means no frame.
            slot.FrameVersion = NextNonZero(ref _nextFrameVersion);
            Volatile.Write(ref slot.State, SlotPublished);

            try
            {
                if (beforeCurrentFramePublish is not null) beforeCurrentFramePublish();
            }
            catch
            {
                // The slot is Published with one reference but not yet current, so retiring it
                // takes the count from 1 to 0, releasing the store entry and freeing the slot.
                RetireFrameSlot(nextSlot);
                throw;
            }

            // The swap makes the new frame current in one step and returns the previous index, so
            // each replaced frame is retired by exactly one publication.
            int replacedSlot = Interlocked.Exchange(ref _currentFrameSlot, nextSlot);
            if (replacedSlot >= 0)
            {
                // A frame replaced before any reader entered it is counted as unconsumed.
                if (Volatile.Read(ref _frameSlots[replacedSlot].ReadObserved) == 0)
                {
                    Telemetry.RecordUnconsumedFrame();
                }
                RetireFrameSlot(replacedSlot);
            }

            // A revocation may have happened while this frame was being published; undo it if it is
            // still the current frame.
            if (Volatile.Read(ref _admissionClosed) != 0 ||
                publication.ProducerGeneration != Volatile.Read(ref _decoderGeneration))
            {
                // Clears the current frame only if it is still this slot. If Revoke already
                // swapped it out, Revoke retired it and the compare fails, so it is not retired
                // twice.
                if (Interlocked.CompareExchange(ref _currentFrameSlot, -1, nextSlot) == nextSlot)
                {
                    RetireFrameSlot(nextSlot);
                }
                Telemetry.RecordStaleOrRevokedPublication();
                return false;
            }

            Telemetry.RecordFramePublished(publication.Processing);
            Telemetry.RecordFrameTiming(in slot.Timing);
            return true;
        }
        finally
        {
            // Releasing the gate before TryDisposeReferenceStore lets a disposal deferred during
            // this publication run now.
            Volatile.Write(ref _publishBusy, SlotFree);
            TryDisposeReferenceStore();
        }
    }

    /// <summary>
    /// Gives a reader the current frame when expectedFrameVersion still names it and the consumer
    /// shares the decoder's device route. On success the frame slot gains one reference and an
    /// admission slot holds a new lease token, which the caller ends by passing the access identity
    /// to ExitD3D11FrameRead. Each failure path after the reference is taken gives it back.
    /// </summary>
    public bool TryEnterD3D11FrameRead(
        long expectedFrameVersion,
        in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access)
    {
        access = default;
        // A version of 0 or below never names a frame: versions come from NextNonZero, and
        // FrameVersion returns 0 when nothing is current.
        if (expectedFrameVersion <= 0 || Volatile.Read(ref _admissionClosed) != 0) return false;
        CameraD3D11DeviceBinding decoderBinding = Volatile.Read(ref _binding).Binding;
        var route = CameraGpuRoutePolicy.Classify(_backend, decoderBinding, consumerBinding);
        Telemetry.PublishRouteTransitionIfChanged(in route);
        // Only a same-device hardware route can share the texture; any other route is published to
        // telemetry and refused.
        if (route.Route != CameraGpuRoute.SameDeviceHardware) return false;

        int slotIndex = Volatile.Read(ref _currentFrameSlot);
        if (slotIndex < 0 || slotIndex >= _frameSlots.Length) return false;
        ref FrameSlot slot = ref _frameSlots[slotIndex];
        // The reference is taken before the checks below. Between reading _currentFrameSlot and
        // the increment, the slot may have been retired, freed and reused. The state, current
        // index, version, generation and closure are therefore re-read while the reference pins
        // the slot.
        if (!TryAddFrameReference(ref slot))
        {
            return false;
        }
        if (Volatile.Read(ref slot.State) != SlotPublished ||
            Volatile.Read(ref _currentFrameSlot) != slotIndex ||
            slot.FrameVersion != expectedFrameVersion ||
            slot.DecoderGeneration != Volatile.Read(ref _decoderGeneration) ||
            Volatile.Read(ref _admissionClosed) != 0)
        {
            ReleaseFrameReference(slotIndex);
            return false;
        }

        int admissionSlot = ClaimAdmissionSlot();
        if (admissionSlot < 0)
        {
            ReleaseFrameReference(slotIndex);
            CameraD3D11DeviceBinding boundAtBusy = Volatile.Read(ref _binding).Binding;
            CameraGpuRouteSnapshot capacityRoute = new(_backend, CameraGpuRoute.Rejected,
                CameraGpuFallbackReason.LeaseCapacityExhausted, boundAtBusy.AdapterLuid,
                consumerBinding.AdapterLuid, boundAtBusy.DeviceEpoch);
            Telemetry.PublishRouteTransitionIfChanged(in capacityRoute);
            return false;
        }
        // The admission fields are filled while the token still reads AdmissionClaimed; the
        // volatile token write afterwards makes the lease visible to HasOriginalAdmission and
        // ExitD3D11FrameRead only once the fields are set.
        long leaseToken = NextNonZero(ref _nextLeaseToken);
        long entered = Stopwatch.GetTimestamp();
        _admissionFrameSlots[admissionSlot] = slotIndex;
        _admissionResourceGenerations[admissionSlot] = slot.ResourceGeneration;
        _admissionEnteredAt[admissionSlot] = entered;
        Volatile.Write(ref _admissionTokens[admissionSlot], leaseToken);
        Telemetry.AcquireDecodedFrameLease();
        // The first read of a frame records its capture-to-acquire delay; later reads of the same
        // frame record nothing.
        if (Interlocked.CompareExchange(ref slot.ReadObserved, 1, 0) == 0 && slot.ArrivalTimestamp > 0)
        {
            Telemetry.RecordCaptureToAcquire(entered - slot.ArrivalTimestamp);
        }

        // The identity ties the lease to this instance, its admission slot and the frame's
        // resource generation; exit and retention checks compare all of these.
        var identity = new CameraD3D11FrameLeaseIdentity(
            leaseToken, _ownerGeneration, admissionSlot, slot.ResourceGeneration);
        access = new CameraD3D11FrameReadAccess(slot.TexturePointer, slot.ArraySlice, slot.Width,
            slot.Height, slot.PresentationTimestampNs, slot.FrameVersion,
            slot.IsFullRange, slot.IsBt709, slot.DecoderGeneration, slot.DeviceEpoch,
            slot.DecoderAdapterLuid, this, identity, Telemetry)
        {
            Timing = slot.Timing,
            NativeOwnerPointer = slot.SourceFramePointer
        };
        return true;
    }

    /// <summary>
    /// Validates without taking a reference, reporting the same failure a retain would report at
    /// its first checks.
    /// </summary>
    bool ICameraD3D11FrameRetainer.TryValidateD3D11FrameRead(
        in CameraD3D11FrameReadAccess frame,
        out CameraD3D11FrameRetentionFailure failure) =>
        TryGetRetainableFrameSlot(in frame, out _, out failure);

    /// <summary>
    /// Finds the frame slot behind a lease and checks it can still be retained. failure is set
    /// before each check, so the first failing check names the reason: InvalidFrame for a foreign
    /// or malformed access, OwnerClosed once closure or disposal began, OriginalAdmissionRevoked
    /// when the lease was exited or its slot reused, ResourceReplaced when the frame slot holds
    /// different content.
    /// </summary>
    private bool TryGetRetainableFrameSlot(
        in CameraD3D11FrameReadAccess frame,
        out int frameSlotIndex,
        out CameraD3D11FrameRetentionFailure failure)
    {
        frameSlotIndex = -1;
        CameraD3D11FrameLeaseIdentity identity = frame.Identity;

        failure = CameraD3D11FrameRetentionFailure.InvalidFrame;
        // The uint cast folds a negative admission slot into the upper-bound check.
        if (!frame.IsValid || !ReferenceEquals(frame.Owner, this) ||
            identity.OwnerGeneration != _ownerGeneration ||
            (uint)identity.AdmissionSlot >= (uint)_admissionTokens.Length)
        {
            return false;
        }

        failure = CameraD3D11FrameRetentionFailure.OwnerClosed;
        if (IsRetentionClosed()) return false;

        failure = CameraD3D11FrameRetentionFailure.OriginalAdmissionRevoked;
        frameSlotIndex = Volatile.Read(ref _admissionFrameSlots[identity.AdmissionSlot]);
        if ((uint)frameSlotIndex >= (uint)_frameSlots.Length ||
            !HasOriginalAdmission(identity, frameSlotIndex))
        {
            return false;
        }

        failure = CameraD3D11FrameRetentionFailure.ResourceReplaced;
        if (!MatchesOriginalFrame(ref _frameSlots[frameSlotIndex], frame)) return false;

        // Re-check closure and the original admission after the frame/resource match.
        failure = CameraD3D11FrameRetentionFailure.OwnerClosed;
        // An exit, revoke or dispose can land between the first checks and the frame match.
        if (IsRetentionClosed()) return false;
        failure = CameraD3D11FrameRetentionFailure.OriginalAdmissionRevoked;
        if (!HasOriginalAdmission(identity, frameSlotIndex)) return false;

        failure = CameraD3D11FrameRetentionFailure.None;
        return true;
    }

    bool ICameraD3D11FrameRetainer.TryRetainD3D11FrameRead(
        in CameraD3D11FrameReadAccess original,
        out CameraD3D11FrameReadAccess retained,
        out CameraD3D11FrameRetentionFailure failure) =>
        TryRetainD3D11FrameRead(in original, out retained, out failure);

    // The hooks are test seams only; the interface path passes null.
    internal bool TryRetainD3D11FrameRead(
        in CameraD3D11FrameReadAccess original,
        out CameraD3D11FrameReadAccess retained,
        out CameraD3D11FrameRetentionFailure failure,
        Action? beforeReferenceIncrement = null,
        Action? afterReferenceIncrement = null)
    {
        // Creates a second lease on the original's frame, so the frame outlives the original
        // lease. The original keeps its reference; the new lease takes one more plus its own
        // admission slot. The added reference passes to the new lease only once its token is
        // written; until then the finally block undoes whatever was claimed.
        retained = default;
        CameraD3D11FrameReadAccess source = original;
        CameraD3D11FrameLeaseIdentity originalIdentity = source.Identity;

        // Match the original lease before taking a frame reference.
        if (!TryGetRetainableFrameSlot(source, out int sourceSlotIndex, out failure))
        {
            return false;
        }

        if (beforeReferenceIncrement is not null) beforeReferenceIncrement();
        ref FrameSlot sourceSlot = ref _frameSlots[sourceSlotIndex];
        failure = CameraD3D11FrameRetentionFailure.FrameReferenceUnavailable;
        // Retired slots are accepted because the original lease's reference keeps the count above
        // zero.
        if (!TryAddRetainedFrameReference(ref sourceSlot)) return false;

        bool releaseFrameReference = true;
        int retainedSlot = -1;
        bool retainedReferenceOwned = false;
        try
        {
            if (afterReferenceIncrement is not null) afterReferenceIncrement();

            // These checks repeat after the increment because the original lease could have been
            // exited, or the owner closed, before the reference was taken.
            failure = CameraD3D11FrameRetentionFailure.OwnerClosed;
            if (IsRetentionClosed()) return false;
            failure = CameraD3D11FrameRetentionFailure.OriginalAdmissionRevoked;
            if (!HasOriginalAdmission(originalIdentity, sourceSlotIndex)) return false;
            failure = CameraD3D11FrameRetentionFailure.ResourceReplaced;
            if (!MatchesOriginalFrame(ref sourceSlot, source)) return false;

            retainedSlot = ClaimAdmissionSlot();
            if (retainedSlot < 0)
            {
                failure = CameraD3D11FrameRetentionFailure.AdmissionCapacity;
                return false;
            }
            var retainedIdentity = new CameraD3D11FrameLeaseIdentity(
                NextNonZero(ref _nextLeaseToken), _ownerGeneration, retainedSlot,
                originalIdentity.ResourceGeneration);
            _admissionFrameSlots[retainedSlot] = sourceSlotIndex;
            _admissionResourceGenerations[retainedSlot] = originalIdentity.ResourceGeneration;
            _admissionEnteredAt[retainedSlot] = Stopwatch.GetTimestamp();
            Telemetry.AcquireDecodedFrameLease();
            Volatile.Write(ref _admissionTokens[retainedSlot], retainedIdentity.LeaseToken);
            // The token is now visible, so from here the added reference belongs to the new lease
            // and the finally block leaves it alone.
            retainedReferenceOwned = true;
            releaseFrameReference = false;

            // A last check after the new lease became visible. If the owner closed or the original
            // lease or frame changed meanwhile, the new lease is exited, which returns its
            // reference and frees its admission slot.
            failure = IsRetentionClosed() ? CameraD3D11FrameRetentionFailure.OwnerClosed :
                !HasOriginalAdmission(originalIdentity, sourceSlotIndex) ?
                    CameraD3D11FrameRetentionFailure.OriginalAdmissionRevoked :
                !MatchesOriginalFrame(ref sourceSlot, source) ?
                    CameraD3D11FrameRetentionFailure.ResourceReplaced :
                    CameraD3D11FrameRetentionFailure.None;
            if (failure != CameraD3D11FrameRetentionFailure.None)
            {
                ExitD3D11FrameRead(retainedIdentity);
                return false;
            }

            // The copy keeps every field of the original access and replaces only the identity.
            retained = source with { Identity = retainedIdentity };
            return true;
        }
        finally
        {
            // Undo a claimed admission slot and the frame reference unless ownership moved to the
            // retained lease.
            if (retainedSlot >= 0 && !retainedReferenceOwned)
            {
                // The token is cleared last, so ClaimAdmissionSlot cannot hand the slot out before
                // its fields are reset.
                _admissionFrameSlots[retainedSlot] = -1;
                _admissionResourceGenerations[retainedSlot] = 0;
                _admissionEnteredAt[retainedSlot] = 0;
                Volatile.Write(ref _admissionTokens[retainedSlot], SlotFree);
            }
            if (releaseFrameReference)
            {
                ReleaseFrameReference(sourceSlotIndex);
            }
        }
    }

    /// <summary>True once admission is closed, disposal was requested, or the store is being disposed.</summary>
    private bool IsRetentionClosed() =>
        Volatile.Read(ref _admissionClosed) != 0 ||
        Volatile.Read(ref _disposeRequested) != 0 ||
        Volatile.Read(ref _referenceStoreDisposed) != 0;

    /// <summary>
    /// True while the identity's admission slot still holds the same token, resource generation and
    /// frame slot.
    /// </summary>
    private bool HasOriginalAdmission(
        in CameraD3D11FrameLeaseIdentity identity,
        int frameSlotIndex)
    {
        // The token is read both before and after the other fields, so a token change during the
        // reads fails the match.
        int admissionSlot = identity.AdmissionSlot;
        return Volatile.Read(ref _admissionTokens[admissionSlot]) == identity.LeaseToken &&
            Volatile.Read(ref _admissionResourceGenerations[admissionSlot]) == identity.ResourceGeneration &&
            Volatile.Read(ref _admissionFrameSlots[admissionSlot]) == frameSlotIndex &&
            Volatile.Read(ref _admissionTokens[admissionSlot]) == identity.LeaseToken;
    }

    /// <summary>
    /// Published and Retired slots both qualify, since a replaced frame still backs existing
    /// leases. Every identifying field must match; ResourceGeneration differs per publication, so a
    /// slot reused for another frame is rejected even when the pointers repeat.
    /// </summary>
    private static bool MatchesOriginalFrame(ref FrameSlot slot, in CameraD3D11FrameReadAccess frame)
    {
        int previousState = Volatile.Read(ref slot.State);
        if ((previousState == SlotPublished || previousState == SlotRetired) &&
            Volatile.Read(ref slot.ResourceGeneration) == frame.Identity.ResourceGeneration &&
            slot.TexturePointer == frame.TexturePointer &&
            slot.ArraySlice == frame.ArraySlice &&
            slot.Width == frame.Width &&
            slot.Height == frame.Height &&
            slot.DecoderGeneration == frame.DecoderGeneration &&
            slot.DeviceEpoch == frame.DeviceEpoch &&
            slot.DecoderAdapterLuid == frame.DecoderAdapterLuid)
        {
            return true;
        }
        return false;
    }

    private static bool TryAddRetainedFrameReference(ref FrameSlot slot)
    {
        // A retired frame may still be retained while another reference keeps it alive; never
        // resurrect a slot whose count already reached zero.
        while (true)
        {
            int state = Volatile.Read(ref slot.State);
            if (state is SlotPublished or SlotRetired)
            {
                int current = Volatile.Read(ref slot.ReferenceCount);
                // int.MaxValue is refused so the increment cannot overflow.
                if (current <= 0 || current == int.MaxValue)
                    return false;

                // A lost compare-exchange means another thread changed the count, so the loop
                // re-reads the state and count.
                if (Interlocked.CompareExchange(ref slot.ReferenceCount, current + 1, current) == current)
                    return true;
                continue;
            }
            return false;
        }
    }

    /// <summary>
    /// Ends one lease. Exactly one caller can close a given identity; it records the hold time,
    /// releases the frame reference and frees the admission slot.
    /// </summary>
    public void ExitD3D11FrameRead(in CameraD3D11FrameLeaseIdentity identity)
    {
        if (!identity.IsValid) return;
        if (identity.OwnerGeneration != _ownerGeneration ||
            identity.AdmissionSlot < 0 || identity.AdmissionSlot >= _admissionTokens.Length)
        {
            return;
        }

        int admissionSlot = identity.AdmissionSlot;
        // Swaps the token to its negative, for example 7 to -7, so only one caller wins for a
        // given identity. A repeated exit, a stale identity or one naming a reused slot fails and
        // returns without effect. The negative token also makes HasOriginalAdmission fail for this
        // lease from that moment.
        if (Volatile.Read(ref _admissionResourceGenerations[admissionSlot]) != identity.ResourceGeneration ||
            Interlocked.CompareExchange(ref _admissionTokens[admissionSlot],
                -identity.LeaseToken, identity.LeaseToken) != identity.LeaseToken)
        {
            return;
        }

        try
        {
            int read = _admissionFrameSlots[admissionSlot];
            Telemetry.RecordLeaseHold(Stopwatch.GetTimestamp() - _admissionEnteredAt[admissionSlot]);
            ReleaseFrameReference(read);
        }
        finally
        {
            // The reset runs in finally so the admission slot is freed even if telemetry or the
            // release throws. The token is written last, so the slot can be claimed only after its
            // fields are reset.
            _admissionFrameSlots[admissionSlot] = -1;
            _admissionResourceGenerations[admissionSlot] = 0;
            _admissionEnteredAt[admissionSlot] = 0;
            Telemetry.ReleaseDecodedFrameLease();
            Volatile.Write(ref _admissionTokens[admissionSlot], SlotFree);
        }
    }

    /// <summary>
    /// Permanently closes admission, advances the decoder generation, retires the current frame,
    /// publishes a rejected route toward the successor binding and requests disposal.
    /// </summary>
    public bool Revoke(
        in CameraD3D11DeviceBinding successorBinding,
        CameraGpuFallbackReason reason)
    {
        // Proceeds only if admission was still open; after an earlier Revoke or a Dispose this
        // returns false with no effect.
        if (Interlocked.Exchange(ref _admissionClosed, 1) != 0) return false;
        CameraD3D11DeviceBinding oldBinding = Volatile.Read(ref _binding).Binding;
        // Advancing the generation makes in-flight publications carrying the old value fail their
        // checks, and makes FrameVersion and TryEnterD3D11FrameRead reject frames tagged with it.
        // NextNonZero returns the advanced value, which telemetry receives.
        long previousDecoderGeneration = NextNonZero(ref _decoderGeneration);
        Telemetry.SetDecoderGeneration(previousDecoderGeneration);

        // Existing leases keep their own references; only the current-frame reference is dropped
        // here.
        int previousSlot = Interlocked.Exchange(ref _currentFrameSlot, -1);
        if (previousSlot >= 0) RetireFrameSlot(previousSlot);
        CameraGpuRouteSnapshot rejected = new(
            _backend, CameraGpuRoute.Rejected, reason,
            oldBinding.AdapterLuid, successorBinding.AdapterLuid, successorBinding.DeviceEpoch);
        Telemetry.PublishRouteTransition(rejected);
        // The store is still disposed only after every retained frame is released; each later
        // ReleaseFrameReference retries the disposal.
        Volatile.Write(ref _disposeRequested, 1);
        TryDisposeReferenceStore();
        return true;
    }

    /// <summary>
    /// Closes admission and retires the current frame like Revoke, but leaves the decoder
    /// generation and route unchanged. Returns at once if disposal was already requested, including
    /// by Revoke.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
            return;
        Volatile.Write(ref _admissionClosed, 1);
        int previousSlot = Interlocked.Exchange(ref _currentFrameSlot, -1);
        if (previousSlot >= 0) RetireFrameSlot(previousSlot);
        TryDisposeReferenceStore();
    }

    /// <summary>
    /// Scans in index order and claims the first free slot by moving it to Writing; returns -1 when
    /// all four are taken.
    /// </summary>
    private int ClaimFrameSlot()
    {
        for (int index = 0; index < _frameSlots.Length; index++)
        {
            if (Interlocked.CompareExchange(ref _frameSlots[index].State, SlotWriting, SlotFree) == SlotFree)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// The same scan over admission slots; a claimed slot reads AdmissionClaimed until its lease
    /// token is written.
    /// </summary>
    private int ClaimAdmissionSlot()
    {
        for (int index = 0; index < _admissionTokens.Length; index++)
        {
            if (Interlocked.CompareExchange(ref _admissionTokens[index], AdmissionClaimed, SlotFree) == SlotFree)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Unlike TryAddRetainedFrameReference, only a Published slot accepts a reference, so a
    /// replaced frame cannot gain fresh reader leases.
    /// </summary>
    private static bool TryAddFrameReference(ref FrameSlot slot)
    {
        while (Volatile.Read(ref slot.State) == SlotPublished)
        {
            int current = Volatile.Read(ref slot.ReferenceCount);
            // Zero means the final release already happened; never resurrect a recyclable slot.
            if (current <= 0)
                return false;
            if (Interlocked.CompareExchange(ref slot.ReferenceCount, current + 1, current) == current)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The Published-to-Retired compare-exchange lets only one caller drop the current-frame
    /// reference. Revoke, Dispose and a replacing publication can therefore all target the same
    /// slot without releasing it twice.
    /// </summary>
    private void RetireFrameSlot(int frameSlotIndex)
    {
        if (frameSlotIndex < 0 || frameSlotIndex >= _frameSlots.Length) return;
        if (Interlocked.CompareExchange(ref _frameSlots[frameSlotIndex].State, SlotRetired, SlotPublished) != SlotPublished)
            return;
        ReleaseFrameReference(frameSlotIndex);
    }

    /// <summary>
    /// Only the decrement that reaches zero releases the store entry at this index, clears the slot
    /// and marks it Free for ClaimFrameSlot. Free is written after the fields are cleared, so a new
    /// claimant starts from reset fields. The retained count then drops and disposal is retried,
    /// since this may have been the last retained frame.
    /// </summary>
    private void ReleaseFrameReference(int frameSlotIndex)
    {
        if (frameSlotIndex < 0 || frameSlotIndex >= _frameSlots.Length) return;
        ref FrameSlot slot = ref _frameSlots[frameSlotIndex];
        if (Interlocked.Decrement(ref slot.ReferenceCount) != 0)
            return;

        // The last reference releases the retained frame and frees the slot.
        _referenceStore.Release(frameSlotIndex);
        slot.SourceFramePointer = IntPtr.Zero;
        slot.TexturePointer = IntPtr.Zero;
        slot.ArraySlice = 0;
        slot.Width = 0;
        slot.Height = 0;
        slot.PresentationTimestampNs = 0;
        slot.FrameVersion = 0;
        slot.ResourceGeneration = 0;
        slot.DecoderGeneration = 0;
        slot.DeviceEpoch = 0;
        slot.DecoderAdapterLuid = 0;
        Volatile.Write(ref slot.State, SlotFree);
        Interlocked.Decrement(ref _retainedFrameCount);
        TryDisposeReferenceStore();
    }

    /// <summary>
    /// Once disposal is requested and no frame is retained, disposes the store, records it and
    /// disposes the device lifetime; gate value 2 marks this work. If the gate is held, it returns
    /// and relies on the holder, as TryPublish calls this again after releasing its gate. With two
    /// frames retained it takes the gate, runs the hook, releases it and returns; the release that
    /// reaches zero calls again.
    /// </summary>
    private void TryDisposeReferenceStore()
    {
        while (Volatile.Read(ref _disposeRequested) != 0 &&
            Volatile.Read(ref _referenceStoreDisposed) == 0)
        {
            // The publish gate makes disposal single-flight and excludes a concurrent publication.
            if (Interlocked.CompareExchange(ref _publishBusy, 2, SlotFree) != SlotFree)
                return;

            try
            {
                // While frames are still retained, disposal is deferred; the hook runs with the gate held.
                if (Volatile.Read(ref _retainedFrameCount) != 0)
                {
                    _beforeDeferredDisposalGateRelease?.Invoke();
                }
                else if (Interlocked.CompareExchange(ref _referenceStoreDisposed, SlotWriting, SlotFree) == SlotFree)
                {
                    _referenceStore.Dispose();
                    Telemetry.RecordPoolDispose();
                    _deviceLifetime?.Dispose();
                    Volatile.Write(ref _referenceStoreDisposed, 2);
                }
            }
            finally
            {
                Volatile.Write(ref _publishBusy, SlotFree);
            }

            // Retry only if the last retained frame was released meanwhile.
            if (Volatile.Read(ref _retainedFrameCount) != 0)
                return;
        }
    }

    /// <summary>
    /// Zero means none throughout, so the counter skips it on wraparound: from -1 the first
    /// increment gives 0 and the second gives 1.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        long result = Interlocked.Increment(ref value);
        if (result == 0)
        {
            result = Interlocked.Increment(ref value);
        }
        return result;
    }

    bool ICameraD3D11FrameLeaseSource.TryEnterD3D11FrameRead(
        long expectedFrameVersion, in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadAccess access) =>
        TryEnterD3D11FrameRead(expectedFrameVersion, in consumerBinding, out access);

    void ICameraD3D11FrameLeaseOwner.ExitD3D11FrameRead(in CameraD3D11FrameLeaseIdentity identity) =>
        ExitD3D11FrameRead(identity);
}
