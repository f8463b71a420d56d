/*
 * Holds the five size and count caps that VlScenarioReadBudget applies when a scenario archive is
 * read, each validated as positive at construction. UserFile supplies the preset values.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal sealed record VlScenarioOperationalLimits
{
    internal VlScenarioOperationalLimits(
        long maximumPhysicalArchiveBytes,
        int maximumEntryCount,
        long maximumJsonEntryBytes,
        long maximumResourceEntryBytes,
        long maximumTotalUncompressedBytes)
    {
        // Rejecting zero and negatives for every cap means an instance always permits at least one
        // byte or one entry under each limit.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maximumPhysicalArchiveBytes,
            nameof(maximumPhysicalArchiveBytes));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maximumEntryCount,
            nameof(maximumEntryCount));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maximumJsonEntryBytes,
            nameof(maximumJsonEntryBytes));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maximumResourceEntryBytes,
            nameof(maximumResourceEntryBytes));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            maximumTotalUncompressedBytes,
            nameof(maximumTotalUncompressedBytes));

        MaximumPhysicalArchiveBytes = maximumPhysicalArchiveBytes;
        MaximumEntryCount = maximumEntryCount;
        MaximumJsonEntryBytes = maximumJsonEntryBytes;
        MaximumResourceEntryBytes = maximumResourceEntryBytes;
        MaximumTotalUncompressedBytes = maximumTotalUncompressedBytes;
    }

    internal long MaximumPhysicalArchiveBytes { get; }

    internal int MaximumEntryCount { get; }

    internal long MaximumJsonEntryBytes { get; }

    internal long MaximumResourceEntryBytes { get; }

    internal long MaximumTotalUncompressedBytes { get; }

    /// <summary>
    /// This preset allows 2 GiB physical (2,147,483,648 bytes), 10,000 entries, 64 MiB per JSON
    /// entry, 200 MiB per resource entry and 2 GiB total uncompressed. The 2L literals keep the
    /// multiplication in 64 bits, since 2 GiB does not fit in an int.
    /// </summary>
    internal static VlScenarioOperationalLimits UserFile { get; } = new(
        maximumPhysicalArchiveBytes: 2L * 1024 * 1024 * 1024,
        maximumEntryCount: 10_000,
        maximumJsonEntryBytes: 64L * 1024 * 1024,
        maximumResourceEntryBytes: 200L * 1024 * 1024,
        maximumTotalUncompressedBytes: 2L * 1024 * 1024 * 1024);
}
