/*
 * Writes a scenario document as a ZIP containing manifest.json, then scenario.json, then one
 * resources/<id> entry per document resource in document order. The resource check and the
 * serialization of both JSON payloads run before the archive is opened, so those failures happen
 * before any entry is written. Each entry is created without compression and with a fixed
 * timestamp, zero external attributes and an empty comment, so entry metadata does not vary with
 * the machine or time of writing.
 */
using System.IO.Compression;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario.V1;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal static class VlScenarioWriter
{
    /// <summary>
    /// This is the earliest moment the ZIP DOS date format can represent.
    /// </summary>
    private static readonly DateTimeOffset CanonicalTimestamp =
        new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal static async Task WriteAsync(
        Stream output,
        ScenarioDocument document,
        MiniScenarioResourceLease resources,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(resources);

        if (!output.CanWrite)
        {
            throw new ArgumentException("Output stream must be writable.", nameof(output));
        }

        cancellationToken.ThrowIfCancellationRequested();
        resources.ValidateExactResources(document.Resources);
        VlScenarioVersionedDocumentV1 documents = VlScenarioV1Mapper.FromDomain(document);
        byte[] manifestBytes = VlScenarioJson.SerializeManifestV1(documents.Manifest);
        byte[] scenarioBytes = VlScenarioJson.SerializeScenarioV1(documents.Scenario);

        // leaveOpen keeps the caller's stream usable afterwards. Disposing the archive at method
        // end writes the central directory, so the output is a complete ZIP only once WriteAsync
        // returns.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        await WriteBytesEntryAsync(
            archive,
            "manifest.json",
            manifestBytes,
            cancellationToken).ConfigureAwait(false);
        await WriteBytesEntryAsync(
            archive,
            "scenario.json",
            scenarioBytes,
            cancellationToken).ConfigureAwait(false);

        foreach (ScenarioResource resource in document.Resources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ZipArchiveEntry entry =
                CreateCanonicalEntry(archive, "resources/" + resource.Id.Value);
            // The entry stream is disposed at the end of each iteration, before the next
            // CreateEntry, because ZipArchive in Create mode allows only one open entry stream at
            // a time.
            await using var destination = entry.Open();
            await resources.CopyVerifiedResourceToAsync(
                resource,
                destination,
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task WriteBytesEntryAsync(
        ZipArchive archive,
        string entryName,
        ReadOnlyMemory<byte> bytes,
        CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = CreateCanonicalEntry(archive, entryName);
        await using var destination = entry.Open();
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    private static ZipArchiveEntry CreateCanonicalEntry(
        ZipArchive archive,
        string entryName)
    {
        // No compression keeps compressed and uncompressed lengths equal, which ValidateIndex
        // demands when the archive is read back.
        var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);
        entry.LastWriteTime = CanonicalTimestamp;
        entry.ExternalAttributes = 0;
        entry.Comment = string.Empty;
        return entry;
    }
}
