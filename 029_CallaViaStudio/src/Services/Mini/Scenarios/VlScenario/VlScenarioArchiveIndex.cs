/*
 * Builds a checked index of a ZIP archive's entries for the scenario contract. Create walks every
 * entry once and rejects non-portable paths, directory entries, case-insensitive duplicates and
 * entries with extra metadata. It then rejects any file whose name is also a folder prefix of
 * another entry. Any broken rule throws VlScenarioContractException. The result keeps the
 * archive's entry order and an exact-case lookup by full name.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal sealed class VlScenarioArchiveIndex
{
    /// <summary>
    /// Keys compare ordinally, so lookups must use the exact case stored in the archive.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ZipArchiveEntry> _entriesByName;

    private VlScenarioArchiveIndex(
        ImmutableArray<ZipArchiveEntry> entries,
        IReadOnlyDictionary<string, ZipArchiveEntry> entriesByName)
    {
        Entries = entries;
        _entriesByName = entriesByName;
    }

    internal ImmutableArray<ZipArchiveEntry> Entries { get; }

    internal static VlScenarioArchiveIndex Create(ZipArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        // An archive-level comment fails the whole archive before any entry is examined.
        if (!string.IsNullOrEmpty(archive.Comment))
        {
            throw CreateException(
                VlScenarioContractErrorCode.UnsupportedEntry,
                "Archive comments are not supported.");
        }

        var orderedEntries = ImmutableArray.CreateBuilder<ZipArchiveEntry>();
        var entriesByName = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var caseInsensitiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var entryName = entry.FullName;
            ValidatePortablePath(entryName);
            // ValidatePortablePath has already ruled out an empty name, so reading the last
            // character cannot fail.
            if (entryName[^1] == '/')
            {
                throw CreateException(
                    VlScenarioContractErrorCode.UnexpectedEntry,
                    "Directory entries are not part of the contract.");
            }

            // The set ignores case, so "Scenario.json" after "scenario.json" is rejected even
            // though the ordinal dictionary could hold both.
            if (!caseInsensitiveNames.Add(entryName))
            {
                throw CreateException(
                    VlScenarioContractErrorCode.DuplicateEntry,
                    "Duplicate or case-colliding entry was found.");
            }

            ValidateMetadata(entry);
            entriesByName.Add(entryName, entry);
            orderedEntries.Add(entry);
        }

        // Runs after the loop because it needs the full set of names.
        ValidateNoFilePrefixCollisions(caseInsensitiveNames);
        return new VlScenarioArchiveIndex(orderedEntries.ToImmutable(), entriesByName);
    }

    internal bool TryGetEntry(string entryName, out ZipArchiveEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entryName);
        return _entriesByName.TryGetValue(entryName, out entry!);
    }

    /// <summary>
    /// Compares the calendar and clock fields only, not the offset; 1980-01-01 00:00:00 is the
    /// earliest date a ZIP DOS timestamp can hold.
    /// </summary>
    internal static bool IsCanonicalTimestamp(DateTimeOffset timestamp)
        => timestamp.Year == 1980 &&
           timestamp.Month == 1 &&
           timestamp.Day == 1 &&
           timestamp.Hour == 0 &&
           timestamp.Minute == 0 &&
           timestamp.Second == 0;

    private static void ValidatePortablePath(string entryName)
    {
        // Only printable ASCII from 0x20 to 0x7E is allowed, with no leading slash, no backslash
        // and no colon.
        if (string.IsNullOrEmpty(entryName) ||
            entryName[0] == '/' ||
            entryName.Contains('\\', StringComparison.Ordinal) ||
            entryName.Contains(':', StringComparison.Ordinal) ||
            entryName.Any(character => character < 0x20 || character == 0x7F || character > 0x7F))
        {
            throw CreateException(
                VlScenarioContractErrorCode.InvalidEntryPath,
                "Entry path is not portable.");
        }

        var segments = entryName.Split('/');
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            // An empty segment is allowed only in last place: "a//b" fails here, while
            // "resources/" passes and is then rejected as a directory entry.
            if ((index != segments.Length - 1 && segment.Length == 0) ||
                segment is "." or "..")
            {
                throw CreateException(
                    VlScenarioContractErrorCode.InvalidEntryPath,
                    "Entry path contains an invalid segment.");
            }
        }
    }

    private static void ValidateNoFilePrefixCollisions(IReadOnlySet<string> entryNames)
    {
        foreach (var entryName in entryNames)
        {
            // For "resources/abc/x" the prefixes "resources" and "resources/abc" are looked up;
            // the set's case-insensitive comparer applies, so a file named "Resources" also
            // collides.
            var separatorIndex = entryName.IndexOf('/');
            while (separatorIndex >= 0)
            {
                if (entryNames.Contains(entryName[..separatorIndex]))
                {
                    throw CreateException(
                        VlScenarioContractErrorCode.DuplicateEntry,
                        "File and path prefix entries collide.");
                }

                separatorIndex = entryName.IndexOf('/', separatorIndex + 1);
            }
        }
    }

    private static void ValidateMetadata(ZipArchiveEntry entry)
    {
        // Any non-zero external attributes fail, so entries must carry no platform attribute or
        // file-mode bits.
        if (entry.IsEncrypted ||
            !string.IsNullOrEmpty(entry.Comment) ||
            entry.ExternalAttributes != 0 ||
            !IsCanonicalTimestamp(entry.LastWriteTime))
        {
            throw CreateException(
                VlScenarioContractErrorCode.UnsupportedEntry,
                "Entry contains unsupported work metadata.");
        }
    }

    private static VlScenarioContractException CreateException(
        VlScenarioContractErrorCode code,
        string message)
        => new(code, message);
}
