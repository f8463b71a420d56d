/*
 * Defines JSON shapes for persisted settings. Keybindings are stored as strings for action, input
 * type, key or mouse button, modifiers and scope. Teleprompter display options carry defaults that
 * apply when a property is absent. KeyBindingDto's constructor flattens a model binding with
 * ToString, and ToKeyBinding parses those strings back, returning null rather than throwing when a
 * required value does not parse.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Input;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

/// <summary>
/// Serializable keybinding entry using string representations of key/mouse button and modifiers.
/// </summary>
public class KeyBindingDto
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = "";

    /// <summary>
    /// Defaults to keyboard, so an entry written without inputType still loads as a key binding.
    /// </summary>
    [JsonPropertyName("inputType")]
    public string InputType { get; set; } = nameof(Models.InputType.Keyboard);

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("mouseButton")]
    public string MouseButton { get; set; } = nameof(MouseInput.None);

    /// <summary>
    /// Parsed with Enum.TryParse, which accepts combined flags written as comma-separated names,
    /// the form ToString produces for a KeyModifiers combination.
    /// </summary>
    [JsonPropertyName("modifiers")]
    public string Modifiers { get; set; } = "None";

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    [JsonPropertyName("scope")]
    public string Scope { get; set; } = nameof(KeyBindingScope.Application);

    public KeyBindingDto() { }

    public KeyBindingDto(CallaVia.Studio.Models.KeyBinding binding)
    {
        Action = binding.Action.ToString();
        InputType = binding.InputType.ToString();
        Key = binding.Key.ToString();
        MouseButton = binding.MouseButton.ToString();
        Modifiers = binding.Modifiers.ToString();
        IsEnabled = binding.IsEnabled;
        Scope = binding.Scope.ToString();
    }

    public CallaVia.Studio.Models.KeyBinding? ToKeyBinding()
    {
        // Rejects the entry when the scope is not a defined member (TryParse alone accepts any
        // numeric string), when the action is unknown or is ToggleTeleprompter, or when the
        // modifiers do not parse.
        if (!Enum.TryParse<KeyBindingScope>(Scope, out var scope)
            || !Enum.IsDefined(scope)
            || !Enum.TryParse<KeyBindingAction>(Action, out var action)
            || action == KeyBindingAction.ToggleTeleprompter
            || !Enum.TryParse<KeyModifiers>(Modifiers, out var modifiers))
        {
            return null;
        }

        var inputType = Models.InputType.Keyboard;
        // When parsing fails, TryParse sets inputType to the enum's zero value, which is not
        // necessarily Keyboard. An empty string skips parsing and keeps Keyboard.
        if (!string.IsNullOrEmpty(InputType))
            Enum.TryParse(InputType, out inputType);

        // Mouse bindings ignore Key, and every other input type falls through to parsing Key.
        if (inputType == Models.InputType.Mouse)
        {
            return Enum.TryParse<MouseInput>(MouseButton, out var mouseButton)
                ? new CallaVia.Studio.Models.KeyBinding(action, mouseButton, modifiers)
                {
                    IsEnabled = IsEnabled,
                    Scope = scope,
                }
                : null;
        }

        // A Key string that does not parse yields null, so the entry is dropped.
        return Enum.TryParse<Key>(Key, out var key)
            ? new CallaVia.Studio.Models.KeyBinding(action, key, modifiers)
            {
                IsEnabled = IsEnabled,
                Scope = scope,
            }
            : null;
    }
}

/// <summary>
/// Serializable teleprompter settings for persistence.
/// </summary>
public class TeleprompterSettingsDto
{
    [JsonPropertyName("projectionEnabled")]
    public bool ProjectionEnabled { get; set; } = true;

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("fontSize")]
    public double FontSize { get; set; } = 48;

    [JsonPropertyName("fontFamily")]
    public string FontFamily { get; set; } = "Arial";

    [JsonPropertyName("fontWeight")]
    public int FontWeight { get; set; } = 400; // 400 = Normal, 700 = Bold

    [JsonPropertyName("isItalic")]
    public bool IsItalic { get; set; }

    [JsonPropertyName("isUnderlined")]
    public bool IsUnderlined { get; set; }

    [JsonPropertyName("textColor")]
    public string TextColor { get; set; } = "#FFFFFFFF";

    [JsonPropertyName("backgroundColor")]
    public string BackgroundColor { get; set; } = "#40000000";

    [JsonPropertyName("scrollSpeed")]
    public double ScrollSpeed { get; set; } = 1.0;

    [JsonPropertyName("backgroundOpacity")]
    public double BackgroundOpacity { get; set; } = 1.0;

    [JsonPropertyName("textAlignment")]
    public int TextAlignment { get; set; } = 1;

    [JsonPropertyName("lineHeight")]
    public double LineHeight { get; set; } = 1.5;

    [JsonPropertyName("isMirrored")]
    public bool IsMirrored { get; set; }

    [JsonPropertyName("horizontalPadding")]
    public double HorizontalPadding { get; set; } = 40;

    /// <summary>
    /// Omitted from written JSON while null, and it stays null when read from JSON that lacks it.
    /// </summary>
    [JsonPropertyName("horizontalPaddingPercent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HorizontalPaddingPercent { get; set; }

    public TeleprompterSettingsDto() { }
}
