/*
 * Gathers per-camera timing contributions for the frame being composed. When a program, operator
 * preview or native projection frame completes, it copies them into a ring of slots and returns a
 * stamp that later stages use to report encoder submit and present times or to copy the frame
 * trace. Each stamp holds a slot index and generation, so a stamp whose slot has since been reused
 * is rejected as stale. The pending list is used by BeginFrame, Add and CompleteFrame outside the
 * lock, so those calls must not race each other; stamp callbacks read the slots under the lock.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Engine.Output;

internal readonly record struct CameraFrameTraceIdentity(
    long FrameVersion,
    long OwnerGeneration,
    long ResourceGeneration,
    long LeaseToken,
    long NativeOwnerPointer,
    long TexturePointer,
    int ArraySlice,
    long DecoderGeneration,
    long DeviceEpoch,
    long AcquireQpc,
    long BindQpc)
{
    /// <summary>
    /// Stays -1 unless set through an initializer; neither IsSpecified nor Route looks at it.
    /// </summary>
    public int AdmissionSlot { get; init; } = -1;

    /// <summary>
    /// An unspecified identity is Unknown whatever its slice; otherwise ArraySlice 0 gives D3D11
    /// and -1 gives Cpu.
    /// </summary>
    public CameraFrameTraceRoute Route => IsSpecified
        ? (ArraySlice >= 0 ? CameraFrameTraceRoute.D3D11 : CameraFrameTraceRoute.Cpu)
        : CameraFrameTraceRoute.Unknown;

    /// <summary>
    /// A default identity has all zeros and fails here. AcquireQpc 100 with BindQpc 90 also fails,
    /// because binding may not come before acquiring.
    /// </summary>
    internal bool IsSpecified =>
        FrameVersion > 0
        && OwnerGeneration > 0
        && ResourceGeneration > 0
        && LeaseToken > 0
        && AcquireQpc > 0
        && BindQpc >= AcquireQpc;
}

internal readonly record struct CameraFrameTraceContribution(
    CameraFrameTraceIdentity Identity,
    CameraFrameTiming Timing);

/// <summary>
/// A default stamp has no owner, so every Record call and TryCopyFrameTrace on it returns false.
/// </summary>
public readonly record struct CameraProgramTimingStamp : IEquatable<CameraProgramTimingStamp>
{
    private readonly CameraProgramTimingJournal? _owner;
    private readonly int _slot;
    private readonly long _generation;

    internal CameraProgramTimingStamp(
        CameraProgramTimingJournal? owner,
        int slot,
        long generation)
    {
        _owner = owner;
        _slot = slot;
        _generation = generation;
    }

    public bool IsSpecified => _owner is not null;

    /// <summary>
    /// The comparison with true turns the null result for an ownerless stamp into false.
    /// </summary>
    public bool RecordEncoderSubmit(long submitQpc)
        => _owner?.RecordEncoderSubmit(_slot, _generation, submitQpc) == true;

    public bool RecordProjectionPresent(long presentQpc)
        => _owner?.RecordProjectionPresent(_slot, _generation, presentQpc) == true;

    public bool RecordNativeProjectionPresent(long presentQpc)
        => _owner?.RecordNativeProjectionPresent(_slot, _generation, presentQpc) == true;

    internal bool TryCopyFrameTrace(
        Span<CameraFrameTraceContribution> destination,
        out int count,
        out long renderQpc)
    {
        if (_owner is not null)
        {
            return _owner.TryCopyFrameTrace(
                _slot, _generation, destination, out count, out renderQpc);
        }
        count = 0;
        renderQpc = 0;
        return false;
    }
}

internal sealed partial class CameraProgramTimingJournal
{
    /// <summary>
    /// Caps the contributions per frame; the constructor rejects a larger per-slot capacity.
    /// </summary>
    internal const int MaximumTraceContributions = 64;
    private enum FrameKind
    {
        Program,
        OperatorPreview,
        NativeProjection
    }

    private readonly record struct Contribution(
        CameraGpuPathTelemetry Telemetry,
        CameraFrameTiming Timing,
        CameraFrameTraceIdentity Identity);

    private sealed class Slot(int capacity)
    {
        internal readonly Contribution[] Contributions = new Contribution[capacity];
        internal int Count;
        internal long Generation;
        internal long RenderQpc;
        internal FrameKind Kind;
        internal bool IsTraceComplete;
    }

    /// <summary>
    /// Guards the slots, _nextSlot and _generation, which stamp callbacks read and CompleteFrame
    /// writes.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Contribution[] _pending;
    private readonly Slot[] _slots;
    private int _pendingCount;
    private bool _pendingTraceIncomplete;
    private int _nextSlot;
    private long _generation;

    internal CameraProgramTimingJournal(
        int slotCount = 128,
        int maxCameraContributions = MaximumTraceContributions)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slotCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCameraContributions);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            maxCameraContributions, MaximumTraceContributions);
        _pending = new Contribution[maxCameraContributions];
        _slots = new Slot[slotCount];
        for (int i = 0; i < slotCount; i++)
            _slots[i] = new Slot(maxCameraContributions);
    }

    internal void BeginFrame()
    {
        // Only the used prefix is cleared, which drops the previous frame's telemetry references.
        Array.Clear(_pending, 0, _pendingCount);
        _pendingCount = 0;
        _pendingTraceIncomplete = false;
    }

    internal void Add(
        CameraGpuPathTelemetry? telemetry,
        in CameraFrameTiming timing,
        CameraFrameTraceIdentity identity = default)
    {
        // Entries without telemetry or with invalid timing are dropped. The trace is marked
        // incomplete, but entries that were already added are kept.
        if (telemetry is null || !timing.IsValid)
        {
            _pendingTraceIncomplete = true;
            CameraProgramTimingDiagnostics.RecordMissingTiming();
            return;
        }
        // An identity that is not fully specified is still stored, but the slot will then refuse
        // TryCopyFrameTrace.
        _pendingTraceIncomplete |= !identity.IsSpecified;

        // A Camera route can contribute the same timing through several
        // graph records; only distinct telemetry/timing/identity entries
        // are kept for the frame.
        for (int i = 0; i < _pendingCount; i++)
            if (ReferenceEquals(_pending[i].Telemetry, telemetry)
                && _pending[i].Timing == timing
                && _pending[i].Identity == identity)
                return;
        // The duplicate check runs first, so a repeated entry never counts as overflow; a new
        // entry beyond capacity is dropped and the trace marked incomplete.
        if (_pendingCount == _pending.Length)
        {
            _pendingTraceIncomplete = true;
            CameraProgramTimingDiagnostics.RecordOverflow();
            return;
        }
        _pending[_pendingCount++] = new Contribution(telemetry, timing, identity);
    }

    internal CameraProgramTimingStamp CompleteProgram(long programQpc)
        => CompleteFrame(programQpc, FrameKind.Program);

    internal CameraProgramTimingStamp CompleteOperatorPreview(long renderQpc)
        => CompleteFrame(renderQpc, FrameKind.OperatorPreview);

    internal CameraProgramTimingStamp CompleteNativeProjection(long renderQpc)
        => CompleteFrame(renderQpc, FrameKind.NativeProjection);

    private CameraProgramTimingStamp CompleteFrame(
        long renderQpc, FrameKind kind)
    {
        // No slot is used and no program telemetry is recorded. The pending list is left as it is,
        // because only BeginFrame resets it.
        if (_pendingCount == 0)
            return default;
        CameraProgramTimingStamp stamp;
        using (_gate.EnterScope())
        {
            int slotIndex = _nextSlot;
            // With 128 slots, index 127 wraps to 0. This overwrites the oldest slot, and its
            // earlier stamps go stale once the generation changes.
            _nextSlot = (_nextSlot + 1) % _slots.Length;
            Slot slot = _slots[slotIndex];
            // Clearing the old Count first keeps stale references past the new Count from
            // lingering.
            Array.Clear(slot.Contributions, 0, slot.Count);
            Array.Copy(_pending, slot.Contributions, _pendingCount);
            slot.Count = _pendingCount;
            // Generations start at 1, and checked arithmetic throws instead of wrapping. A slot's
            // initial generation 0 therefore never matches a stamp.
            slot.Generation = checked(++_generation);
            slot.RenderQpc = renderQpc;
            slot.Kind = kind;
            slot.IsTraceComplete = !_pendingTraceIncomplete;
            stamp = new CameraProgramTimingStamp(
                this, slotIndex, slot.Generation);
        }
        // Program telemetry is reported from the pending copy after the lock is released, so it
        // runs outside the gate.
        if (kind == FrameKind.Program)
        {
            for (int i = 0; i < _pendingCount; i++)
            {
                // Contributions that IsFirstTiming rejects are skipped, so telemetry sees each
                // accepted entry once.
                if (IsFirstTiming(_pending, i))
                {
                    _pending[i].Telemetry.RecordProgramFrame(
                        _pending[i].Timing, renderQpc);
                }
            }
            CameraProgramTimingDiagnostics.RecordProgram();
        }
        return stamp;
    }

    internal bool TryCopyFrameTrace(
        int index,
        long generation,
        Span<CameraFrameTraceContribution> destination,
        out int count,
        out long renderQpc)
    {
        count = 0;
        renderQpc = 0;
        // A stamp's slot may be rewritten by a later CompleteFrame, so reading it needs the lock.
        using var lease = _gate.EnterScope();
        Slot slot = _slots[index];
        // A generation mismatch means the ring has wrapped past this stamp and the slot now holds
        // another frame.
        if (slot.Generation != generation)
        {
            CameraProgramTimingDiagnostics.RecordStaleReceipt();
            return false;
        }
        // An incomplete trace or a too-small span fails without the stale diagnostic, and count
        // and renderQpc stay 0.
        if (!slot.IsTraceComplete || destination.Length < slot.Count)
            return false;
        for (int i = 0; i < slot.Count; i++)
        {
            Contribution value = slot.Contributions[i];
            destination[i] = new CameraFrameTraceContribution(
                value.Identity, value.Timing);
        }
        count = slot.Count;
        renderQpc = slot.RenderQpc;
        return true;
    }

    internal bool RecordEncoderSubmit(int index, long generation, long qpc)
    {
        using var lease = _gate.EnterScope();
        Slot slot = _slots[index];
        if (slot.Generation != generation)
        {
            CameraProgramTimingDiagnostics.RecordStaleReceipt();
            return false;
        }
        // Only program frames report encoder submit. A preview or native projection stamp gets
        // false and no diagnostic.
        if (slot.Kind != FrameKind.Program)
            return false;
        for (int i = 0; i < slot.Count; i++)
            if (IsFirstTiming(slot.Contributions, i))
                slot.Contributions[i].Telemetry.RecordEncoderSubmit(
                    slot.Contributions[i].Timing, qpc);
        return true;
    }

    internal bool RecordProjectionPresent(int index, long generation, long qpc)
        => RecordPresent(index, generation, qpc, isNativeProjection: false);

    internal bool RecordNativeProjectionPresent(
        int index, long generation, long qpc)
        => RecordPresent(index, generation, qpc, isNativeProjection: true);

    private bool RecordPresent(
        int index, long generation, long qpc, bool isNativeProjection)
    {
        using var lease = _gate.EnterScope();
        Slot slot = _slots[index];
        if (slot.Generation != generation)
        {
            CameraProgramTimingDiagnostics.RecordStaleReceipt();
            return false;
        }
        // Projection present applies only to Program slots, and native present only to
        // NativeProjection slots. Operator preview stamps accept neither, only TryCopyFrameTrace.
        if (slot.Kind != (isNativeProjection
            ? FrameKind.NativeProjection
            : FrameKind.Program))
            return false;
        for (int i = 0; i < slot.Count; i++)
        {
            if (!IsFirstTiming(slot.Contributions, i))
                continue;
            if (isNativeProjection)
            {
                // Both present calls pass the slot's render time together with the present time,
                // not the contribution's own timing.
                slot.Contributions[i].Telemetry
                    .RecordNativeProjectionPresent(slot.RenderQpc, qpc);
            }
            else
            {
                slot.Contributions[i].Telemetry
                    .RecordProjectionPresent(slot.RenderQpc, qpc);
            }
        }
        return true;
    }
}
