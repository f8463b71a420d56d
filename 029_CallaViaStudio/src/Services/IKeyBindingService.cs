using Avalonia.Input;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

/// <summary>
/// Provides functionality to manage and trigger key bindings for various application actions.
/// </summary>
public interface IKeyBindingService
{
    /// <summary>
    /// Occurs when any bound action is triggered.
    /// </summary>
    event EventHandler<KeyBindingAction>? ActionTriggered;

    /// <summary>
    /// Occurs when the set of bindings changes.
    /// </summary>
    event EventHandler? BindingsChanged;

    /// <summary>
    /// Registers a new key binding.
    /// </summary>
    /// <param name="binding">The key binding to register.</param>
    void RegisterBinding(CallaVia.Studio.Models.KeyBinding binding);

    /// <summary>
    /// Unregisters a key binding for the specified action.
    /// </summary>
    /// <param name="action">The action whose binding should be removed.</param>
    void UnregisterBinding(KeyBindingAction action);


    /// <summary>
    /// Registers default key bindings for common actions.
    /// </summary>
    void RegisterDefaultBindings();

    /// <summary>
    /// Checks whether the provided key and modifier combination corresponds to the specified action.
    /// </summary>
    /// <param name="action">The action to check.</param>
    /// <param name="key">The key pressed.</param>
    /// <param name="modifiers">Active modifier keys.</param>
    /// <returns>True if the combination matches the action's binding; otherwise false.</returns>
    bool MatchesAction(KeyBindingAction action, Key key, KeyModifiers modifiers);

    /// <summary>
    /// Handles a key press event by checking all bindings and triggering associated actions.
    /// </summary>
    /// <param name="key">The key pressed.</param>
    /// <param name="modifiers">Active modifier keys.</param>
    /// <param name="canExecute">Optional predicate evaluated before raising an action.</param>
    /// <param name="scope">The context owning the key event.</param>
    /// <returns>True if an action was triggered; otherwise false.</returns>
    bool HandleKeyPress(
        Key key,
        KeyModifiers modifiers,
        Predicate<KeyBindingAction>? canExecute = null,
        KeyBindingScope scope = KeyBindingScope.Application);

    /// <summary>
    /// Triggers a specific action directly.
    /// </summary>
    /// <param name="action">The action to trigger.</param>
    /// <param name="canExecute">Optional predicate evaluated before raising the action.</param>
    /// <returns>True if the action was triggered; otherwise false.</returns>
    bool TriggerAction(KeyBindingAction action, Predicate<KeyBindingAction>? canExecute = null);

    /// <summary>
    /// A binding is identified by its action, key and modifiers; this sets the scope only for that
    /// combination.
    /// </summary>
    void SetBindingScope(
        KeyBindingAction action,
        Key key,
        KeyModifiers modifiers,
        KeyBindingScope scope);

    /// <summary>
    /// Handles a mouse button press by checking mouse bindings and triggering associated actions.
    /// </summary>
    /// <param name="mouseButton">The mouse button pressed.</param>
    /// <param name="modifiers">Active modifier keys.</param>
    /// <param name="canExecute">Optional predicate evaluated before raising an action.</param>
    /// <returns>True if an action was triggered; otherwise false.</returns>
    bool HandleMousePress(
        MouseInput mouseButton,
        KeyModifiers modifiers,
        Predicate<KeyBindingAction>? canExecute = null);

    /// <summary>
    /// Gets the binding for a specific action.
    /// </summary>
    /// <param name="action">The action to look up.</param>
    /// <returns>The key binding or null if not found.</returns>
    CallaVia.Studio.Models.KeyBinding? GetBinding(KeyBindingAction action);

    /// <summary>
    /// Gets all registered key bindings.
    /// </summary>
    /// <returns>A collection of all registered bindings.</returns>
    IEnumerable<CallaVia.Studio.Models.KeyBinding> GetAllBindings();

    /// <summary>
    /// Gets all registered key bindings for a specific action.
    /// </summary>
    /// <param name="action">The action to look up.</param>
    /// <returns>A collection of bindings that trigger the action.</returns>
    IEnumerable<CallaVia.Studio.Models.KeyBinding> GetBindingsForAction(KeyBindingAction action);

    /// <summary>
    /// Checks if a key combination is already bound to any action.
    /// </summary>
    /// <param name="key">The key to check.</param>
    /// <param name="modifiers">The modifier keys to check.</param>
    /// <param name="excludeAction">Optional action to exclude from the check.</param>
    /// <returns>True if the key combination is already bound; otherwise false.</returns>
    bool HasConflict(Key key, KeyModifiers modifiers, KeyBindingAction? excludeAction = null);

