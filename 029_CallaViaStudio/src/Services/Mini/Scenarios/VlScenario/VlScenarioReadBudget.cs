/*
 * Enforces operational limits at three stages of reading an archive. ValidateArchive checks the
 * raw stream's physical size and stored ZIP profile. ValidateIndex checks entry count and declared
 * sizes from the central directory. AddActualBytes checks bytes actually read. The running
 * _actualBytes total is mutable state shared by every AddActualBytes call on the instance, so one
 * instance accumulates all entries charged to it, and every limit failure is raised as
 * OperationalLimitExceeded.
 */
using System.IO.Compression;
using System.Text;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal sealed partial class VlScenarioReadBudget
{
    private const int Sha256HexLength = 64;
    /// <summary>
    /// "resources/" is 10 bytes in UTF-8, so this evaluates to 74.
    /// </summary>
    private static readonly int MaximumCanonicalEntryNameBytes =
        Encoding.UTF8.GetByteCount("resources/") + Sha256HexLength;
    private readonly VlScenarioOperationalLimits _limits;
    private long _actualBytes;

    internal VlScenarioReadBudget(VlScenarioOperationalLimits limits)
    {
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
    }

    /// <summary>
    /// Only these two exact names, compared ordinally, get the JSON cap. Any other name, including
    /// "Manifest.json", falls under the resource cap.
    /// </summary>
    internal long GetEntryLimit(string entryName)
    {
        if (string.Equals(entryName, "manifest.json", StringComparison.Ordinal) ||
            string.Equals(entryName, "scenario.json", StringComparison.Ordinal))
        {
            return _limits.MaximumJsonEntryBytes;
        }

        return _limits.MaximumResourceEntryBytes;
    }

    internal void ValidateArchive(Stream input)
    {
        if (input.Length > _limits.MaximumPhysicalArchiveBytes)
        {
            ThrowExceeded("Physical scenario archive is too large.");
        }

        // Structural failures from the profile check become InvalidArchive, while contract
        // exceptions keep their own codes.
        try
        {
            ValidateStoredZipProfile(input);
        }
        catch (VlScenarioContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or OverflowException or ArgumentOutOfRangeException)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidArchive,
                "ZIP archive structure is invalid.",
                ex);
        }
    }

    /// <summary>
    /// Two entries are reserved for manifest.json and scenario.json, so 10,000 entries allow at
    /// most 9,998 resources. Math.Max keeps an entry cap of 1 from producing -1.
    /// </summary>
    internal int MaximumResourceCount => Math.Max(0, _limits.MaximumEntryCount - 2);

    internal void ValidateIndex(IReadOnlyList<ZipArchiveEntry> entries)
    {
        if (entries.Count > _limits.MaximumEntryCount)
        {
            ThrowExceeded("Scenario archive contains too many entries.");
        }

        long declaredTotal = 0;
        foreach (ZipArchiveEntry entry in entries)
        {
            // Equal compressed and uncompressed lengths are required for every entry, so only
            // uncompressed entries are accepted.
            if (entry.CompressedLength != entry.Length)
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.UnsupportedEntry,
                    "Compressed scenario entries are not accepted for user files.");
            }

            long limit = GetEntryLimit(entry.FullName);
            if (entry.Length > limit)
            {
                ThrowExceeded("Scenario archive entry is too large.");
            }

            try
            {
                // Lengths are summed in checked arithmetic, and an overflow is reported as a limit
                // failure rather than wrapping to a small or negative total.
                declaredTotal = checked(declaredTotal + entry.Length);
            }
            catch (OverflowException ex)
            {
                throw CreateExceeded("Scenario archive declared size overflowed.", ex);
            }

            if (declaredTotal > _limits.MaximumTotalUncompressedBytes)
            {
                ThrowExceeded("Scenario archive uncompressed size is too large.");
            }
        }
    }

    /// <summary>
    /// An entry over its own limit fails before anything is added. Otherwise the bytes join the
    /// total across all entries: with a 2 GiB total, the eleventh 200 MiB resource still fits, but
    /// the total check fails once the sum passes 2,147,483,648.
    /// </summary>
    internal void AddActualBytes(long entryBytes, long entryLimit)
    {
        if (entryBytes > entryLimit)
        {
            ThrowExceeded("Scenario archive entry exceeded its read budget.");
        }

        try
        {
            _actualBytes = checked(_actualBytes + entryBytes);
        }
        catch (OverflowException ex)
        {
            throw CreateExceeded("Scenario archive actual size overflowed.", ex);
        }

        if (_actualBytes > _limits.MaximumTotalUncompressedBytes)
        {
            ThrowExceeded("Scenario archive exceeded its total read budget.");
        }
    }

    private static void ThrowExceeded(string message)
    {
        throw CreateExceeded(message);
    }

    /// <summary>
    /// The exception is returned rather than thrown, so callers can write throw CreateExceeded(...)
    /// and attach an inner exception.
    /// </summary>
    private static VlScenarioContractException CreateExceeded(
        string message,
        Exception? innerException = null)
    {
        return new VlScenarioContractException(
            VlScenarioContractErrorCode.OperationalLimitExceeded,
            message,
            innerException);
    }
}
