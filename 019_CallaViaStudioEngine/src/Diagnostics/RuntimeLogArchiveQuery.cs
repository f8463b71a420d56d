/*
 * Two immutable records carry log-archive query results: a catalog holding a file array, a
 * truncation flag and several session and file counts, and a page holding one text slice with byte
 * offsets, sizes and a capture time.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record RuntimeLogArchiveCatalog(
    string Status,
    RuntimeLogArchiveFile[] Files,
    bool Truncated,
    int InspectedSessions,
    int BusySessions,
    int UnqualifiedEntries,
    int UnavailableFiles,
    string ArchiveEpoch);

internal sealed record RuntimeLogArchivePage(
    string FileId,
    string Text,
    long ByteOffset,
    long NextByteOffset,
    int ReturnedCharacters,
    int SnapshotBytes,
    long CapturedMonoNs,
    bool HasMore,
    int? MinimumRequiredCharacters)
{
    /// <summary>
    /// These members take no constructor input, so every page reports the same fixed privacy,
    /// encoding and provenance values.
    /// </summary>
    public bool PrivateContent => true;
    public string ContentTrust => "untrusted-private-log-text";
    public string Encoding => "utf-8-strict";
    public string CharacterUnits => "utf16-code-units";
    public string Coverage => "bounded-byte-copy-of-one-qualified-managed-file";
    public string FileWriteDurability => "unknown";
    public string FileOrigin => "session-structure-qualified; creator-not-attested";
    public bool SourceRecheckedForEveryPage => false;
}
