/*
 * Defines immutable value types for published audio diagnostics: an observation holding one
 * producer's readings, a per-driver status that can carry such an observation, and a page of
 * driver statuses with paging and cursor flags. The status and the page both report through
 * SnapshotAtomic that their fields are not one atomic snapshot.
 */
using System;
namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Not a positional record: the constructor, properties and Deconstruct are written out, and the
/// generated value equality compares all ten properties.
/// </summary>
internal readonly record struct AudioDiagnosticsPublishedObservation : IEquatable<AudioDiagnosticsPublishedObservation> {
    public AudioDiagnosticsPublishedObservation(
        long PublicationGeneration,
        long CapturedAtNs,
        long LoopGeneration,
        AudioProgramDiagnostics Program,
        AudioMonitorDiagnostics Monitor,
        LoudnessReading Loudness,
        int SourceCount,
        int BusCount,
        long UnresolvedSendCount,
        bool HistoryBatchAccepted) {
        this.PublicationGeneration = PublicationGeneration;
        this.CapturedAtNs = CapturedAtNs;
        this.LoopGeneration = LoopGeneration;
        this.Program = Program;
        this.Monitor = Monitor;
        this.Loudness = Loudness;
        this.SourceCount = SourceCount;
        this.BusCount = BusCount;
        this.UnresolvedSendCount = UnresolvedSendCount;
        this.HistoryBatchAccepted = HistoryBatchAccepted;
    }

    public long PublicationGeneration { get; init; }
    public long CapturedAtNs { get; init; }
    public long LoopGeneration { get; init; }
    public AudioProgramDiagnostics Program { get; init; }
    public AudioMonitorDiagnostics Monitor { get; init; }
    public LoudnessReading Loudness { get; init; }
    public int SourceCount { get; init; }
    public int BusCount { get; init; }
    public long UnresolvedSendCount { get; init; }
    public bool HistoryBatchAccepted { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns and tuple
    /// deconstruction depend on it; reorder both together or neither.
    /// </summary>
    public void Deconstruct(
        out long PublicationGeneration,
        out long CapturedAtNs,
        out long LoopGeneration,
        out AudioProgramDiagnostics Program,
        out AudioMonitorDiagnostics Monitor,
        out LoudnessReading Loudness,
        out int SourceCount,
        out int BusCount,
        out long UnresolvedSendCount,
        out bool HistoryBatchAccepted) {
        PublicationGeneration = this.PublicationGeneration;
        CapturedAtNs = this.CapturedAtNs;
        LoopGeneration = this.LoopGeneration;
        Program = this.Program;
        Monitor = this.Monitor;
        Loudness = this.Loudness;
        SourceCount = this.SourceCount;
        BusCount = this.BusCount;
        UnresolvedSendCount = this.UnresolvedSendCount;
        HistoryBatchAccepted = this.HistoryBatchAccepted;
    }
}

/// <summary>
/// Producer is nullable, so a driver status can carry no observation at all.
/// </summary>
internal readonly record struct AudioDiagnosticsPublishedStatus(
    int DriverId,
    long LifecycleGeneration,
    bool LoopActive,
    long DroppedBatches,
    long DroppedSourceObservations,
    AudioDiagnosticsPublishedReadState ReadState,
    AudioDiagnosticsPublishedObservation? Producer) {
    /// <summary>
    /// A constant with no backing field, so it is left out of record equality.
    /// </summary>
    internal bool SnapshotAtomic => false;
}

/// <summary>
/// A sealed reference record whose generated equality compares the Drivers array by reference, not
/// element by element, so two pages with equal contents but separate arrays are unequal.
/// </summary>
internal sealed record AudioDiagnosticsPublishedPage(
    long? RegistryRevision,
    int Offset,
    int? TotalCount,
    int? NextOffset,
    bool Busy,
    bool StaleCursor,
    bool Truncated,
    bool MembershipChangedDuringRead,
    AudioDiagnosticsPublishedStatus[] Drivers) {
    /// <summary>
    /// Like the status, always false whatever the page's fields hold.
    /// </summary>
    internal bool SnapshotAtomic => false;
}
