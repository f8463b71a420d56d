using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync;

/// <summary>
/// Journal files of project sync: written whole to a sibling temporary file, flushed to disk and
/// renamed over the target, so a reader sees the old record or the new one, never a torn one.
/// </summary>
internal static class ProjectSyncAtomicFile
{
    internal static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static void Write<T>(string path, T value, JsonSerializerOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        string temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, options);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// A file holding JSON null is as invalid as a torn one.
    /// </summary>
    internal static T Read<T>(string path, JsonSerializerOptions options)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return JsonSerializer.Deserialize<T>(stream, options) ?? throw new JsonException("Journal file " + Path.GetFileName(path) + " is empty.");
    }

    /// <summary>
    /// False when the file could not be removed; a missing file counts as removed.
    /// </summary>
    internal static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
