/*
 * Checks a .pptx before import without extracting anything. It applies a file-size cap, an
 * entry-count cap, per-entry size caps that are smaller for .xml and .rels parts, and a
 * compression-ratio test per entry and for the whole archive. Each violation throws
 * PptxArchiveLimitException with a user-facing message, and passing simply returns.
 */
using System.IO.Compression;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Капы декомпрессионной бомбы для открываемого импортом .pptx.
/// </summary>
internal sealed class PptxArchiveLimitException : System.IO.IOException
{
    public PptxArchiveLimitException(string message) : base(message) { }
}

internal static class PptxArchiveLimits
{
    /// <summary>Лимит размера сжатого архива: выше — отказ без открытия ZIP.</summary>
    internal const long MaxArchiveBytes = 2L * 1024 * 1024 * 1024;

    internal const int MaxEntryCount = 10_000;

    /// <summary>
    /// Сжатое не меньше 1/100 исходного.
    /// </summary>
    internal const double MaxCompressionRatio = 100;

    /// <summary>
    /// Entries and totals under 1 MiB uncompressed are never judged by their ratio.
    /// </summary>
    internal const long CompressionRatioFloorBytes = 1024 * 1024;

    internal const long MaxMediaEntryBytes = 1024L * 1024 * 1024;
    internal const long MaxMarkupEntryBytes = 64L * 1024 * 1024;

    internal static void Validate(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var info = new FileInfo(path);
        if (info.Length > MaxArchiveBytes)
        {
            throw new PptxArchiveLimitException(
                $"Файл .pptx больше {MaxArchiveBytes / (1024 * 1024)} МБ — импорт отклонён.");
        }

        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count > MaxEntryCount)
        {
            throw new PptxArchiveLimitException(
                $"В файле .pptx больше {MaxEntryCount} частей — импорт отклонён.");
        }

        long totalLength = 0;
        long totalCompressed = 0;
        foreach (var entry in archive.Entries)
        {
            // Sizes are those declared in the ZIP central directory; no entry is decompressed
            // here.
            long entryLimit = entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                || entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
                ? MaxMarkupEntryBytes
                : MaxMediaEntryBytes;
            if (entry.Length > entryLimit)
            {
                throw new PptxArchiveLimitException(
                    $"Часть «{entry.FullName}» файла .pptx больше {entryLimit / (1024 * 1024)} МБ — импорт отклонён.");
            }

            if (IsSuspiciouslyCompressed(entry.Length, entry.CompressedLength))
            {
                throw new PptxArchiveLimitException(
                    $"Часть «{entry.FullName}» файла .pptx сжата подозрительно сильно — импорт отклонён.");
            }

            // checked makes an overflowing total throw OverflowException instead of wrapping.
            totalLength = checked(totalLength + entry.Length);
            totalCompressed = checked(totalCompressed + entry.CompressedLength);
        }

        if (IsSuspiciouslyCompressed(totalLength, totalCompressed))
        {
            throw new PptxArchiveLimitException(
                "Файл .pptx сжат подозрительно сильно — импорт отклонён.");
        }
    }

    /// <summary>
    /// A 2 MiB entry that declares 10 KiB compressed has a ratio of about 205 and is flagged. A
    /// zero or negative compressed length at or above the floor is flagged too.
    /// </summary>
    private static bool IsSuspiciouslyCompressed(long length, long compressedLength)
        => length >= CompressionRatioFloorBytes
            && (compressedLength <= 0 || (double)length / compressedLength > MaxCompressionRatio);
}
