/*
 * Decides whether there is enough free space to start a recording or to remux one, and throws
 * RecordingDiskSpaceException with the volume, free and required bytes when there is not. Both
 * checks resolve a volume identity and read its free space through IRecordingVolumeSpaceReader. If
 * resolving or reading fails with an IO, access or argument exception, the check is skipped with a
 * logged warning rather than refused. Start admission counts the recording files sharing the
 * volume and compares against RecordingDiskSpacePolicy.StopReserve. Remux admission requires the
 * source file's size plus a fixed margin.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// 録画の開始や remux の前に、保存先の空き容量が足りない場合の例外。
/// </summary>
internal sealed class RecordingDiskSpaceException : IOException
{
    /// <summary>
    /// Carries the figures behind a refusal so callers can show them without parsing the message.
    /// </summary>
    internal RecordingDiskSpaceException(
        string message,
        string volume,
        long freeBytes,
        long requiredBytes)
        : base(message)
    {
        Volume = volume;
        FreeBytes = freeBytes;
        RequiredBytes = requiredBytes;
    }

    internal string Volume { get; }

    internal long FreeBytes { get; }

    internal long RequiredBytes { get; }
}

/// <summary>
/// 録画の開始と remux に必要な空き容量を、実際の保存先から判定する。
/// 空きが足りない場合は開始前に例外にする。
/// </summary>
internal static class RecordingDiskSpaceAdmission
{
    internal static void EnsureCanStart(
        IRecordingVolumeSpaceReader volumes,
        string outputPath,
        IEnumerable<string> activeRecordingPaths)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(activeRecordingPaths);
        if (!TryRead(volumes, outputPath, out var volume, out var free))
        {
            return;
        }

        // Volume identities are compared case-insensitively on Windows only.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        // Starts at 1 to count the recording about to start. For example, two active recordings on
        // the same volume make it 3.
        var fileCount = 1;
        // An active path whose volume cannot be resolved is logged and left out of the count.
        foreach (var activePath in activeRecordingPaths)
        {
            // 同じボリュームで並行中の録画ファイルも予備量へ数える。
            if (TryResolve(volumes, activePath, out var activeVolume)
                && comparer.Equals(activeVolume, volume))
            {
                fileCount++;
            }
        }

        var required = RecordingDiskSpacePolicy.StopReserve(fileCount, bytesPerSecond: null);
        // Equality also refuses here, unlike the remux check, which passes when free space exactly
        // equals the requirement.
        if (free <= required)
        {
            DiagnosticsLogger.Warn(
                nameof(RecordingDiskSpaceAdmission),
                $"Recording refused: {volume} has {free} B free, {fileCount} recording file(s) need {required} B");
            throw new RecordingDiskSpaceException(
                RecordingDiskSpaceText.StartRefused(volume, free, required),
                volume,
                free,
                required);
        }
    }

    internal static void EnsureCanRemux(
        IRecordingVolumeSpaceReader volumes,
        string sourcePath,
        string targetExtension)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetExtension);
        if (!TryRead(volumes, sourcePath, out var volume, out var free))
        {
            return;
        }

        // This read sits outside the guarded calls, so an exception from FileInfo.Length reaches
        // the caller.
        var sourceBytes = new FileInfo(sourcePath).Length;
        // 出力は元録画と並存するため、元録画の大きさに 50 MiB の余裕を加える。
        var required = checked(sourceBytes + (50L << 20));
        if (free < required)
        {
            DiagnosticsLogger.Warn(
                nameof(RecordingDiskSpaceAdmission),
                $"Remux refused: {volume} has {free} B free, remuxing {sourceBytes} B needs {required} B");
            throw new RecordingDiskSpaceException(
                RecordingDiskSpaceText.RemuxRefused(volume, targetExtension, free, required, sourcePath),
                volume,
                free,
                required);
        }
    }

    private static bool TryRead(
        IRecordingVolumeSpaceReader volumes,
        string path,
        out string volume,
        out long free)
    {
        // Assigned first so the out value is defined on every failure path.
        free = 0L;
        if (!TryResolve(volumes, path, out volume))
        {
            return false;
        }

        try
        {
            free = volumes.GetAvailableFreeSpace(volume);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // 読めないボリュームは判定できないため止めない。記録だけ残す。
            DiagnosticsLogger.Warn(
                nameof(RecordingDiskSpaceAdmission),
                $"Free space of {volume} could not be read; '{path}' is not checked: {ex.Message}");
            return false;
        }
    }

    private static bool TryResolve(
        IRecordingVolumeSpaceReader volumes,
        string path,
        out string volume)
    {
        try
        {
            volume = volumes.ResolveVolumeIdentity(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            DiagnosticsLogger.Warn(
                nameof(RecordingDiskSpaceAdmission),
                $"Volume of '{path}' could not be resolved; its free space is not checked: {ex.Message}");
            // Callers rely on the returned false, not on this value.
            volume = string.Empty;
            return false;
        }
    }
}
