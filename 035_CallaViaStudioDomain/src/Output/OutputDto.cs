/*
 * Defines the JSON shape of an output graph for System.Text.Json: a versioned list of nodes and
 * edges, plus two id counters. Every record derives from one base that keeps JSON properties no
 * record maps. Nodes carry optional per-kind config objects, and the encoder config supplies
 * defaults for any field the JSON leaves out.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// System.Text.Json puts each JSON property that no derived record maps into this dictionary when
/// reading, and writes them back when serializing. That way fields unknown to these types survive a
/// load and save. It stays null when there are none.
/// </summary>
public abstract record OutputOpaqueDto
{
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}

public sealed record OutputGraphDto : OutputOpaqueDto
{
    /// <summary>
    /// Property initializers run before the JSON is applied, so a document without schemaVersion
    /// reads as 1, and empty lists replace missing nodes or edges.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("nodes")] public List<OutputNodeDto> Nodes { get; init; } = new();
    [JsonPropertyName("edges")] public List<OutputEdgeDto> Edges { get; init; } = new();
    [JsonPropertyName("nextNodeId")] public int NextNodeId { get; init; }
    [JsonPropertyName("nextEdgeId")] public int NextEdgeId { get; init; }
}

public sealed record OutputNodeDto : OutputOpaqueDto
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("sinkKind")] public string? SinkKind { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("x")] public double X { get; init; }
    [JsonPropertyName("y")] public double Y { get; init; }

    // Source-agnostic structured config (no OBS types).
    [JsonPropertyName("encoder")] public EncoderConfigDto? Encoder { get; set; }
    /// <summary>
    /// Unlike the init-only members, these config objects have public setters, so they can be
    /// reassigned after deserialization. Each stays null when its key is absent.
    /// </summary>
    [JsonPropertyName("file")] public FileConfigDto? File { get; set; }
    [JsonPropertyName("rtmp")] public RtmpConfigDto? Rtmp { get; set; }
    [JsonPropertyName("ndi")] public NdiConfigDto? Ndi { get; set; }
    [JsonPropertyName("vcam")] public VCamConfigDto? VCam { get; set; }
    [JsonPropertyName("projection")] public ProjectionConfigDto? Projection { get; set; }
}

public sealed record OutputEdgeDto : OutputOpaqueDto
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("source")] public int Source { get; init; }
    [JsonPropertyName("sourcePort")] public string SourcePort { get; init; } = "";
    [JsonPropertyName("target")] public int Target { get; init; }
    [JsonPropertyName("targetPort")] public string TargetPort { get; init; } = "";
}

public sealed record EncoderConfigDto : OutputOpaqueDto
{
    /// <summary>
    /// Omitted fields keep these values, so a JSON object holding only codec reads with fps 60,
    /// bitrate 12000 and crf 23. Width and height default to 0.
    /// </summary>
    [JsonPropertyName("codec")] public string Codec { get; init; } = "H264";
    [JsonPropertyName("hardware")] public string Hardware { get; init; } = "Auto";
    [JsonPropertyName("resolutionMode")] public string ResolutionMode { get; init; } = "InheritCanvas";
    [JsonPropertyName("width")] public int Width { get; init; }
    [JsonPropertyName("height")] public int Height { get; init; }
    [JsonPropertyName("fps")] public int Fps { get; init; } = 60;
    [JsonPropertyName("bitrateKbps")] public int BitrateKbps { get; init; } = 12000;
    [JsonPropertyName("qualityPreset")] public string QualityPreset { get; init; } = "Balanced";
    [JsonPropertyName("crf")] public int Crf { get; init; } = 23;
    [JsonPropertyName("encodingPreset")] public string EncodingPreset { get; init; } = "medium";
}
