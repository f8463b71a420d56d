/*
 * Holds one read of the runtime diagnostic log. It carries a batch of events, the sequence bounds,
 * the cursor for the next read, drop and overwrite counters, and failure states. It also has fixed
 * properties that describe every page the same way.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record RuntimeDiagnosticLogPage(
    string Epoch,
    RuntimeDiagnosticLogLifecycle Lifecycle,
    RuntimeDiagnosticLogEvent[] Events,
    long? OldestSequence,
    long? LatestSequence,
    long NextAfterSequence,
    bool HasMore,
    bool Gap,
    long OverwrittenSinceCursor,
    long OverwriteCount,
    long DropCount,
    long BusyDropCount,
    long RateLimitedCount,
    long ProducerFailureCount,
    long StaleSinkCount,
    long InactiveDropCount,
    bool Busy,
    bool StaleCursor,
    RuntimeDiagnosticLogFailure InitFailure,
    RuntimeDiagnosticLogFailure LastFailure,
    RuntimeLogStorageFailureReason? StorageFailure,
    bool RetentionIncomplete,
    int PreservedEntries)
{
    /// <summary>
    /// These members return constants, so every page reports identical values whatever its
    /// positional data holds; for example, Capacity is always 256 and MaximumReadCount is always
    /// 64.
    /// </summary>
    public bool MetadataOnly => true;
    public bool SnapshotAtomic => false;
    public bool TimestampFreshnessUnknown => true;
    public bool DropCountersConsumeSequenceNumbers => false;
    public string DropCounterScope => "source-lifetime";
    public string OverwriteCounterScope => "logger-epoch";
    public int Capacity => 256;
    public int MaximumReadCount => 64;
    public int MaximumProducerEventsPerSecond => 256;
}
