/*
 * Carries the lighting, exposure and tone-mapping values set for a native model view, plus a
 * Shadows flag that sits outside the constructor. Read merges a partial key/value map over the
 * previous settings and then runs Validate, so a value it returns lies within the allowed ranges.
 * A value of the wrong type throws InvalidDataException or ArgumentException while parsing. A
 * value of the right type but out of range throws ArgumentOutOfRangeException from Validate.
 */
namespace CallaVia.Studio.Domain.Model3D;

using System.Globalization;

/// <summary>User-controlled native-model rendering state projected before native render calls.</summary>
public record struct NativeModel3DRenderSettings(
    float EnvironmentIntensity,
    float DirectLightIntensity,
    float EnvironmentRotation,
    float ExposureEv,
    NativeModel3DToneMapping ToneMapping)
{
    /// <summary>
    /// Shadows is not a constructor parameter, so Default leaves it false.
    /// </summary>
    public static NativeModel3DRenderSettings Default => new(
        EnvironmentIntensity: 1f,
        DirectLightIntensity: 1f,
        EnvironmentRotation: 0f,
        ExposureEv: 0f,
        ToneMapping: NativeModel3DToneMapping.None);

    public bool Shadows { get; set; }

    /// <summary>
    /// All limits are inclusive, and NaN or infinity fails. Rotation must lie in [-π, π] and tone
    /// mapping must be ordinal 0 or 1. One exception type and message cover every field.
    /// </summary>
    public void Validate()
    {
        if (!Within(EnvironmentIntensity, 0f, 16f)
            || !Within(DirectLightIntensity, 0f, 16f)
            || !Within(EnvironmentRotation, -MathF.PI, MathF.PI)
            || !Within(ExposureEv, -8f, 8f)
            || (int)ToneMapping is not (0 or 1))
            throw new ArgumentOutOfRangeException(nameof(EnvironmentIntensity), "Invalid native model render settings.");
    }

    static bool Within(float value, float minimum, float maximum) => float.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// A key absent from values keeps the previous setting, so an empty map returns previous after
    /// revalidating it.
    /// </summary>
    internal static NativeModel3DRenderSettings Read(Dictionary<string, object?> values, NativeModel3DRenderSettings previous)
    {
        var helper = new NativeModel3DRenderSettings(
            EnvironmentIntensity: Number(values, "environmentIntensity", previous.EnvironmentIntensity),
            DirectLightIntensity: Number(values, "directLightIntensity", previous.DirectLightIntensity),
            EnvironmentRotation: Number(values, "environmentRotation", previous.EnvironmentRotation),
            ExposureEv: Number(values, "exposureEv", previous.ExposureEv),
            ToneMapping: values.TryGetValue("toneMapping", out var toneMappingRaw)
                ? ReadToneMapping(toneMappingRaw)
                : previous.ToneMapping);
        var shadows = values.TryGetValue("shadows", out var shadowsRaw)
            ? shadowsRaw switch
            {
                bool v => v,
                System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.True } => true,
                System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.False } => false,
                _ => throw new InvalidDataException("Invalid native model shadow flag.")
            }
            : previous.Shadows;
        // The constructor leaves Shadows false, so without this step a map lacking a shadows key
        // would drop the previous flag.
        helper = helper with { Shadows = shadows };
        helper.Validate();
        return helper;
    }

    /// <summary>
    /// A present key with a null value throws. Narrowing can overflow: a double 1e40 becomes
    /// infinity here and is rejected later by Validate.
    /// </summary>
    static float Number(Dictionary<string, object?> values, string key, float previous)
    {
        if (!values.TryGetValue(key, out var raw))
            return previous;
        return raw switch
        {
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Number } json
                when json.TryGetSingle(out var value) => value,
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToSingle(raw, CultureInfo.InvariantCulture),
            _ => throw new InvalidDataException($"Invalid native model rendering number: {key}.")
        };
    }

    /// <summary>
    /// Integral CLR values are compared as decimal, so a long 1 or a ulong 0 is accepted and a 2
    /// throws. A JSON number must read as an int equal to 0 or 1.
    /// </summary>
    static NativeModel3DToneMapping ReadToneMapping(object? raw) =>
        raw is System.Text.Json.JsonElement
            { ValueKind: System.Text.Json.JsonValueKind.Number } element
            && element.TryGetInt32(out var ordinal)
            && ordinal is 0 or 1
                ? (NativeModel3DToneMapping)ordinal
            : raw is byte or sbyte or short or ushort or int or uint or long or ulong or decimal
                ? Convert.ToDecimal(raw, CultureInfo.InvariantCulture) is 0m or 1m
                    ? (NativeModel3DToneMapping)(int)Convert.ToDecimal(raw, CultureInfo.InvariantCulture)
                    : throw new ArgumentException("Unknown native model tone mapping mode.", nameof(raw))
                : raw is double or float
                    ? (NativeModel3DToneMapping)KnownIntegral(raw)
                    : throw new ArgumentException("Unknown native model tone mapping mode.", nameof(raw));

    /// <summary>
    /// A floating value counts only when it equals exactly 0 or 1, so 1.0 maps to ordinal 1 while
    /// 0.5 throws.
    /// </summary>
    static int KnownIntegral(object raw) => raw switch
    {
        double value when value is 0d or 1d => (int)value,
        float value when value is 0f or 1f => (int)value,
        _ => throw new ArgumentException("Unknown native model tone mapping mode.", nameof(raw))
    };
}
