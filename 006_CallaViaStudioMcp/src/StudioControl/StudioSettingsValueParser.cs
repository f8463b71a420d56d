/*
 * Validates one settings change, received as a section id, a field id and JSON text, and turns it
 * into a general-settings change or a recording-path change. Both entry points first check the
 * section and field. They then parse through Parse, which caps text length and nesting depth
 * before JsonDocument sees the input. Finally they require the parsed value to have exactly the
 * expected JSON kind.
 */
using System.Text.Json;
using CallaVia.Studio.Core.Settings;

namespace CallaVia.Studio.Mcp.StudioControl;

/// <summary>
/// Strict offline parsing of one settings value from its wire JSON: no coercion, no unknown or
/// repeated fields. Every rejection is an ArgumentException or JsonException.
/// </summary>
public static class StudioSettingsValueParser
{
    private const int MaximumGeneralText = 64;
    private const int MaximumRecordingWireBytes = 196_864;

    public static void ValidateSection(string sectionId)
    {
        if (sectionId is not ("general" or "recording"))
            throw new ArgumentException("Select the general or recording settings section.", nameof(sectionId));
    }

    public static GeneralSettingsChange ParseGeneral(string sectionId, string fieldId, string valueJson)
    {
        if (sectionId != "general") throw new ArgumentException("Select the general settings section.", nameof(sectionId));
        var field = GeneralSettingsContract.GetField(fieldId);
        using var document = Parse(valueJson, MaximumGeneralText * 6 + 2);
        var value = document.RootElement;
        // A string field takes only a JSON string of at most 64 characters, and a boolean field
        // only true or false, so "true" for a boolean or 1 for a string falls to the throwing arm.
        return field.ValueKind switch
        {
            "string" when value.ValueKind == JsonValueKind.String && value.GetString() is { Length: <= MaximumGeneralText } text
                => GeneralSettingsChange.FromText(field.Field, text),
            "boolean" when value.ValueKind is JsonValueKind.True or JsonValueKind.False
                => GeneralSettingsChange.FromBoolean(field.Field, value.GetBoolean()),
            _ => throw new ArgumentException("The value does not match the field's kind.", nameof(valueJson))
        };
    }

    public static RecordingPathChange ParseRecordingPath(string sectionId, string fieldId, string valueJson)
    {
        if (sectionId != "recording" || fieldId != "outputPath")
            throw new ArgumentException("Select recording.outputPath.", nameof(fieldId));
        using var document = Parse(valueJson, MaximumRecordingWireBytes);
        var value = document.RootElement;
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("Supply an object with path and mode.", nameof(valueJson));
        string? path = null, mode = null;
        // Bit 1 marks path and bit 2 marks mode; a repeated name fails its when guard and lands in
        // default, as does any other name. Example: {"path":null,"mode":"x"} ends with seen 3,
        // while {"path":"a"} ends with 1 and is refused below.
        var seen = 0;
        foreach (var property in value.EnumerateObject())
        {
            switch (property.Name)
            {
                case "path" when (seen & 1) == 0 && property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Null:
                    path = property.Value.GetString();
                    seen |= 1;
                    break;
                case "mode" when (seen & 2) == 0 && property.Value.ValueKind == JsonValueKind.String:
                    mode = property.Value.GetString();
                    seen |= 2;
                    break;
                default:
                    throw new ArgumentException("Supply exactly path and mode.", nameof(valueJson));
            }
        }
        if (seen != 3) throw new ArgumentException("Supply exactly path and mode.", nameof(valueJson));
        // mode is non-null here because it was only accepted as a JSON string; path may still be
        // null from an explicit JSON null.
        return RecordingPathChange.Create(path, mode!);
    }

    private static JsonDocument Parse(string valueJson, int maximumLength)
    {
        if (valueJson is null || valueJson.Length > maximumLength)
            throw new ArgumentException("Supply a bounded JSON value.", nameof(valueJson));
        return JsonDocument.Parse(valueJson, new JsonDocumentOptions { MaxDepth = 4 });
    }
}
