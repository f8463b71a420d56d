using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// Immutable ordering captured under the project-document save barrier. It lets graph preparation
/// distinguish stale snapshots of the same committed baseline without letting a later user change
/// supersede another an explicit Cloud command.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed class ProjectSyncJournalSaveOrder
{
    /// <summary>
    /// Rejects an empty session and a sequence of zero or less, so deserialized orders are always
    /// usable for ordering. Unknown JSON members are also rejected.
    /// </summary>
    [JsonConstructor]
    public ProjectSyncJournalSaveOrder(Guid sessionId, long sequence)
    {
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("Save ordering session cannot be empty.", nameof(sessionId));
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sequence);

        SessionId = sessionId;
        Sequence = sequence;
    }

    public Guid SessionId { get; }

    public long Sequence { get; }
}
