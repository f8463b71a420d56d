using Avalonia.Input;

namespace CallaVia.Studio.Models;

/// <summary>
/// Defines a single key or mouse binding mapping a user shortcut to an application action.
/// </summary>
public class KeyBinding : IEquatable<KeyBinding>
{
    /// <summary>Gets or sets the application action triggered by this shortcut.</summary>
    public KeyBindingAction Action { get; set; }

    /// <summary>Gets or sets whether this binding listens for keyboard keys or mouse buttons.</summary>
    public InputType InputType { get; set; }

    // Keyboard bindings
    /// <summary>Gets or sets the keyboard key for keyboard bindings.</summary>
    public Key Key { get; set; }

    // Mouse bindings
    /// <summary>Gets or sets the mouse button for mouse bindings.</summary>
    public MouseInput MouseButton { get; set; }

    // Common properties
    /// <summary>Gets or sets the optional keyboard modifiers required for activation.</summary>
    public KeyModifiers Modifiers { get; set; }

    /// <summary>Gets or sets the UI label for this binding.</summary>
    public string DisplayName { get; set; }

    /// <summary>Gets or sets whether this binding is currently active.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Gets or sets an additional descriptive note.</summary>
    public string Description { get; set; }

    /// <summary>Gets or sets the contexts where this shortcut is active.</summary>
    public KeyBindingScope Scope { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyBinding"/> class.
    /// </summary>
    public KeyBinding()
    {
        // Empty strings keep DisplayName and Description non-null for bindings built without an
        // action.
        DisplayName = "";
        Description = "";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyBinding"/> class for a keyboard action.
    /// </summary>
    /// <param name="action">The application action to trigger.</param>
    /// <param name="key">The keyboard key to listen for.</param>
    /// <param name="modifiers">Optional modifiers that must be held together with the key.</param>
    public KeyBinding(KeyBindingAction action, Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        Action = action;
        InputType = InputType.Keyboard;
        Key = key;
        // Clearing the unused input field keeps the mouse fields out of keyboard comparisons and
        // display.
        MouseButton = MouseInput.None;
        Modifiers = modifiers;
        DisplayName = GetDefaultDisplayName(action);
        Description = GetDefaultDescription(action);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyBinding"/> class for a mouse action.
    /// </summary>
    /// <param name="action">The application action to trigger.</param>
    /// <param name="mouseButton">The mouse button to listen for.</param>
    /// <param name="modifiers">Optional modifiers that must be held together with the button.</param>
    public KeyBinding(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers = KeyModifiers.None)
    {
        Action = action;
        InputType = InputType.Mouse;
        // Key.None also makes Matches reject this binding even if InputType is later switched to
        // Keyboard.
        Key = Key.None;
        MouseButton = mouseButton;
        Modifiers = modifiers;
        DisplayName = GetDefaultDisplayName(action);
        Description = GetDefaultDescription(action);
    }

    /// <summary>
    /// Gets a human-readable string representation of the key combination.
    /// Used for UI display.
    /// </summary>
    /// <returns>A formatted shortcut string such as "Ctrl+Win+A" or "Mouse Back".</returns>
    public string GetKeyCombo()
    {
        string combo = "";
        // Modifier order in the label is fixed as Ctrl, Alt, Shift, then Meta, whatever order they
        // were pressed in.
        if (Modifiers.HasFlag(KeyModifiers.Control)) combo += "Ctrl+";
        if (Modifiers.HasFlag(KeyModifiers.Alt)) combo += "Alt+";
        if (Modifiers.HasFlag(KeyModifiers.Shift)) combo += "Shift+";
        // Meta is shown as Cmd on macOS and Win elsewhere; the stored flag is the same on both.
        if (Modifiers.HasFlag(KeyModifiers.Meta)) combo += OperatingSystem.IsMacOS() ? "Cmd+" : "Win+";

        // Any InputType other than Mouse is rendered through the key name.
        if (InputType == InputType.Mouse)
            combo += GetMouseButtonDisplayName(MouseButton);
        else
            combo += Key.ToString();

        return combo;
    }

    /// <summary>
    /// Buttons not listed here, including MouseInput.None, display as "None".
    /// </summary>
    private static string GetMouseButtonDisplayName(MouseInput button) => button switch
    {
        MouseInput.XButton1 => "Mouse Back",
        MouseInput.XButton2 => "Mouse Forward",
        MouseInput.MiddleButton => "Mouse Middle",
        _ => "None"
    };

    /// <summary>
    /// Checks if this binding is active for the given keyboard input combination.
    /// </summary>
    /// <param name="key">The key pressed by the user.</param>
    /// <param name="modifiers">The active keyboard modifiers pressed by the user.</param>
    /// <returns>True if the binding is active, enabled, and matches the input.</returns>
    public bool Matches(Key key, KeyModifiers modifiers) =>
        IsEnabled && InputType == InputType.Keyboard && Key != Key.None && Key == key && Modifiers == modifiers;

    /// <summary>
    /// Checks if this binding is active for the given mouse input combination.
    /// </summary>
    /// <param name="mouseButton">The mouse button pressed by the user.</param>
    /// <param name="modifiers">The active keyboard modifiers pressed by the user.</param>
    /// <returns>True if the binding is active, enabled, and matches the input.</returns>
    public bool MatchesMouse(MouseInput mouseButton, KeyModifiers modifiers) =>
        IsEnabled && InputType == InputType.Mouse && MouseButton == mouseButton && Modifiers == modifiers;

    /// <summary>
    /// Determines whether the specified <see cref="KeyBinding"/> is equal to the current one.
    /// </summary>
    /// <param name="other">The binding to compare against.</param>
    /// <returns>True if input types, modifiers, and keys/buttons match.</returns>
    public bool Equals(KeyBinding? other)
    {
        // Equality ignores Action, IsEnabled, DisplayName and Scope, so two bindings for different
        // actions on the same input compare equal; this is what lets a set detect shortcut
        // conflicts.
        if (other == null) return false;
        if (InputType != other.InputType) return false;
        if (Modifiers != other.Modifiers) return false;
        // Only the field for the active input type is compared, so a stale Key on a mouse binding
        // does not affect equality.
        return InputType == InputType.Mouse ? MouseButton == other.MouseButton : Key == other.Key;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as KeyBinding);

    /// <inheritdoc />
    public override int GetHashCode() =>
        InputType == InputType.Mouse
            ? HashCode.Combine(InputType, MouseButton, Modifiers)
            : HashCode.Combine(InputType, Key, Modifiers);

    /// <summary>
    /// Unlisted actions fall back to the enum member name, so a new action still gets a non-empty
    /// label.
    /// </summary>
    private static string GetDefaultDisplayName(KeyBindingAction action) => action switch
    {
        KeyBindingAction.NextSlide => "Следующий слайд",
        KeyBindingAction.PreviousSlide => "Предыдущий слайд",
        KeyBindingAction.StartStopRecording => "Начать/Остановить запись",
        KeyBindingAction.ToggleStudioMode => "Режим студии",
        KeyBindingAction.ToggleTeleprompter => "Окно суфлёра",
        KeyBindingAction.ToggleTeleprompterPlayback => "Пуск/пауза суфлёра",
        KeyBindingAction.ExitStudioMode => "Выйти из режима студии",
        _ => action.ToString()
    };

    /// <summary>
    /// Unlisted actions get an empty description rather than the enum name.
    /// </summary>
    private static string GetDefaultDescription(KeyBindingAction action) => action switch
    {
        KeyBindingAction.NextSlide => "Перейти на следующий слайд",
        KeyBindingAction.PreviousSlide => "Перейти на предыдущий слайд",
        KeyBindingAction.StartStopRecording => "Переключить запись",
        KeyBindingAction.ToggleStudioMode => "Переключить режим студии (весь экран)",
        KeyBindingAction.ToggleTeleprompter => "Открыть или закрыть отдельное окно суфлёра",
        KeyBindingAction.ToggleTeleprompterPlayback => "Запустить или приостановить прокрутку суфлёра без открытия окна",
        KeyBindingAction.ExitStudioMode => "Закрыть верхний слой Studio Mode или выйти из него",
        _ => ""
    };
}
