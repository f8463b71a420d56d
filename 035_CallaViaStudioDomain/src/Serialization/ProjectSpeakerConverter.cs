/*
 * Moves a legacy speaker layout, kept in a project's loose settings keys, onto the scenes
 * themselves. Convert reads those keys through ReadWebSettings and gives the result to every scene
 * whose speaker is not already specified. It then drops the two zone keys from the settings. If
 * any needed key is missing or malformed, the input is returned unchanged.
 */
using System.Text.Json;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>Normalizes the only shipped pre-schema Web speaker shape during project open.</summary>
public static class ProjectSpeakerConverter
{
    public static ProjectDto Convert(ProjectDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var settings = source.Settings?.ExtensionData;
        if (settings is null)
        {
            return source;
        }
        var settingsElement = JsonSerializer.SerializeToElement(settings);
        var speaker = ReadWebSettings(settingsElement);
        // All is true for an empty scene list, so a project with no scenes is returned as is.
        if (speaker is null || source.Scenes.All(scene => scene.SpeakerSpecified))
        {
            return source;
        }
        // A copy is edited so the source dictionary is left intact, and layoutMode stays in the
        // settings.
        var cleanedSettings = new Dictionary<string, JsonElement>(settings, StringComparer.Ordinal);
        cleanedSettings.Remove("speakerZonePosition");
        cleanedSettings.Remove("speakerZoneWidthPct");
        return source with
        {
            Scenes = source.Scenes.Select(scene => scene.SpeakerSpecified
                ? scene
                : scene with { Speaker = speaker }).ToList(),
            Settings = source.Settings! with { ExtensionData = cleanedSettings }
        };
    }

    public static SceneSpeakerSettings? ReadWebSettings(JsonElement settings)
    {
        if (settings.ValueKind != JsonValueKind.Object
            || !settings.TryGetProperty("layoutMode", out var mode)
            || mode.ValueKind != JsonValueKind.String
            || !string.Equals(mode.GetString(), "Speaker", StringComparison.OrdinalIgnoreCase)
            || !settings.TryGetProperty("speakerZonePosition", out var side)
            || side.ValueKind != JsonValueKind.String
            || !settings.TryGetProperty("speakerZoneWidthPct", out var width)
            || width.ValueKind != JsonValueKind.Number
            || !width.TryGetDouble(out var rawWidth)
            || !double.IsFinite(rawWidth))
        {
            return null;
        }
        var normalizedWidth = Math.Clamp(rawWidth, 0.40, 0.70);
        var sideName = side.GetString();
        var left = string.Equals(sideName, "Left", StringComparison.OrdinalIgnoreCase);
        // Any side other than Left puts the zone against the right edge. A raw width of 0.3 on
        // Right clamps to 0.4, giving x = 0.6; a width of 0.9 on Left clamps to 0.7 with x = 0.
        var normalizedX = left ? 0.0 : 1.0 - normalizedWidth;
        return new SceneSpeakerSettings(normalizedX, 0, normalizedWidth, 1);
    }
}
