/*
 * Two immutable records describe a 3D model: one material with its colour, opacity and surface
 * values, and a summary of object counts per category with a material list. Extra material values
 * are init-only properties with defaults, so constructor calls can stay short. The summary
 * compares the reported material count with the list it holds.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Model3D;

public sealed record NativeModel3DImportedMaterial(
    int Index,
    string Name,
    float Red,
    float Green,
    float Blue,
    float Opacity,
    float Metallic,
    float Roughness,
    float AlphaCutoff,
    bool DoubleSided,
    NativeModel3DAlphaMode AlphaMode,
    NativeModel3DTextureChannels Textures)
{
    /// <summary>
    /// Blank or whitespace names fall back to a one-based label: Index 0 shows as "#1".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"#{Index + 1}" : Name;

    public bool HasShadingSettings { get; init; }

    public float EmissiveRed { get; init; }

    public float EmissiveGreen { get; init; }

    public float EmissiveBlue { get; init; }

    /// <summary>
    /// Emissive colour defaults to zero while its intensity defaults to 1.
    /// </summary>
    public float EmissiveIntensity { get; init; } = 1;

    public float NormalScale { get; init; } = 1;

    public float OcclusionStrength { get; init; } = 1;

    public bool Unlit { get; init; }

    public bool HasReflectionSettings { get; init; }

    public float Ior { get; init; } = 1.5f;

    public float SpecularWeight { get; init; } = 1;

    public float SpecularRed { get; init; } = 1;

    public float SpecularGreen { get; init; } = 1;

    public float SpecularBlue { get; init; } = 1;

    public bool HasClearcoatSettings { get; init; }

    public float Clearcoat { get; init; }

    public float ClearcoatRoughness { get; init; }

    public float ClearcoatNormalScale { get; init; } = 1;
}

public sealed record NativeModel3DImportedSettings(
    uint MaterialCount,
    uint MeshCount,
    uint TextureCount,
    uint CameraCount,
    uint LightCount,
    uint AnimationCount,
    ImmutableArray<NativeModel3DImportedMaterial> Materials)
{
    public const int DisplayMaterialLimit = 1024;

    /// <summary>
    /// The list may hold fewer entries than the count reports. For example, MaterialCount 1500 with
    /// 1024 materials gives true.
    /// </summary>
    public bool MaterialsTruncated => MaterialCount > Materials.Length;
}
