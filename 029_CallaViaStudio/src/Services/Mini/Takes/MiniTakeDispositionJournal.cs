using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed record MiniTakeDispositionJournalEntry
{
    [JsonConstructor]
    public MiniTakeDispositionJournalEntry(
        string source,
        string destination,
        long expectedLength,
        long expectedLastWriteUtcTicks,
        bool moved)
    {
        Source = source;
        Destination = destination;
        ExpectedLength = expectedLength;
        ExpectedLastWriteUtcTicks = expectedLastWriteUtcTicks;
        Moved = moved;
    }

    public string Source { get; }
    public string Destination { get; }
    public long ExpectedLength { get; }
    public long ExpectedLastWriteUtcTicks { get; }
    public bool Moved { get; }

    /// <summary>
    /// Returns a new entry with only Moved changed, leaving this one untouched.
    /// </summary>
    internal MiniTakeDispositionJournalEntry WithMoved(bool moved) =>
        new(Source, Destination, ExpectedLength, ExpectedLastWriteUtcTicks, moved);
}

internal sealed class MiniTakeDispositionJournal
{
    /// <summary>
    /// Version stamped into journals written by this code.
    /// </summary>
    internal const int CurrentVersion = 1;

    [JsonConstructor]
    public MiniTakeDispositionJournal(
        int version,
        long sessionGeneration,
        Guid takeId,
        int engineId,
        MiniTakeDispositionJournalState state,
        ImmutableArray<MiniTakeDispositionJournalEntry> entries)
    {
        Version = version;
        SessionGeneration = sessionGeneration;
        TakeId = takeId;
        EngineId = engineId;
        State = state;
        Entries = entries;
    }

    public int Version { get; }
    public long SessionGeneration { get; }
    public Guid TakeId { get; }
    public int EngineId { get; }
    /// <summary>
    /// The state is serialized as its enum name rather than as a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MiniTakeDispositionJournalState State { get; }
    public ImmutableArray<MiniTakeDispositionJournalEntry> Entries { get; }

    /// <summary>
    /// Copy with the entry list replaced. Version, ids and state are kept.
    /// </summary>
    internal MiniTakeDispositionJournal WithEntries(ImmutableArray<MiniTakeDispositionJournalEntry> entries) =>
        new(Version, SessionGeneration, TakeId, EngineId, State, entries);

    /// <summary>
    /// Copy marked Committed, with all other fields carried over unchanged.
    /// </summary>
    internal MiniTakeDispositionJournal Committed() =>
        new(Version, SessionGeneration, TakeId, EngineId,
            MiniTakeDispositionJournalState.Committed, Entries);
}

internal sealed class MiniTakeDispositionResult
{
    private MiniTakeDispositionResult(MiniTakeDispositionFailure failure)
    {
        Failure = failure;
    }

    /// <summary>
    /// Committed exactly when the failure is None.
    /// </summary>
    internal bool IsCommitted => Failure == MiniTakeDispositionFailure.None;
    internal MiniTakeDispositionFailure Failure { get; }

    internal static MiniTakeDispositionResult Committed() => new(MiniTakeDispositionFailure.None);

    internal static MiniTakeDispositionResult Rejected(MiniTakeDispositionFailure failure)
    {
        // A rejection must carry a real failure, so IsCommitted is false for every rejected
        // result.
        if (failure == MiniTakeDispositionFailure.None)
        {
            throw new ArgumentException("A rejected disposition result requires a failure.", nameof(failure));
        }

        return new(failure);
    }
}
