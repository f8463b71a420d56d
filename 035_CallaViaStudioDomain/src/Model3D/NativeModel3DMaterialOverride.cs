/*
 * Holds one material override for a native 3D model: base colour, opacity, alpha handling and
 * visibility, plus optional physically based parameters that stay null when unset. FromImported
 * seeds an override from an imported material. Export writes a list as a version-1 dictionary
 * whose "values" hold one dictionary per override, each optional field written only when set. Read
 * accepts that dictionary shape or a parsed JsonElement, checks the version, builds and validates
 * each entry, rejects duplicates and returns the overrides ordered by index.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Domain.Model3D;

/// <summary>
/// The positional values are always present, while the init-only properties below are null unless
/// an importer, caller or Read supplies them.
/// </summary>
public sealed record NativeModel3DMaterialOverride(
    int Index,
    float Red,
    float Green,
    float Blue,
    float Opacity,
    bool DoubleSided,
    NativeModel3DAlphaMode AlphaMode,
    float AlphaCutoff,
    bool Visible)
{
    /// <summary>
    /// Bounds both the Index range (0 to 1023) in Validate and the number of entries Read will
    /// accept.
    /// </summary>
    private const int MaximumMaterialOverrideCount = 1024;

    public float? Metallic { get; init; }
    public float? Roughness { get; init; }
    public float? EmissiveRed { get; init; }
    public float? EmissiveGreen { get; init; }
    public float? EmissiveBlue { get; init; }
    public float? EmissiveIntensity { get; init; }
    public float? NormalScale { get; init; }
    public float? OcclusionStrength { get; init; }
    public float? Ior { get; init; }
    public float? SpecularWeight { get; init; }
    public float? SpecularRed { get; init; }
    public float? SpecularGreen { get; init; }
    public float? SpecularBlue { get; init; }
    public float? Clearcoat { get; init; }
    public float? ClearcoatRoughness { get; init; }
    public float? ClearcoatNormalScale { get; init; }

    /// <summary>
    /// Visible is forced to true and every optional property is left null, so the override starts
    /// out mirroring the imported material's base values.
    /// </summary>
    public static NativeModel3DMaterialOverride FromImported(NativeModel3DImportedMaterial material) =>
        new(material.Index, material.Red, material.Green, material.Blue, material.Opacity, material.DoubleSided, material.AlphaMode, material.AlphaCutoff, true);

    public void Validate()
    {
        // Null optional values are skipped. Unit fields must be finite and within 0 to 1. Emissive
        // intensity and the specular colour channels only need to be finite and non-negative, and
        // the normal scales may be any finite value, negative included. Ior allows 0 or anything
        // from 1 up, so 0.5 fails while 1.45 passes. The AlphaMode check relies on Opaque and
        // Blend being the lowest and highest enum values.
        if (Index is < 0 or >= MaximumMaterialOverrideCount ||
            !Unit(Red) || !Unit(Green) || !Unit(Blue) || !Unit(Opacity) || !Unit(AlphaCutoff) ||
            AlphaMode is < NativeModel3DAlphaMode.Opaque or > NativeModel3DAlphaMode.Blend ||
            Metallic is { } metallic && !Unit(metallic) ||
            Roughness is { } roughness && !Unit(roughness) ||
            EmissiveRed is { } emissiveRed && !Unit(emissiveRed) ||
            EmissiveGreen is { } emissiveGreen && !Unit(emissiveGreen) ||
            EmissiveBlue is { } emissiveBlue && !Unit(emissiveBlue) ||
            OcclusionStrength is { } occlusion && !Unit(occlusion) ||
            EmissiveIntensity is { } emissiveIntensity && (!float.IsFinite(emissiveIntensity) || emissiveIntensity < 0) ||
            NormalScale is { } normalScale && !float.IsFinite(normalScale) ||
            Ior is { } ior && (!float.IsFinite(ior) || (ior != 0 && ior < 1)) ||
            SpecularWeight is { } specularWeight && !Unit(specularWeight) ||
            SpecularRed is { } specularRed && (!float.IsFinite(specularRed) || specularRed < 0) ||
            SpecularGreen is { } specularGreen && (!float.IsFinite(specularGreen) || specularGreen < 0) ||
            SpecularBlue is { } specularBlue && (!float.IsFinite(specularBlue) || specularBlue < 0) ||
            Clearcoat is { } clearcoat && !Unit(clearcoat) ||
            ClearcoatRoughness is { } clearcoatRoughness && !Unit(clearcoatRoughness) ||
            ClearcoatNormalScale is { } clearcoatNormalScale && !float.IsFinite(clearcoatNormalScale))
        {
            // Any failing field throws this one exception with Index as the parameter name, so the
            // message does not say which value was rejected.
            throw new ArgumentOutOfRangeException(nameof(Index), "Invalid native model material override.");
        }
    }

    /// <summary>
    /// float.IsFinite rejects NaN and both infinities before the range test.
    /// </summary>
    private static bool Unit(float value) => float.IsFinite(value) && value is >= 0 and <= 1;

    /// <summary>
    /// Entries are written in the given order without being validated here.
    /// </summary>
    internal static Dictionary<string, object?> Export(ImmutableArray<NativeModel3DMaterialOverride> materials) => new()
    {
        ["version"] = 1,
        ["values"] = materials.Select(ExportMaterial).ToArray()
    };

    private static Dictionary<string, object?> ExportMaterial(NativeModel3DMaterialOverride material)
    {
        var exportedMaterial = new Dictionary<string, object?>
        {
            ["index"] = material.Index,
            ["red"] = material.Red,
            ["green"] = material.Green,
            ["blue"] = material.Blue,
            ["opacity"] = material.Opacity,
            ["doubleSided"] = material.DoubleSided,
            ["alphaMode"] = (int)material.AlphaMode,
            ["alphaCutoff"] = material.AlphaCutoff,
            ["visible"] = material.Visible
        };
        // Leaving out null fields means OptionalNumber in Read finds no key and restores null.
        if (material.Metallic is { } metallic) exportedMaterial["metallic"] = metallic;
        if (material.Roughness is { } roughness) exportedMaterial["roughness"] = roughness;
        if (material.EmissiveRed is { } emissiveRed) exportedMaterial["emissiveRed"] = emissiveRed;
        if (material.EmissiveGreen is { } emissiveGreen) exportedMaterial["emissiveGreen"] = emissiveGreen;
        if (material.EmissiveBlue is { } emissiveBlue) exportedMaterial["emissiveBlue"] = emissiveBlue;
        if (material.EmissiveIntensity is { } emissiveIntensity) exportedMaterial["emissiveIntensity"] = emissiveIntensity;
        if (material.NormalScale is { } normalScale) exportedMaterial["normalScale"] = normalScale;
        if (material.OcclusionStrength is { } occlusionStrength) exportedMaterial["occlusionStrength"] = occlusionStrength;
        if (material.Ior is { } ior) exportedMaterial["ior"] = ior;
        if (material.SpecularWeight is { } specularWeight) exportedMaterial["specularWeight"] = specularWeight;
        if (material.SpecularRed is { } specularRed) exportedMaterial["specularRed"] = specularRed;
        if (material.SpecularGreen is { } specularGreen) exportedMaterial["specularGreen"] = specularGreen;
        if (material.SpecularBlue is { } specularBlue) exportedMaterial["specularBlue"] = specularBlue;
        if (material.Clearcoat is { } clearcoat) exportedMaterial["clearcoat"] = clearcoat;
        if (material.ClearcoatRoughness is { } clearcoatRoughness) exportedMaterial["clearcoatRoughness"] = clearcoatRoughness;
        if (material.ClearcoatNormalScale is { } clearcoatNormalScale) exportedMaterial["clearcoatNormalScale"] = clearcoatNormalScale;
        return exportedMaterial;
    }

    internal static ImmutableArray<NativeModel3DMaterialOverride> Read(object? value)
    {
        // The version must be exactly 1; a missing version key makes Field throw before this
        // comparison.
        if (Integer(Field(value, "version")) != 1) throw new InvalidDataException("Unknown material override version.");
        // A JSON array is wrapped as boxed JsonElements so both sources feed the same loop as
        // object? entries.
        var entries = Field(value, "values") switch
        {
            JsonElement { ValueKind: JsonValueKind.Array } collection => collection.EnumerateArray().Select(static entry => (object?)entry),
            IEnumerable<object?> collection => collection,
            _ => throw new InvalidDataException("Material overrides must be an array.")
        };
        // Keying by index makes the result sorted regardless of input order, so entries with
        // indexes 5 then 2 come back as 2 then 5.
        var materials = new SortedDictionary<int, NativeModel3DMaterialOverride>();
        foreach (var entry in entries)
        {
            // The check runs before each entry is built, so 1024 entries are read and a 1025th
            // throws.
            if (materials.Count >= MaximumMaterialOverrideCount) throw new InvalidDataException("Too many material overrides.");
            // The integer cast to the alpha mode enum is unchecked; an out-of-range value such as
            // 9 is caught by Validate below.
            var material = new NativeModel3DMaterialOverride(
                Integer(Field(entry, "index")),
                Number(Field(entry, "red")),
                Number(Field(entry, "green")),
                Number(Field(entry, "blue")),
                Number(Field(entry, "opacity")),
                Boolean(Field(entry, "doubleSided")),
                (NativeModel3DAlphaMode)Integer(Field(entry, "alphaMode")),
                Number(Field(entry, "alphaCutoff")),
                Boolean(Field(entry, "visible")))
            {
                Metallic = OptionalNumber(entry, "metallic"),
                Roughness = OptionalNumber(entry, "roughness"),
                EmissiveRed = OptionalNumber(entry, "emissiveRed"),
                EmissiveGreen = OptionalNumber(entry, "emissiveGreen"),
                EmissiveBlue = OptionalNumber(entry, "emissiveBlue"),
                EmissiveIntensity = OptionalNumber(entry, "emissiveIntensity"),
                NormalScale = OptionalNumber(entry, "normalScale"),
                OcclusionStrength = OptionalNumber(entry, "occlusionStrength"),
                Ior = OptionalNumber(entry, "ior"),
                SpecularWeight = OptionalNumber(entry, "specularWeight"),
                SpecularRed = OptionalNumber(entry, "specularRed"),
                SpecularGreen = OptionalNumber(entry, "specularGreen"),
                SpecularBlue = OptionalNumber(entry, "specularBlue"),
                Clearcoat = OptionalNumber(entry, "clearcoat"),
                ClearcoatRoughness = OptionalNumber(entry, "clearcoatRoughness"),
                ClearcoatNormalScale = OptionalNumber(entry, "clearcoatNormalScale")
            };
            // Validation runs before insertion, so an out-of-range entry surfaces as
            // ArgumentOutOfRangeException rather than InvalidDataException.
            material.Validate();
            // A repeated index throws instead of replacing the earlier entry.
            if (!materials.TryAdd(material.Index, material)) throw new InvalidDataException("Duplicate material override.");
        }
        return materials.Values.ToImmutableArray();
    }

    /// <summary>
    /// Throws both when the key is absent and when the value is neither a dictionary nor a JSON
    /// object. A JSON null is returned as a Null-kind element, which the converters then reject.
    /// </summary>
    private static object? Field(object? value, string key) =>
        value switch
        {
            IReadOnlyDictionary<string, object?> dictionary when dictionary.TryGetValue(key, out var field) => field,
            JsonElement element when element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var field) => field,
            _ => throw new InvalidDataException($"Missing material field: {key}.")
        };

    /// <summary>
    /// Unlike Field this never throws for a missing key or a non-object entry; an absent key, a
    /// null value or a JSON null all give null.
    /// </summary>
    private static float? OptionalNumber(object? entry, string key)
    {
        var field = entry switch
        {
            IReadOnlyDictionary<string, object?> dictionary when dictionary.TryGetValue(key, out var value) => value,
            JsonElement { ValueKind: JsonValueKind.Object } element when element.TryGetProperty(key, out var value) => value,
            _ => null
        };
        return field is null || field is JsonElement { ValueKind: JsonValueKind.Null } ? null : Number(field);
    }

    /// <summary>
    /// JSON values go through TryGetSingle, and boxed float, double, decimal, int or long are
    /// converted with the invariant culture; strings and any other type throw.
    /// </summary>
    private static float Number(object? value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetSingle(out var number) => number,
        float or double or decimal or int or long => Convert.ToSingle(value, CultureInfo.InvariantCulture),
        _ => throw new InvalidDataException("Invalid material number.")
    };

    /// <summary>
    /// JSON numbers must fit a 32-bit integer with no fraction, so 1.5 fails TryGetInt32. Boxed
    /// doubles are accepted only when finite, whole and in int range, so 3.0 gives 3 and 3.5
    /// throws. Boxed long values are not accepted.
    /// </summary>
    private static int Integer(object? value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetInt32(out var number) => number,
        int number => number,
        double number when double.IsFinite(number) && number is >= int.MinValue and <= int.MaxValue && Math.Truncate(number) == number => (int)number,
        _ => throw new InvalidDataException("Invalid material integer.")
    };

    /// <summary>
    /// Only a real bool or a JSON true or false counts; a JSON string such as "true" throws.
    /// </summary>
    private static bool Boolean(object? value) => value switch
    {
        bool boolean => boolean,
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.False } => false,
        _ => throw new InvalidDataException("Invalid material boolean.")
    };
}
