using System.Globalization;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// The recorder overlay readout, its tooltip, and the notifications raised
/// when a volume runs short. Every string is a localization key, resolved at
/// the moment it is rendered, so a language switch applies on the next tick.
/// </summary>
/// <remarks>
/// Two expressible forms are forbidden by the localization checker's
/// string-concatenation rule: a component joined onto a reason that is about
/// to be resolved from the library, and counts chained with <c>+</c>.
/// Components are returned fully formatted, and counts go through a format
/// string, whose placeholders the checker does recognise.
/// </remarks>
internal static class RecordingDiskSpaceText
{
    private const double Megabyte = 1024.0 * 1024;
    private const double Gigabyte = 1024.0 * 1024 * 1024;

    /// <summary>MB below 1 GB, GB at and above it, decimal like the rest of the readout.</summary>
    internal static string Size(long bytes)
    {
        // Binary units: 1,073,741,823 bytes reads as about 1024 MB, and 1,073,741,824 bytes as 1
        // GB.
        return bytes < Gigabyte
            ? Format("RecordingDisk_Megabytes", Math.Max(0L, bytes) / Megabyte)
            : Format("RecordingDisk_Gigabytes", bytes / Gigabyte);
    }

    /// <summary>
    /// Minutes below an hour, hours and minutes at and above it;
    /// <see cref="TimeSpan.MaxValue"/> reads as an hour count, never an
    /// arithmetic constant.
    /// </summary>
    internal static string Duration(TimeSpan remaining)
    {
        if (remaining < TimeSpan.FromMinutes(1))
            return Get("RecordingDisk_UnderMinute");

        // The MaxValue guard keeps the cast in range and gives hours = long.MaxValue / 60.
        var totalMinutes = remaining >= TimeSpan.MaxValue ? long.MaxValue : (long)remaining.TotalMinutes;
        if (totalMinutes < 60)
            return Format("RecordingDisk_DurationMinutes", totalMinutes);

        // 125 minutes reads as 2 hours 5 minutes.
        return Format("RecordingDisk_DurationHours", totalMinutes / 60, totalMinutes % 60);
    }

    /// <summary>The overlay line. A recording on a volume that cannot be read reads as such.</summary>
    internal static string Status(RecordingDiskSpaceSnapshot snapshot)
    {
        if (snapshot.Level == RecordingDiskSpaceLevel.Unmonitored)
            return Get("RecordingDisk_Unmonitored");

        // The size is formatted before it is put in the outer string, because the checker rejects
        // concatenation onto a string that is about to be resolved.
        var free = Format("RecordingDisk_Free", Size(snapshot.FreeBytes));
        return snapshot.Remaining is { } remaining
            ? Format("RecordingDisk_FreeAndRemaining", free, Duration(remaining))
            : free;
    }

    /// <summary>
    /// The recorder tooltip's disk-space line: the watched volume, the rate
    /// feeding the estimate when one exists, and the recordings that cannot be
    /// watched - which are never counted into the estimate.
    /// </summary>
    internal static string Tooltip(RecordingDiskSpaceSnapshot snapshot)
    {
        var watched = snapshot.Level == RecordingDiskSpaceLevel.Unmonitored
            ? Format("RecordingDisk_UnmonitoredHint", snapshot.UnmonitoredPath ?? string.Empty)
            : snapshot.BytesPerSecond is > 0
                ? Format("RecordingDisk_Hint", snapshot.Volume ?? string.Empty, Size((long)snapshot.BytesPerSecond.Value))
                : Format("RecordingDisk_HintNoRate", snapshot.Volume ?? string.Empty);

        // Unreadable recordings are listed on their own line below the watched volume, never
        // folded into its figures.
        return snapshot.Level != RecordingDiskSpaceLevel.Unmonitored && snapshot.UnmonitoredPath is { } unwatched
            ? watched + Environment.NewLine + Format("RecordingDisk_UnmonitoredHint", unwatched)
            : watched;
    }

    internal static string LowTitle(RecordingDiskSpaceLevel level) =>
        Get(level == RecordingDiskSpaceLevel.Critical ? "RecordingDisk_CriticalTitle" : "RecordingDisk_WarningTitle");

    internal static string LowMessage(RecordingDiskSpaceSnapshot snapshot)
    {
        var volume = snapshot.Volume ?? string.Empty;
        var message = Format("RecordingDisk_LowMessage", volume, Size(snapshot.FreeBytes));
        if (snapshot.Remaining is { } remaining)
            message = message + " " + Format("RecordingDisk_RemainingSentence", Duration(remaining));
        if (snapshot.Level == RecordingDiskSpaceLevel.Critical)
            message = message + " " + Get("RecordingDisk_AutoStopSentence");
        return message;
    }

    internal static string StoppedTitle() => Get("RecordingDisk_StoppedTitle");

    internal static string StoppedMessage(string volume, string path) =>
        Format("RecordingDisk_StoppedMessage", volume, path);

    /// <summary>A start refused before any recording state was taken.</summary>
    internal static string StartRefused(string volume, long freeBytes, long requiredBytes) =>
        Format("RecordingDisk_StartRefused", volume, Size(freeBytes), Size(requiredBytes));

    /// <summary>A remux refused before its destination was reserved.</summary>
    internal static string RemuxRefused(string volume, string targetExtension, long freeBytes, long requiredBytes,
        string sourcePath) =>
        Format(
            "RecordingDisk_RemuxRefused",
            volume,
            // Technical tokens rather than translated words: "MP4" and "MKV"
            // are container names, identical in every language.
            targetExtension.ToUpperInvariant(),
            Size(freeBytes),
            Size(requiredBytes),
            sourcePath);

    private static string Get(string key) => LocalizationManager.Instance.Get(key);

    /// <summary>
    /// Keys are looked up on every call, so a language change applies to the next string built.
    /// </summary>
    private static string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
}
