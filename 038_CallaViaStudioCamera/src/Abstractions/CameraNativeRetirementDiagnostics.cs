/*
 * Keeps a process-wide registry of physical-device owner groups, guarded by one lock and keyed by
 * ids that start at 1 and increase. Register adds an entry and returns a handle whose methods
 * forward to the static members by id. SetStage, RecordTimeout and Quarantine change an entry, and
 * Complete removes it. Calls on an id that is no longer present are silently ignored. Snapshot
 * copies every entry under the same lock, deriving each one's age from the timestamp of its first
 * retirement stage.
 */
using System.Diagnostics;
namespace CallaVia.Studio.Camera.Abstractions;

public readonly record struct CameraNativeRetirementSnapshot(
    int ReservedDevices, int NativeRetirementActive, double NativeRetirementAgeMilliseconds,
    long NativeRetirementTimeoutCount, int QuarantinedNativeResources,
    IReadOnlyList<CameraNativeRetirementEntry> Entries)
{
    public const string MeasurementScope =
        "Process-wide physical-device owner groups; quarantined resources count unresolved session groups, not COM pointers or GPU allocation bytes";
}

/// <summary>Process-wide diagnostics for shared physical-device owner groups; not a health or scheduling input.</summary>
public static class CameraNativeRetirementDiagnostics
{
    static readonly Lock Gate = new();
    static long s_nextId;
    /// <summary>
    /// Cumulative across all entries; Complete does not lower it, so snapshots keep counting
    /// timeouts of removed groups.
    /// </summary>
    static long s_timeouts;
    static readonly Dictionary<long,Entry> Entries = [];

    public static CameraNativeRetirementRegistration Register(CameraNativeBackend backend)
    {
        using var _ = Gate.EnterScope();
        // checked makes id overflow throw instead of wrapping into a duplicate key.
        var id = checked(++s_nextId);
        Entries.Add(id, new(id, backend));
        return new(id);
    }

    public static CameraNativeRetirementSnapshot Snapshot()
    {
        using var _ = Gate.EnterScope();
        var now = Stopwatch.GetTimestamp();
        var retired = 0; var quarantined = 0; var oldest = 0d;
        var entries = new CameraNativeRetirementEntry[Entries.Count]; var index = 0;
        foreach (var entry in Entries.Values)
        {
            // A RetiredAt of zero means the entry has never left the None stage.
            var hasRetiredAt = entry.RetiredAt != 0;
            var isQuarantined = entry.Stage == CameraNativeRetirementStage.Quarantined;
            // Negative elapsed times are clamped to zero, so the oldest age starts from 0 and
            // never goes below it.
            var age = hasRetiredAt
                ? Math.Max(0d, Stopwatch.GetElapsedTime(entry.RetiredAt, now).TotalMilliseconds)
                : 0d;
            // Quarantined entries also have RetiredAt set, so they are counted here too as well as
            // in quarantined.
            if (hasRetiredAt) retired++;
            if (isQuarantined) quarantined++;
            oldest = Math.Max(oldest, age);
            // Quarantined takes precedence over NativeRetiring, which takes precedence over None.
            entries[index++] = new CameraNativeRetirementEntry(entry.Id, entry.Backend, entry.Stage,
                isQuarantined
                    ? CameraDeviceReservationReason.Quarantined
                    : hasRetiredAt
                        ? CameraDeviceReservationReason.NativeRetiring
                        : CameraDeviceReservationReason.None,
                age, entry.Timeouts, entry.FailureType, entry.FailureHResult);
        }
        return new(Entries.Count, retired, oldest, s_timeouts, quarantined, entries);
    }

    internal static void SetStage(long id, CameraNativeRetirementStage stage)
    {
        using var _ = Gate.EnterScope();
        // Quarantined is terminal: once an entry is quarantined, SetStage can no longer change its
        // stage.
        if (!Entries.TryGetValue(id, out var entry) || entry.Stage == CameraNativeRetirementStage.Quarantined) return;
        entry.Stage = stage;
        // The timestamp is taken only on the first non-None stage, so a later return to None keeps
        // the original age.
        if (entry.RetiredAt == 0 && stage != CameraNativeRetirementStage.None) entry.RetiredAt = Stopwatch.GetTimestamp();
    }

    internal static void RecordTimeout(long id)
    {
        using var _ = Gate.EnterScope();
        if (!Entries.TryGetValue(id, out var entry)) return;
        entry.Timeouts++; s_timeouts++;
    }

    internal static void Quarantine(long id, Exception failure)
    {
        using var _ = Gate.EnterScope();
        if (!Entries.TryGetValue(id, out var entry)) return;
        entry.Stage = CameraNativeRetirementStage.Quarantined;
        // Quarantine can be reached directly from None, so RetiredAt is set here if it is still
        // zero.
        if (entry.RetiredAt == 0) entry.RetiredAt = Stopwatch.GetTimestamp();
        entry.FailureType = failure.GetType().Name;
        entry.FailureHResult = failure.HResult;
    }

    /// <summary>
    /// Removes the entry whatever its stage, including Quarantined.
    /// </summary>
    internal static void Complete(long id) { using var _ = Gate.EnterScope(); Entries.Remove(id); }

    sealed class Entry(long id, CameraNativeBackend backend)
    {
        internal readonly long Id = id;
        internal readonly CameraNativeBackend Backend = backend;
        internal CameraNativeRetirementStage Stage;
        internal long RetiredAt;
        internal long Timeouts;
        internal string? FailureType;
        internal int? FailureHResult;
    }
}

/// <summary>Lifetime-owned diagnostics handle. A completed lease may drop it while quarantine remains visible.</summary>
public sealed class CameraNativeRetirementRegistration
{
    internal CameraNativeRetirementRegistration(long id) => Id = id;
    public long Id { get; }
    public void SetStage(CameraNativeRetirementStage stage) => CameraNativeRetirementDiagnostics.SetStage(Id, stage);
    public void RecordTimeout() => CameraNativeRetirementDiagnostics.RecordTimeout(Id);
    public void Quarantine(Exception failure)
    {
        // Validated before forwarding, because Quarantine reads the exception's type and HResult
        // while holding the lock.
        ArgumentNullException.ThrowIfNull(failure);
        CameraNativeRetirementDiagnostics.Quarantine(Id, failure);
    }
    public void Complete() => CameraNativeRetirementDiagnostics.Complete(Id);
}
