/*
 * Holds an immutable camera background choice of one of six kinds and converts it to and from
 * JSON. Each kind is built through a factory that validates its input and leaves the fields the
 * kind does not use at zero or null. Write emits the "kind" string plus at most one field for that
 * kind. Read switches on "kind" and sends each kind through a helper that re-checks the input and
 * calls the same factory. Missing, malformed or invalid JSON becomes an opaque black solid
 * background instead of null, as do the exception types Read catches.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// The attribute makes System.Text.Json use the custom converter below wherever this record is
/// serialized, instead of its default property-by-property handling.
/// </summary>
[JsonConverter(typeof(CameraBackgroundSettingsJsonConverter))]
public sealed record CameraBackgroundSettings
{
    /// <summary>
    /// These strings are the values of the JSON "kind" property, and Read compares them by exact,
    /// case-sensitive match.
    /// </summary>
    public const string TransparentKind = "transparent";
    public const string BlurKind = "blur";
    public const string SolidKind = "solid";
    public const string ManualImageKind = "manualImage";
    public const string ManualMediaKind = "manualMedia";
    public const string PresetImageKind = "presetImage";

    /// <summary>
    /// Private, so every instance comes from a factory below and has already passed that factory's
    /// checks.
    /// </summary>
    private CameraBackgroundSettings(
        string kind,
        byte colorR,
        byte colorG,
        byte colorB,
        byte colorA,
        double blurStrength,
        string? manualImagePath,
        string? presetId,
        string? manualMediaPath = null)
    {
        Kind = kind;
        ColorR = colorR;
        ColorG = colorG;
        ColorB = colorB;
        ColorA = colorA;
        BlurStrength = blurStrength;
        ManualImagePath = manualImagePath;
        ManualMediaPath = manualMediaPath;
        PresetId = presetId;
    }

    public string Kind { get; }

    public byte ColorR { get; }

    public byte ColorG { get; }

    public byte ColorB { get; }

    public byte ColorA { get; }

    public double BlurStrength { get; }

    public string? ManualImagePath { get; }

    public string? ManualMediaPath { get; }

    public string? PresetId { get; }

    /// <summary>
    /// Opaque black (0, 0, 0, 255). Every rejected or unreadable input in the converter falls back
    /// to this value.
    /// </summary>
    public static CameraBackgroundSettings Default => Solid(0, 0, 0, 255);

    public static CameraBackgroundSettings Transparent() => new(
        TransparentKind,
        0,
        0,
        0,
        0,
        0,
        manualImagePath: null,
        presetId: null);

    public static CameraBackgroundSettings Blur(double strength)
    {
        // The IsFinite check is needed because NaN fails both comparisons in the pattern and would
        // otherwise be accepted. Valid strengths run from 0 to 1 inclusive.
        if (!double.IsFinite(strength) || strength is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(strength));

        return new CameraBackgroundSettings(
            BlurKind,
            0,
            0,
            0,
            0,
            strength,
            manualImagePath: null,
            presetId: null);
    }

    public static CameraBackgroundSettings Solid(byte r, byte g, byte b, byte a = 255) => new(
        SolidKind,
        r,
        g,
        b,
        a,
        0,
        manualImagePath: null,
        presetId: null);

    public static CameraBackgroundSettings ManualImage(string absolutePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);
        // Relative and drive-relative paths are rejected. GetFullPath then normalizes what is
        // stored, so "C:\a\..\b.png" is kept as "C:\b.png".
        if (!Path.IsPathFullyQualified(absolutePath))
            throw new ArgumentException("Manual background path must be absolute.", nameof(absolutePath));
        return new CameraBackgroundSettings(
            ManualImageKind,
            0,
            0,
            0,
            0,
            0,
            Path.GetFullPath(absolutePath),
            presetId: null);
    }

    public static CameraBackgroundSettings ManualMedia(string absolutePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);
        if (!Path.IsPathFullyQualified(absolutePath))
            throw new ArgumentException("Manual background path must be absolute.", nameof(absolutePath));
        // Same rules as ManualImage, but the normalized path goes into ManualMediaPath and
        // ManualImagePath stays null.
        return new CameraBackgroundSettings(
            ManualMediaKind,
            0,
            0,
            0,
            0,
            0,
            manualImagePath: null,
            presetId: null,
            manualMediaPath: Path.GetFullPath(absolutePath));
    }

    public static CameraBackgroundSettings PresetImage(string presetId)
    {
        // The ID must be one the catalog knows. The entry itself is not kept; only the ID is
        // stored.
        if (!CameraBackgroundCatalog.TryGet(presetId, out _))
            throw new ArgumentException("Unknown camera background preset.", nameof(presetId));
        return new CameraBackgroundSettings(
            PresetImageKind,
            0,
            0,
            0,
            0,
            0,
            manualImagePath: null,
            presetId);
    }

    internal static bool TryParseColor(string? value, out (byte R, byte G, byte B, byte A) color)
    {
        color = default;
        // The accepted form is "#AARRGGBB", exactly 9 characters: a hash followed by 8 hex digits
        // with alpha first.
        if (value is null || value.Length != 9 || value[0] != '#')
            return false;
        if (!uint.TryParse(
            value.AsSpan(1),
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out var argb))
        {
            return false;
        }

        // The byte casts keep only the low 8 bits of each shift. For "#80FF0000", argb is
        // 0x80FF0000, giving R=0xFF, G=0, B=0 and A=0x80.
        color = ((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        return true;
    }

    internal string ToColorString()
    {
        // Uses the same alpha-first order and two upper-case hex digits per channel, so the result
        // round-trips through TryParseColor. Solid(255, 0, 0) writes "#FFFF0000".
        return FormattableString.Invariant($"#{ColorA:X2}{ColorR:X2}{ColorG:X2}{ColorB:X2}");
    }
}

internal sealed class CameraBackgroundSettingsJsonConverter : JsonConverter<CameraBackgroundSettings>
{
    /// <summary>
    /// With HandleNull set, the serializer calls Read for a JSON null and Write for a null value,
    /// instead of skipping the converter.
    /// </summary>
    public override bool HandleNull => true;

    public override CameraBackgroundSettings Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        try
        {
            if (reader.TokenType == JsonTokenType.Null)
                return CameraBackgroundSettings.Default;
            // ParseValue consumes the whole JSON value, so the reader ends up past it even when
            // the content is later rejected. A converter must leave the reader there.
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("kind", out var kindElement) ||
                kindElement.ValueKind != JsonValueKind.String)
            {
                return CameraBackgroundSettings.Default;
            }
            var kind = kindElement.GetString();

            // Any other kind string, including one that differs only in case, maps to Default.
            return kind switch
            {
                CameraBackgroundSettings.TransparentKind => CameraBackgroundSettings.Transparent(),
                CameraBackgroundSettings.BlurKind => ReadBlur(root),
                CameraBackgroundSettings.SolidKind => ReadSolid(root),
                CameraBackgroundSettings.ManualImageKind => ReadManualImage(root),
                CameraBackgroundSettings.ManualMediaKind => ReadManualMedia(root),
                CameraBackgroundSettings.PresetImageKind => ReadPreset(root),
                _ => CameraBackgroundSettings.Default
            };
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or IOException or NotSupportedException)
        {
            // Bad JSON, an ArgumentException from a factory (ArgumentOutOfRangeException
            // included), and IO or unsupported-path errors all become Default. Any other exception
            // type still propagates to the caller.
            return CameraBackgroundSettings.Default;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        CameraBackgroundSettings value,
        JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("kind", value.Kind);
        // Transparent writes only "kind", because Read rebuilds it without any other field.
        // Blur(0.5) writes {"kind":"blur","blurStrength":0.5}.
        switch (value.Kind)
        {
            case CameraBackgroundSettings.BlurKind:
                writer.WriteNumber("blurStrength", value.BlurStrength);
                break;
            case CameraBackgroundSettings.SolidKind:
                writer.WriteString("color", value.ToColorString());
                break;
            case CameraBackgroundSettings.ManualImageKind:
                writer.WriteString("path", value.ManualImagePath);
                break;
            case CameraBackgroundSettings.ManualMediaKind:
                writer.WriteString("path", value.ManualMediaPath);
                break;
            case CameraBackgroundSettings.PresetImageKind:
                writer.WriteString("presetId", value.PresetId);
                break;
        }
        writer.WriteEndObject();
    }

    private static CameraBackgroundSettings ReadBlur(JsonElement root)
    {
        // Repeats the factory's finite-and-range check, so a missing, non-numeric or out-of-range
        // strength returns Default directly instead of relying on the catch.
        if (!root.TryGetProperty("blurStrength", out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetDouble(out var value) ||
            !double.IsFinite(value) ||
            value is < 0 or > 1)
        {
            return CameraBackgroundSettings.Default;
        }
        return CameraBackgroundSettings.Blur(value);
    }

    private static CameraBackgroundSettings ReadSolid(JsonElement root)
    {
        // A missing or non-string "color" becomes null, which TryParseColor rejects, so the result
        // is Default.
        var colorValue = root.TryGetProperty("color", out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        if (!CameraBackgroundSettings.TryParseColor(colorValue, out var color))
            return CameraBackgroundSettings.Default;
        return CameraBackgroundSettings.Solid(color.R, color.G, color.B, color.A);
    }

    private static CameraBackgroundSettings ReadManualImage(JsonElement root)
    {
        var path = root.TryGetProperty("path", out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        // Mirrors the factory's path checks, so a blank or relative path returns Default directly.
        // A path that passes is normalized by ManualImage.
        return string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            ? CameraBackgroundSettings.Default
            : CameraBackgroundSettings.ManualImage(path);
    }

    private static CameraBackgroundSettings ReadManualMedia(JsonElement root)
    {
        var path = root.TryGetProperty("path", out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        // Same path rules as the manual image case, but a passing path goes to ManualMedia
        // instead.
        return string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            ? CameraBackgroundSettings.Default
            : CameraBackgroundSettings.ManualMedia(path);
    }

    private static CameraBackgroundSettings ReadPreset(JsonElement root)
    {
        var presetId = root.TryGetProperty("presetId", out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        // The catalog lookup runs here first so an unknown ID returns Default. PresetImage then
        // checks the same ID again.
        return presetId is null || !CameraBackgroundCatalog.TryGet(presetId, out _)
            ? CameraBackgroundSettings.Default
            : CameraBackgroundSettings.PresetImage(presetId);
    }
}
