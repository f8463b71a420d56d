/*
 * Builds one teleprompter script for a project from older placements. Existing project-level
 * TeleprompterText wins. Otherwise each scene contributes its own text and then its teleprompter
 * elements' text, and pinned elements come last. All non-empty pieces are joined with a blank
 * line.
 */
using System.Text.Json;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>Normalizes legacy teleprompter placements without blocking project open.</summary>
public static class ProjectTeleprompterConverter
{
    public static string? Convert(ProjectDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // A non-null value is returned as is, even an empty string, and the legacy sources are not
        // read.
        if (dto.TeleprompterText is not null)
        {
            return dto.TeleprompterText;
        }

        var fragments = new List<string>();
        foreach (var scene in dto.Scenes)
        {
            AddText(fragments, ReadLegacySceneText(scene));
            AddLegacyElementTexts(fragments, scene.Elements);
        }
        AddLegacyElementTexts(fragments, dto.PinnedElements);
        // A scene "Hello", one of its elements "World" and a pinned element "Pin" yield
        // "Hello\n\nWorld\n\nPin". With no pieces the result is an empty string, not null.
        return string.Join("\n\n", fragments);
    }

    internal static string? ReadLegacySceneText(SceneDto scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (scene.TeleprompterText is not null)
        {
            return scene.TeleprompterText;
        }
        // Falls back to a prompterText property that is either a plain string or a string-kind
        // JsonElement; any other value gives null.
        return scene.Properties is not null
            && scene.Properties.TryGetValue("prompterText", out var value)
            && (value as string ?? (value is JsonElement { ValueKind: JsonValueKind.String } element
                ? element.GetString()
                : null)) is { } text
            ? text
            : null;
    }

    public static string ConvertLegacyScenes(IEnumerable<Scene> scenes)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        var fragments = new List<string>();
        foreach (var scene in scenes)
        {
            AddText(fragments, scene.Metadata.TeleprompterText);
        }
        return string.Join("\n\n", fragments);
    }

    private static void AddLegacyElementTexts(
        List<string> fragments,
        IEnumerable<SceneElementDto>? elements)
    {
        if (elements is null)
        {
            return;
        }
        foreach (var element in elements)
        {
            // The type match is case-sensitive, and non-string text values are included through
            // ToString.
            if (string.Equals(element.Type, "teleprompter", StringComparison.Ordinal)
                && element.Properties is not null
                && element.Properties.TryGetValue("text", out var value)
                && value is not null)
            {
                AddText(fragments, value.ToString());
            }
        }
    }

    private static void AddText(List<string> fragments, string? text)
    {
        // Whitespace-only text is kept; only null and empty strings are skipped.
        if (!string.IsNullOrEmpty(text))
        {
            fragments.Add(text);
        }
    }
}
