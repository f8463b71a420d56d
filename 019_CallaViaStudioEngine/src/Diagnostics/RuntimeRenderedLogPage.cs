using System.Collections.Frozen;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Bounded read from the rendered desktop's memory/file warning ring.
/// </summary>
internal sealed record RuntimeRenderedLogPage(
    string LoggerEpoch,
    string TextEpoch,
    long Generation,
    RuntimeDiagnosticLogLifecycle Lifecycle,
    bool ProcessOptIn,
    bool CaptureEnabled,
    RuntimeRenderedLogRecord[] Records,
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
    long StaleTicketCount,
    long InactiveDropCount,
    long ProducerFailureCount,
    bool Busy,
    bool StaleCursor,
    bool CharacterBudgetLimited,
    int? MinimumRequiredCharacters,
    int ReturnedCharacters)
{
    /// <summary>Records carry their text, not only metadata.</summary>
    public bool MetadataOnly => false;

    /// <summary>The page is not read as one atomic snapshot.</summary>
    public bool SnapshotAtomic => false;

    /// <summary>Untrusted caller-supplied logs, exception text, and metadata.</summary>
    public string ContentTrust => "untrusted-private-log-text";

    /// <inheritdoc cref="DiagnosticMetadataFileStatus.Unknown"/>
    public string FileWriteDurability => "unknown";

    /// <summary>Full-source coverage scope, not proof that any absent rendering witness happened.</summary>
    public string Coverage => "rendered-owned-file-warning-plus-since-access-activation";

    /// <summary>Sequences belong to the echoed <see cref="TextEpoch"/>, distinct from runtime event metadata.</summary>
    public string SequenceScope => "text-epoch; independent-of-runtime-event-metadata";

    /// <summary>Counters are cumulative for the source lifetime (and thereby span lifecycle generations).</summary>
    public string DropCounterScope => "source-lifetime";

    /// <summary>Renderer ring capacity, mirrored so tool callers do not compare against the wrong service default.</summary>
    public int Capacity => 64;

    /// <summary>Renderer per-record cap, including its visible truncation suffix.</summary>
    public int MaximumRecordCharacters => 8192;
}
