/*
 * Declares the v1 envelope and its manifest set as serialization shapes only; JsonPropertyName
 * gives the camel-case keys and JsonPropertyOrder the key order.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// The v1 snapshot envelope: two projections of one project (project.json for Studio,
/// presentation.json for Web) beside the resource index. Property order is fixed on write.
/// </summary>
internal sealed record ProjectSyncSnapshotEnvelopeV1
{
    /// <summary>
    /// Defaults to 1 when not set, as do opaqueSchemaVersion and securityPolicyVersion; the
    /// required members must be given at construction.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    [JsonPropertyOrder(0)]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("snapshotId")]
    [JsonPropertyOrder(1)]
    public required string SnapshotId { get; init; }

    [JsonPropertyName("generation")]
    [JsonPropertyOrder(2)]
    public required string Generation { get; init; }

    [JsonPropertyName("producer")]
    [JsonPropertyOrder(3)]
    public required string Producer { get; init; }

    [JsonPropertyName("manifests")]
    [JsonPropertyOrder(4)]
    public required ProjectSyncManifestSetV1 Manifests { get; init; }

    [JsonPropertyName("opaqueSchemaVersion")]
    [JsonPropertyOrder(5)]
    public int OpaqueSchemaVersion { get; init; } = 1;

    [JsonPropertyName("securityPolicyVersion")]
    [JsonPropertyOrder(6)]
    public int SecurityPolicyVersion { get; init; } = 1;
}

/// <summary>
/// Three references, each a path and digest: the Studio projection, the Web projection and the
/// resource index, written in that order.
/// </summary>
internal sealed record ProjectSyncManifestSetV1
{
    [JsonPropertyName("studio")]
    [JsonPropertyOrder(0)]
    public required ProjectSyncManifestReference Studio { get; init; }

    [JsonPropertyName("web")]
    [JsonPropertyOrder(1)]
    public required ProjectSyncManifestReference Web { get; init; }

    [JsonPropertyName("resources")]
    [JsonPropertyOrder(2)]
    public required ProjectSyncManifestReference Resources { get; init; }
}