    /// <summary>
    /// Checks if a mouse input is already bound to any action.
    /// </summary>
    /// <param name="mouseButton">The mouse button to check.</param>
    /// <param name="modifiers">The modifier keys to check.</param>
    /// <param name="excludeAction">Optional action to exclude from the check.</param>
    /// <returns>True if the mouse input is already bound; otherwise false.</returns>
    bool HasMouseConflict(MouseInput mouseButton, KeyModifiers modifiers, KeyBindingAction? excludeAction = null);

    /// <summary>
    /// Updates an existing key binding.
    /// </summary>
    /// <param name="action">The action to update.</param>
    /// <param name="oldKey">The old key to unregister.</param>
    /// <param name="oldModifiers">The old modifier keys to unregister.</param>
    /// <param name="newKey">The new key to register.</param>
    /// <param name="newModifiers">The new modifier keys to register.</param>
    void UpdateBinding(KeyBindingAction action, Key oldKey, KeyModifiers oldModifiers, Key newKey, KeyModifiers newModifiers);

    /// <summary>
    /// Updates an existing mouse binding.
    /// </summary>
    /// <param name="action">The action to update.</param>
    /// <param name="oldButton">The old mouse button to unregister.</param>
    /// <param name="oldModifiers">The old modifier keys to unregister.</param>
    /// <param name="newButton">The new mouse button to register.</param>
    /// <param name="newModifiers">The new modifier keys to register.</param>
    void UpdateMouseBinding(KeyBindingAction action, MouseInput oldButton, KeyModifiers oldModifiers, MouseInput newButton, KeyModifiers newModifiers);

    /// <summary>
    /// Adds a new key binding.
    /// </summary>
    /// <param name="action">The action to bind.</param>
    /// <param name="key">The key to bind.</param>
    /// <param name="modifiers">The modifier keys.</param>
    void AddBinding(KeyBindingAction action, Key key, KeyModifiers modifiers);

    /// <summary>
    /// Adds a new mouse binding.
    /// </summary>
    /// <param name="action">The action to bind.</param>
    /// <param name="mouseButton">The mouse button to bind.</param>
    /// <param name="modifiers">The modifier keys.</param>
    void AddMouseBinding(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers);

    /// <summary>
    /// Removes a key binding.
    /// </summary>
    /// <param name="action">The action to unbind.</param>
    /// <param name="key">The key to unbind.</param>
    /// <param name="modifiers">The modifier keys.</param>
    void RemoveBinding(KeyBindingAction action, Key key, KeyModifiers modifiers);

    /// <summary>
    /// Removes a mouse binding.
    /// </summary>
    /// <param name="action">The action to unbind.</param>
    /// <param name="mouseButton">The mouse button to unbind.</param>
    /// <param name="modifiers">The modifier keys.</param>
    void RemoveMouseBinding(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers);

    /// <summary>
    /// Sets whether a specific binding is enabled.
    /// </summary>
    /// <param name="action">The action to enable or disable.</param>
    /// <param name="key">The key identifying the specific binding.</param>
    /// <param name="modifiers">The modifier keys identifying the specific binding.</param>
    /// <param name="enabled">True to enable the binding; false to disable it.</param>
    void SetBindingEnabled(KeyBindingAction action, Key key, KeyModifiers modifiers, bool enabled);

    /// <summary>
    /// Sets whether a specific mouse binding is enabled.
    /// </summary>
    /// <param name="action">The action to enable or disable.</param>
    /// <param name="mouseButton">The mouse button identifying the specific binding.</param>
    /// <param name="modifiers">The modifier keys identifying the specific binding.</param>
    /// <param name="enabled">True to enable the binding; false to disable it.</param>
    void SetMouseBindingEnabled(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers, bool enabled);

    /// <summary>
    /// Saves the current bindings to a JSON file.
    /// </summary>
    /// <param name="filePath">The path to save the bindings to.</param>
    Task SaveBindingsAsync(string filePath);

    /// <summary>
    /// Loads bindings from a JSON file (fallback method, prefer LoadFromAppSettings).
    /// </summary>
    /// <param name="filePath">The path to load the bindings from.</param>
    Task LoadBindingsAsync(string filePath);

    /// <summary>
    /// Saves bindings to app settings.
    /// </summary>
    /// <param name="settings">The app settings to save to.</param>
    void SaveToAppSettings(AppSettings settings);

    /// <summary>
    /// Loads bindings from app settings.
    /// </summary>
    /// <param name="settings">The app settings to load from.</param>
    void LoadFromAppSettings(AppSettings settings);

    /// <summary>
    /// Resets the key bindings to defaults.
    /// </summary>
    void ResetToDefaults();
}
