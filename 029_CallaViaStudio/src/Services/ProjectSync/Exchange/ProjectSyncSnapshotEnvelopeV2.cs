/*
 * Defines the JSON shapes for a version 2 project sync snapshot. An envelope identifies the
 * snapshot and points to a project manifest and a resources manifest by path and SHA-256 value. A
 * resource index lists files by path, length and hash under a generation string. The
 * JsonPropertyOrder attributes fix the order in which properties are written.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Exchange
{
    internal sealed record ProjectSyncSnapshotEnvelopeV2
    {
        /// <summary>
        /// If the property is absent from the JSON, the initializer value of 2 stays in place.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        [JsonPropertyOrder(0)]
        public int SchemaVersion { get; init; } = 2;

        [JsonPropertyName("snapshotId")]
        [JsonPropertyOrder(1)]
        public required string SnapshotId { get; init; }

        [JsonPropertyName("generation")]
        [JsonPropertyOrder(2)]
        public required string Generation { get; init; }

        [JsonPropertyName("producer")]
        [JsonPropertyOrder(3)]
        public required string Producer { get; init; }

        /// <summary>
        /// Holds exactly two references, one for the project manifest and one for the resources
        /// manifest.
        /// </summary>
        [JsonPropertyName("manifests")]
        [JsonPropertyOrder(4)]
        public required ProjectSyncManifestSetV2 Manifests { get; init; }

        [JsonPropertyName("opaqueSchemaVersion")]
        [JsonPropertyOrder(5)]
        public int OpaqueSchemaVersion { get; init; } = 1;

        [JsonPropertyName("securityPolicyVersion")]
        [JsonPropertyOrder(6)]
        public int SecurityPolicyVersion { get; init; } = 1;
    }

    internal sealed record ProjectSyncManifestSetV2
    {
        [JsonPropertyName("project")]
        [JsonPropertyOrder(0)]
        public required ProjectSyncManifestReference Project { get; init; }

        [JsonPropertyName("resources")]
        [JsonPropertyOrder(1)]
        public required ProjectSyncManifestReference Resources { get; init; }
    }

    public sealed record ProjectSyncManifestReference
    {
        [JsonPropertyName("path")]
        [JsonPropertyOrder(0)]
        public required string Path { get; init; }

        [JsonPropertyName("sha256")]
        [JsonPropertyOrder(1)]
        public required string Sha256 { get; init; }
    }

    /// <summary>
    /// Lists the resources under one generation string, so that its generation can be compared with
    /// the envelope's.
    /// </summary>
    public sealed record ProjectSyncResourceIndex
    {
        [JsonPropertyName("schemaVersion")]
        [JsonPropertyOrder(0)]
        public int SchemaVersion { get; init; } = 1;

        [JsonPropertyName("generation")]
        [JsonPropertyOrder(1)]
        public required string Generation { get; init; }

        [JsonPropertyName("resources")]
        [JsonPropertyOrder(2)]
        public required IReadOnlyList<ProjectSyncResourceEntry> Resources { get; init; }
    }

    public sealed record ProjectSyncResourceEntry
    {
        [JsonPropertyName("path")]
        [JsonPropertyOrder(0)]
        public required string Path { get; init; }

        [JsonPropertyName("length")]
        [JsonPropertyOrder(1)]
        public long Length { get; init; }

        [JsonPropertyName("sha256")]
        [JsonPropertyOrder(2)]
        public required string Sha256 { get; init; }

        [JsonPropertyName("mediaType")]
        [JsonPropertyOrder(3)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MediaType { get; init; }
    }
}
