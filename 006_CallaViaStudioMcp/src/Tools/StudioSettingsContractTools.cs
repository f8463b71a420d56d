/*
 * Offers two offline MCP tools over Studio settings: one describes the fields of a section, the
 * other parses a candidate value without applying it. Both delegate checking to
 * StudioSettingsValueParser and GeneralSettingsContract, and both branch on whether the section is
 * "recording". They build anonymous objects that are serialized with the capability catalog's JSON
 * options. Any ArgumentException, and during validation also a JsonException, becomes the same
 * INVALID_SETTINGS_VALUE error result.
 */
using System.ComponentModel;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Mcp.StudioControl;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Typed, offline native settings schema and side-effect-free value validation; never mutates Studio.</summary>
[McpServerToolType]
public sealed class StudioSettingsContractTools
{
    [McpServerTool(Name = "studio_settings_get_schema", ReadOnly = true, OpenWorld = false), Description("Discover exact native Studio settings fields before editing: five general preferences (language/язык, theme/тема) and recording.outputPath (папка записи/шаблон пути). The recording field changes path and default/literal/template mode together. Both sections remain partial. Read-only, offline; does not apply values or prove filesystem access, durability or capture readiness.")]
    public static CallToolResult Schema(string sectionId = "general")
    {
        try
        {
            // An unknown section is rejected by a thrown ArgumentException before any branch. Any
            // accepted section other than "recording" is described as general, with sectionId
            // forced to "general" in the output.
            StudioSettingsValueParser.ValidateSection(sectionId);
            return sectionId == "recording"
                ? Result(new { sectionId, owningModel = "application", complete = false, fields = new[] { new { id = "outputPath", valueKind = "object", allowedModes = new[] { "default", "literal", "template" }, editShape = "path-and-mode", valueShape = new[] { "path", "mode" }, appliesImmediately = false, defaultValue = new { path = (string?)null, mode = "default" }, maxTextLength = 32768, maxWireBytes = 196864, templatePlaceholders = new[] { "{presentation}", "{date}", "{session}" }, templateSyntax = "In template mode use {{ and }} for literal braces. Literal mode preserves braces.", effectTiming = "futureRecordingPaths", permissionsVerifiedByValidate = false } }, validationShape = "path-and-mode", valueRequirements = "JSON object in valueJson; default requires path:null, literal/template require an absolute path", hostPathValidation = false, omitted = new[] { "recordingCanvas", "encoder", "recordingStartStop" } })
                : Result(new { sectionId = "general", owningModel = "application", complete = false, fields = GeneralSettingsContract.Fields.Select(field => new { id = field.Id, valueKind = field.ValueKind, allowedStrings = field.AllowedStrings, effectTiming = field.EffectTiming, autoSaves = false }), validationShape = "one-field", valueRequirements = "JSON string or boolean in valueJson", omitted = new[] { "recordingCanvas", "otherSettingsSections" } });
        }
        catch (ArgumentException) { return Invalid(); }
    }

    [McpServerTool(Name = "studio_settings_validate", ReadOnly = true, OpenWorld = false), Description("Validate one Studio setting offline without changing anything or opening devices. General fields take exact JSON strings/booleans; recording.outputPath takes a bounded object with exactly path and mode (default/literal/template). Checks portable absolute-path and template syntax; host paths, filesystem permissions, admission and durable save remain unassessed. No coercion, arbitrary setters or reflection.")]
    public static CallToolResult Validate(string sectionId, string fieldId, string valueJson)
    {
        try
        {
            // Recording values are parsed as a path-and-mode object; every other section goes
            // through the general one-field parser.
            if (sectionId == "recording")
            {
                var change = StudioSettingsValueParser.ParseRecordingPath(sectionId, fieldId, valueJson);
                // applied, saved and changed are constant false because this tool writes nothing;
                // only the parsed value is echoed back.
                return Result(new { valid = true, sectionId, fieldId, value = change.Value, applied = false, saved = false, changed = false, hostPathValidation = false, filesystemVerified = false });
            }

            var value = StudioSettingsValueParser.ParseGeneral(sectionId, fieldId, valueJson);
            // The field id comes from the contract entry of the parsed field. The value is the
            // parsed text when present, otherwise the boolean flag boxed as an object.
            return Result(new { valid = true, sectionId = "general", fieldId = GeneralSettingsContract.GetField(value.Field).Id, value = value.Text ?? (object)value.Flag!.Value, applied = false, saved = false, changed = false });
        }
        catch (Exception exception) when (exception is ArgumentException or System.Text.Json.JsonException) { return Invalid(); }
    }

    /// <summary>
    /// Internal, so it can be called from elsewhere in the assembly. It serializes with the
    /// catalog's options and delegates wrapping to MotionAuthoringTools.Result.
    /// </summary>
    internal static CallToolResult Result<T>(T value, bool isError = false) =>
        MotionAuthoringTools.Result(System.Text.Json.JsonSerializer.SerializeToElement(value, StudioCapabilityCatalog.JsonOptions), isError);

    /// <summary>
    /// One fixed error payload serves every rejected schema or validation request, with valid=false
    /// and retryable=false; the exception's own message is not included.
    /// </summary>
    internal static CallToolResult Invalid() => Result(new
    {
        valid = false,
        error = new { code = "INVALID_SETTINGS_VALUE", retryable = false, hint = "Read studio_settings_get_schema. General fields accept exact JSON strings/booleans up to 64 characters. Recording.outputPath accepts exactly path and mode: default requires path:null; literal/template require a bounded absolute path. No coercion or arbitrary fields." }
    }, isError: true);
}
