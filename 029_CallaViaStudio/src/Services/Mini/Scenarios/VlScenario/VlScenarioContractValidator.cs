/*
 * Validates a ZIP scenario package read from a stream and turns it into a ScenarioDocument. Each
 * public entry point funnels into ValidateCoreAsync, which checks the stream and opens the
 * archive. It then indexes and allowlists the entries, reads the manifest, scenario and declared
 * resources, and parses the source version. Finally it converts the result to the catalog's
 * current version and maps it to the domain. Only ValidateUntrustedAsync passes a read budget. The
 * stream stays open, and its position is reset to zero whether validation succeeds or fails.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario.V1;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario.Versioning;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal static class VlScenarioContractValidator
{
    internal static async Task<ScenarioDocument> ValidateAsync(
        Stream input,
        CancellationToken cancellationToken = default)
    {
        // Passes no budget and no catalog, so ValidateCoreAsync picks the production catalog.
        return await ValidateCoreAsync(input, null, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ScenarioDocument> ValidateWithCatalogAsync(
        Stream input,
        VlScenarioVersionCatalog versionCatalog,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(versionCatalog);
        // Lets a caller supply another version catalog; the null check keeps a null argument from
        // silently falling back to production.
        return await ValidateCoreAsync(input, versionCatalog, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ScenarioDocument> ValidateUntrustedAsync(
        Stream input,
        CancellationToken cancellationToken = default)
    {
        // Uses the UserFile operational limits as the read budget.
        return await ValidateUntrustedAsync(
            input,
            VlScenarioOperationalLimits.UserFile,
            cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ScenarioDocument> ValidateUntrustedAsync(
        Stream input,
        VlScenarioOperationalLimits limits,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(limits);
        return await ValidateCoreAsync(
            input,
            null,
            cancellationToken,
            new VlScenarioReadBudget(limits)).ConfigureAwait(false);
    }

    private static async Task<ScenarioDocument> ValidateCoreAsync(
        Stream input,
        VlScenarioVersionCatalog? versionCatalog,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget = null)
    {
        // Rejects null, unreadable or non-seekable streams, and streams not at position zero,
        // before anything is read.
        if (!IsValidInput(input))
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidInputStream,
                "Input must be a readable, seekable stream positioned at zero.");
        }

        versionCatalog ??= VlScenarioVersionCatalog.CreateProduction();
        ScenarioDocument? result = null;
        ExceptionDispatchInfo? failure = null;
        // Every exception, including cancellation, is captured rather than thrown so that the
        // stream position can be restored first.
        try
        {
            // The budget inspects the raw stream before the ZIP reader opens it.
            readBudget?.ValidateArchive(input);
            result = await ValidateInputAsync(
                input,
                versionCatalog,
                cancellationToken,
                readBudget).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = ExceptionDispatchInfo.Capture(exception);
        }

        // If the reset fails after a validation error, the caller still sees the validation error;
        // if it fails after success, the result is discarded and InvalidInputStream is thrown.
        var restored = TryRestoreInputPosition(input);
        if (!restored && failure is null)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidInputStream,
                "Input position could not be restored.");
        }

        // ExceptionDispatchInfo rethrows the captured exception with its original stack trace.
        failure?.Throw();
        // A null result can only come with a captured failure, which has already been thrown
        // above.
        return result!;
    }

    private static async Task<ScenarioDocument> ValidateInputAsync(
        Stream input,
        VlScenarioVersionCatalog versionCatalog,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget)
    {
        try
        {
            // leaveOpen keeps the caller's stream usable for the position reset; the archive
            // itself is disposed once the awaited validation completes.
            using var archive = new ZipArchive(
                input,
                ZipArchiveMode.Read,
                leaveOpen: true);
            return await ValidateArchiveAsync(
                archive,
                versionCatalog,
                cancellationToken,
                readBudget).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (VlScenarioContractException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or ArgumentException)
        {
            // Format, read and argument errors from the ZIP reader become InvalidArchive, while
            // contract errors and cancellation pass through unwrapped, as caught above.
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.InvalidArchive,
                "ZIP archive is invalid.",
                exception);
        }
    }

    private static bool IsValidInput(Stream? input)
    {
        if (input is null)
        {
            return false;
        }

        try
        {
            if (!input.CanRead || !input.CanSeek || input.Position != 0L)
            {
                return false;
            }

            // Setting the position confirms that seeking actually works, not just that CanSeek
            // reports it.
            input.Position = 0L;
            return input.Position == 0L;
        }
        catch (Exception exception) when (
            exception is ObjectDisposedException or NotSupportedException
                or IOException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryRestoreInputPosition(Stream input)
    {
        try
        {
            // Resets to zero however far the ZIP reader moved the stream.
            input.Position = 0L;
            return input.Position == 0L;
        }
        catch (Exception exception) when (
            exception is ObjectDisposedException or NotSupportedException
                or IOException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static async Task<ScenarioDocument> ValidateArchiveAsync(
        ZipArchive archive,
        VlScenarioVersionCatalog versionCatalog,
        CancellationToken cancellationToken,
        VlScenarioReadBudget? readBudget)
    {
        // Order matters: the index and budget checks run before any entry is read, and the
        // allowlist runs before the scenario or resource payloads are read.
        cancellationToken.ThrowIfCancellationRequested();
        var index = VlScenarioArchiveIndex.Create(archive);
        readBudget?.ValidateIndex(index.Entries);
        // Entry names match with exact case, so "Manifest.json" counts as missing.
        var manifestEntry = RequireEntry(index, "manifest.json", VlScenarioContractErrorCode.InvalidManifest);
        var manifestRead = await VlScenarioEntryReader.ReadBytesAsync(
            manifestEntry,
            cancellationToken,
            readBudget).ConfigureAwait(false);
        var manifestBytes = manifestRead.Bytes;
        // The schema version is read before the full manifest is parsed, so an unsupported version
        // fails early with UnsupportedVersion.
        var sourceVersion = VlScenarioJson.ReadSchemaVersion(manifestBytes);
        if (!versionCatalog.Versions.Contains(sourceVersion))
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.UnsupportedVersion,
                "Scenario version is not supported.");
        }

        // Any resource-count cap from the budget is applied while the names are read.
        var resourceEntryNames = ReadResourceEntryNames(
            sourceVersion,
            manifestBytes,
            readBudget?.MaximumResourceCount);
        var scenarioEntry = RequireEntry(index, "scenario.json", VlScenarioContractErrorCode.InvalidScenario);
        var expectedResourceNames = new HashSet<string>(resourceEntryNames, StringComparer.Ordinal);
        ValidateEntryAllowlist(index, resourceEntryNames, expectedResourceNames);
        var scenarioRead = await VlScenarioEntryReader.ReadBytesAsync(
            scenarioEntry,
            cancellationToken,
            readBudget).ConfigureAwait(false);
        var resourceReads = new Dictionary<string, VlScenarioEntryReadResult>(StringComparer.Ordinal);
        // Resources are read in manifest order and keyed by entry name for the integrity checks in
        // ParseVersionedDocument.
        foreach (var entryName in resourceEntryNames)
        {
            if (!index.TryGetEntry(entryName, out var entry))
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.MissingResource,
                    "A declared resource payload is missing.");
            }

            var resourceRead = await VlScenarioEntryReader.ReadResourceAsync(
                entry,
                cancellationToken,
                readBudget).ConfigureAwait(false);
            resourceReads.Add(entryName, resourceRead);
        }
        var parsedDocument = ParseVersionedDocument(
            sourceVersion,
            manifestBytes,
            scenarioRead.Bytes,
            resourceReads);
        // The catalog's converter chain lifts the parsed document to the current version.
        var currentDocument = versionCatalog.ConvertToCurrent(parsedDocument);
        return MapCurrentVersionToDomain(currentDocument, versionCatalog.CurrentVersion);
    }

    private static ImmutableArray<string> ReadResourceEntryNames(
        int sourceVersion,
        ReadOnlyMemory<byte> manifestBytes,
        int? maximumResourceCount)
    {
        // Only version 1 has a name reader, so a catalog that registers any other version fails
        // here with ConversionFailed rather than UnsupportedVersion.
        return sourceVersion switch
        {
            1 =>
                VlScenarioJson.ReadV1ResourceEntryNames(manifestBytes, maximumResourceCount),
            _ => throw new VlScenarioContractException(
                VlScenarioContractErrorCode.ConversionFailed,
                "A registered version has no resource-index reader.")
        };
    }

    private static IVlScenarioVersionedDocument ParseVersionedDocument(
        int sourceVersion,
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> scenarioBytes,
        IReadOnlyDictionary<string, VlScenarioEntryReadResult> resourceReads)
    {
        if (sourceVersion != 1)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.ConversionFailed,
                "A registered version has no strict document parser.");
        }

        var manifest = VlScenarioJson.DeserializeManifestV1(manifestBytes);
        var mappedResources = VlScenarioV1Mapper.MapResources(manifest.Resources);
        foreach (var resource in mappedResources)
        {
            // Each descriptor's payload lives at resources/ followed by its Id. That Id must equal
            // the SHA-256 string computed from the payload, compared with exact case.
            var entryName = $"resources/{resource.Id.Value}";
            if (!resourceReads.TryGetValue(entryName, out var read))
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.MissingResource,
                    "A declared resource payload is missing.");
            }

            // A descriptor stating 10 bytes for a 12-byte payload, or a hash that differs only in
            // letter case, gives IntegrityMismatch.
            if (read.Length != resource.ByteLength ||
                !StringComparer.Ordinal.Equals(read.Sha256, resource.Id.Value))
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.IntegrityMismatch,
                    "Resource length or SHA-256 does not match its descriptor.");
            }
        }

        var scenario = VlScenarioJson.DeserializeScenarioV1(scenarioBytes);
        return new VlScenarioVersionedDocumentV1(manifest, scenario, mappedResources);
    }

    private static ScenarioDocument MapCurrentVersionToDomain(
        IVlScenarioVersionedDocument currentDocument,
        int currentVersion)
    {
        // Rejects a converter chain that does not end at the catalog's current version.
        if (currentDocument.Version != currentVersion)
        {
            throw new VlScenarioContractException(
                VlScenarioContractErrorCode.ConversionFailed,
                "Converter chain did not produce the current version.");
        }

        // Only a V1 document with current version 1 has a domain mapping.
        return currentDocument is VlScenarioVersionedDocumentV1 v1 &&
            currentVersion == 1
            ? v1.ToDomain()
            : throw new VlScenarioContractException(
                VlScenarioContractErrorCode.ConversionFailed,
                "The current version has no Domain mapper.");
    }

    private static ZipArchiveEntry RequireEntry(
        VlScenarioArchiveIndex index,
        string entryName,
        VlScenarioContractErrorCode errorCode)
    {
        // The caller picks the error code, so a missing manifest reports InvalidManifest and a
        // missing scenario reports InvalidScenario.
        return index.TryGetEntry(entryName, out var entry)
            ? entry
            : throw new VlScenarioContractException(errorCode, "Required JSON entry is missing.");
    }

    private static void ValidateEntryAllowlist(
        VlScenarioArchiveIndex index,
        ImmutableArray<string> resourceEntryNames,
        IReadOnlySet<string> expectedResourceNames)
    {
        // Anything other than the two JSON files and the declared resources is rejected; names
        // under resources/ get UndeclaredResource, and all others get UnexpectedEntry.
        foreach (var entry in index.Entries)
        {
            var entryName = entry.FullName;
            if (!StringComparer.Ordinal.Equals(entryName, "manifest.json") &&
                !StringComparer.Ordinal.Equals(entryName, "scenario.json") &&
                !expectedResourceNames.Contains(entryName))
            {
                throw new VlScenarioContractException(
                    entryName.StartsWith("resources/", StringComparison.Ordinal)
                        ? VlScenarioContractErrorCode.UndeclaredResource
                        : VlScenarioContractErrorCode.UnexpectedEntry,
                    "Archive contains an undeclared entry.");
            }
        }

        // The reverse check requires every declared resource to exist in the archive, which gives
        // MissingResource before any payload is read.
        foreach (var entryName in resourceEntryNames)
        {
            if (!index.TryGetEntry(entryName, out _))
            {
                throw new VlScenarioContractException(
                    VlScenarioContractErrorCode.MissingResource,
                    "A declared resource payload is missing.");
            }
        }
    }
}
