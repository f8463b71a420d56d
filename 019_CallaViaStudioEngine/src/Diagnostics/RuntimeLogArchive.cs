/*
 * Declares the data shapes for the runtime log archive: results pair a page with a stamp of
 * generation, archive epoch and root/session binding, failures surface as IOExceptions that carry
 * a code, and file entries carry session and cache flags.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed record RuntimeLogArchiveBinding(string RootPath, RuntimeLogFileSession Current);

internal sealed class RuntimeLogArchiveException(string code) : IOException(code)
{
    internal string Code { get; } = code;
}

internal readonly record struct RuntimeLogArchiveStamp(
    long Generation,
    string ArchiveEpoch,
    RuntimeLogArchiveBinding Binding);

internal sealed record RuntimeLogArchiveResult<T>(T Page, RuntimeLogArchiveStamp Stamp);

internal sealed record RuntimeLogArchiveFile(
    string FileId,
    string Name,
    string SessionId,
    DateTimeOffset SessionCreatedAtUtc,
    long Length,
    bool CurrentSession,
    bool SnapshotCached);
