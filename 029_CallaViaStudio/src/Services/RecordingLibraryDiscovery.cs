/*
 * Immutable records carrying a recording library read: found files with time and origin, missing
 * paths, a limit flag, and artifacts by key.
 */
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services;

internal sealed record RecordingLibraryFile(
    string Path,
    DateTime Time,
    RecordedTakeOrigin Origin);

internal sealed record RecordingLibraryRead(
    string[] MissingPaths,
    RecordingLibraryFile[] Files,
    bool Limited,
    IReadOnlyDictionary<string, RecordedTakeArtifacts> Artifacts);
