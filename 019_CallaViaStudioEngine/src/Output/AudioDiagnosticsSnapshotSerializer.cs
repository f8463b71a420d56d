/*
 * Turns a list of snapshots into one JSON array string using array metadata from
 * AudioDiagnosticsJsonContext.
 */
using System.Text.Json;

namespace CallaVia.Studio.Engine.Output;

internal static class AudioDiagnosticsSnapshotJsonSerializer
{
    public static string SerializeArray(IReadOnlyList<AudioDiagnosticsSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        // Reuses an existing array and copies anything else, since the metadata targets an array
        // type.
        var values = snapshots as AudioDiagnosticsSnapshot[] ?? snapshots.ToArray();
        return JsonSerializer.Serialize(
            values,
            AudioDiagnosticsJsonContext.Default.AudioDiagnosticsSnapshotArray);
    }
}
