/*
 * Defines the JSON shapes of a version 1 scenario archive and maps them to and from the domain
 * ScenarioDocument. On read, MapResources turns manifest descriptors into domain resources, and
 * the versioned document checks the schema version and lets the ScenarioDocument constructor
 * enforce its rules. On write, FromDomain emits canonical paths so the result maps back cleanly.
 * Argument errors are recast as VlScenarioContractException with a manifest or scenario error
 * code.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario.Versioning;

namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario.V1;

/// <summary>manifest.json of a version 1 archive: the schema version and the resource index.</summary>
internal sealed record VlScenarioManifestV1(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("resources")] IReadOnlyList<VlScenarioResourceV1> Resources);

/// <summary>One stored resource: its SHA-256 id, the entry path "resources/{id}", name, type and length.</summary>
internal sealed record VlScenarioResourceV1(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("mediaType")] string MediaType,
    [property: JsonPropertyName("byteLength")] long ByteLength);

/// <summary>scenario.json of a version 1 archive.</summary>
internal sealed record VlScenarioDocumentV1(
    [property: JsonPropertyName("scenarioId")] Guid ScenarioId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("attachments")] IReadOnlyList<string> Attachments);

/// <summary>
/// Holds one parsed version 1 archive as an IVlScenarioVersionedDocument so the version catalog can
/// validate and convert it.
/// </summary>
internal sealed class VlScenarioVersionedDocumentV1(
    VlScenarioManifestV1 manifest,
    VlScenarioDocumentV1 scenario,
    ImmutableArray<ScenarioResource> resources) : IVlScenarioVersionedDocument
{
    internal VlScenarioManifestV1 Manifest { get; } = manifest ?? throw new ArgumentNullException(nameof(manifest));
    internal VlScenarioDocumentV1 Scenario { get; } = scenario ?? throw new ArgumentNullException(nameof(scenario));
    internal ImmutableArray<ScenarioResource> Resources { get; } = resources;

    public int Version => VlScenarioContract.V1Version;

    /// <summary>
    /// The mapped document is discarded; only whether mapping throws matters.
    /// </summary>
    public void Validate() => ToDomain();

    /// <summary>Maps to the domain document, whose constructor enforces the ordering and attachment rules.</summary>
    internal ScenarioDocument ToDomain()
    {
        // Checked first, so a wrong schema version reports InvalidManifest rather than a domain
        // error.
        if (Manifest.SchemaVersion != VlScenarioContract.V1Version)
            throw new VlScenarioContractException(VlScenarioContractErrorCode.InvalidManifest, "Manifest schema version is not 1.");
        try
        {
            return new ScenarioDocument(Scenario.ScenarioId, Scenario.Name, Scenario.Text, Resources,
                [.. Scenario.Attachments.Select(id => new ScenarioResourceId(id))]);
        }
        catch (ArgumentException exception)
        {
            // ArgumentException from the ScenarioDocument or ScenarioResourceId constructors
            // becomes InvalidScenario, keeping the original as inner exception.
            throw new VlScenarioContractException(VlScenarioContractErrorCode.InvalidScenario,
                "Scenario document violates the domain rules.", exception);
        }
    }
}

internal static class VlScenarioV1Mapper
{
    internal static ImmutableArray<ScenarioResource> MapResources(IReadOnlyList<VlScenarioResourceV1> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        try
        {
            // The collection expression enumerates inside the try, so exceptions from the lazy
            // Select are caught here; the first bad descriptor fails the whole manifest.
            return [.. resources.Select(resource =>
            {
                // Ordinal comparison: for id "abc" the path must be exactly ResourceEntryPrefix
                // followed by "abc", so differing case or separators are rejected.
                if (!StringComparer.Ordinal.Equals(resource.Path, VlScenarioContract.ResourceEntryPrefix + resource.Id))
                    throw new ArgumentException("Resource path is not canonical.");
                return new ScenarioResource(new ScenarioResourceId(resource.Id), resource.FileName, resource.MediaType, resource.ByteLength);
            })];
        }
        catch (ArgumentException exception)
        {
            throw new VlScenarioContractException(VlScenarioContractErrorCode.InvalidManifest,
                "Manifest resource descriptor is invalid.", exception);
        }
    }

    internal static VlScenarioVersionedDocumentV1 FromDomain(ScenarioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Paths are rebuilt from the prefix and the id, which is the form MapResources demands on
        // reread.
        var manifest = new VlScenarioManifestV1(VlScenarioContract.V1Version,
            [.. document.Resources.Select(resource => new VlScenarioResourceV1(resource.Id.Value,
                VlScenarioContract.ResourceEntryPrefix + resource.Id.Value, resource.FileName, resource.MediaType, resource.ByteLength))]);
        var scenario = new VlScenarioDocumentV1(document.ScenarioId, document.Name, document.Text,
            [.. document.AttachmentResourceIds.Select(id => id.Value)]);
        // The domain resource list is passed as is rather than rebuilt from the manifest.
        return new VlScenarioVersionedDocumentV1(manifest, scenario, document.Resources);
    }
}
