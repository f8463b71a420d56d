using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

/// <summary>
/// Centralised keyboard and mouse shortcut service. Manages bindings, dispatches
/// <see cref="ActionTriggered"/>, and persists bindings to the application settings and to JSON profile
/// files. Studio Mode bindings that share a chord with another enabled binding are shadowed by it, and
/// Global-scope chords take precedence over Application-scope dispatch.
/// </summary>
public class KeyBindingService : IKeyBindingService
{
    /// <summary>
    /// Every read and write of the list goes through _lock. Events are always raised after the lock
    /// is released, so handlers never run while the list is held.
    /// </summary>
    private readonly List<CallaVia.Studio.Models.KeyBinding> _bindings = [];
    private readonly Lock _lock = new();

    /// <summary>Fires when a key or mouse binding triggers an action.</summary>
    public event EventHandler<KeyBindingAction>? ActionTriggered;

    /// <summary>Fires when the bindings list is modified.</summary>
    public event EventHandler? BindingsChanged;

    /// <summary>
    /// The service starts with the default set. LoadFromAppSettings with a null KeyBindings list
    /// keeps these defaults.
    /// </summary>
    public KeyBindingService()
    {
        RegisterDefaultBindings();
    }

    #region Binding Management

    /// <summary>Registers a new key binding. The teleprompter toggle cannot be registered.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="binding"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The binding targets the teleprompter toggle.</exception>
    public void RegisterBinding(CallaVia.Studio.Models.KeyBinding binding)
    {
        // The teleprompter toggle is rejected on every path that adds a binding (register, add,
        // import, migration placeholders), so it can never be dispatched from a chord.
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.Action == KeyBindingAction.ToggleTeleprompter)
        {
            throw new ArgumentOutOfRangeException(nameof(binding));
        }

        lock (_lock)
        {
            // Duplicates are not filtered here, unlike AddBinding. The same chord can end up
            // registered twice, and list order then decides which one dispatches.
            _bindings.Add(binding);
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Removes all bindings for a given action.</summary>
    public void UnregisterBinding(KeyBindingAction action)
    {
        lock (_lock)
        {
            _bindings.RemoveAll(b => b.Action == action);
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Resets all bindings to application defaults.</summary>
    public void RegisterDefaultBindings()
    {
        lock (_lock)
        {
            // Clearing first makes this a full reset. Custom, imported and loaded bindings are all
            // discarded, not merged.
            _bindings.Clear();

            // Navigation
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.NextSlide, Key.Right));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.PreviousSlide, Key.Left));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.NextSlide, Key.PageDown));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.PreviousSlide, Key.PageUp));

            // Recording
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.StartStopRecording, Key.R, KeyModifiers.Control));

            // Studio Mode
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ToggleStudioMode, Key.F1));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ToggleStudioMode, Key.F5, KeyModifiers.Shift));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ToggleStudioMode, Key.Enter,
                KeyModifiers.Alt));
            // Studio Mode bindings are subject to shadowing. If an enabled binding for another
            // action is equal to one of these, the Studio binding is skipped at dispatch and in
            // conflict checks.
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ExitStudioMode, Key.Escape));

            // Teleprompter
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ToggleTeleprompterPlayback, Key.F2, KeyModifiers.Shift));

            // Drawing tools
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectSelectionTool, Key.V));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectInteractTool, Key.H));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectEraserTool, Key.E));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectDrawingTool, Key.D));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectLineTool, Key.L));
            // Plain R and Ctrl+R (Cmd+R on macOS) are different chords, so the rectangle tool and
            // recording do not collide.
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SelectRectangleTool, Key.R));

            // Thickness
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.DecreaseThickness, Key.OemOpenBrackets));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.IncreaseThickness, Key.OemCloseBrackets));

            // Projection
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ToggleProjection, Key.F5));

            // Settings (Ctrl+Comma is the customary "preferences" shortcut).
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.OpenSettings, Key.OemComma, KeyModifiers.Control));

            // File operations
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.NewPresentation, Key.N, KeyModifiers.Control));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.OpenPresentation, Key.O, KeyModifiers.Control));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.ClosePresentation, Key.W, KeyModifiers.Control));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SavePresentation, Key.S, KeyModifiers.Control));
            _bindings.Add(new CallaVia.Studio.Models.KeyBinding(KeyBindingAction.SavePresentationAs, Key.S,
                KeyModifiers.Control | KeyModifiers.Shift));

            // macOS uses Cmd instead of Ctrl: swap Control for Meta on every Control binding.
            if (OperatingSystem.IsMacOS())
            {
                // This mutates the bindings just added, so it must run after every default is in
                // the list. It runs only here, not when loading or importing, because stored
                // chords already carry the platform modifier. For example, Control|Shift on SaveAs
                // becomes Meta|Shift.
                foreach (CallaVia.Studio.Models.KeyBinding binding in _bindings)
                {
                    if (binding.Modifiers.HasFlag(KeyModifiers.Control))
                    {
                        // Only Control is replaced. Other flags, such as Shift, are kept as they
                        // are.
                        KeyModifiers macModifiers = (binding.Modifiers & ~KeyModifiers.Control) | KeyModifiers.Meta;
                        binding.Modifiers = macModifiers;
                    }
                }
            }
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks whether a key press matches any registered binding in the given scope and triggers the action.
    /// </summary>
    /// <param name="key">The pressed key.</param>
    /// <param name="modifiers">The current keyboard modifiers.</param>
    /// <param name="canExecute">Optional predicate; if provided, returns false when it returns false.</param>
    /// <param name="scope">The scope whose bindings are matched.</param>
    public bool HandleKeyPress(Key key, KeyModifiers modifiers, Predicate<KeyBindingAction>? canExecute = null,
        KeyBindingScope scope = KeyBindingScope.Application)
    {
        // The action is picked under the lock but triggered outside it. This way ActionTriggered
        // handlers run without the list locked and can call back into the service.
        KeyBindingAction? action = null;
        lock (_lock)
        {
            // A chord reserved by a Global binding is never dispatched as an Application binding.
            if (scope == KeyBindingScope.Application && IsGlobalChordReserved(key, modifiers))
            {
                return false;
            }

            // The first matching binding in list order wins. Later bindings on the same chord and
            // scope never fire.
            foreach (CallaVia.Studio.Models.KeyBinding binding in _bindings)
            {
                if (binding.Scope == scope && binding.Matches(key, modifiers) && !IsShadowedStudioBinding(binding))
                {
                    action = binding.Action;
                    break;
                }
            }
        }

        // canExecute is only consulted once a binding has matched. A false result from it also
        // makes the call return false.
        return action.HasValue && TriggerAction(action.Value, canExecute);
    }

    /// <summary>
    /// Tests whether a given action's bound key + modifier combo matches the requested key
    /// press in the Application scope.
    /// </summary>
    /// <param name="action">The action to test (e.g. <see cref="KeyBindingAction.ToggleStudioMode"/>).</param>
    /// <param name="key">The key that was just pressed.</param>
    /// <param name="modifiers">The current keyboard modifiers.</param>
    public bool MatchesAction(KeyBindingAction action, Key key, KeyModifiers modifiers)
    {
        lock (_lock)
        {
            foreach (var b in _bindings)
            {
                // This only answers whether the action is bound to the chord. It neither consults
                // canExecute nor raises ActionTriggered, but it applies the same Global
                // reservation and Studio shadowing rules as HandleKeyPress.
                if (b.Scope == KeyBindingScope.Application
                    && !IsGlobalChordReserved(key, modifiers)
                    && b.Action == action && b.Matches(key, modifiers) && !IsShadowedStudioBinding(b))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Triggers a specific action without key/modifier matching. Gated by the optional
    /// predicate — useful for input that doesn't have a key/modifier identity.
    /// </summary>
    public bool TriggerAction(KeyBindingAction action,
                              Predicate<KeyBindingAction>? canExecute = null)
    {
        // The teleprompter toggle is not a runtime action.
        if (!Enum.IsDefined(action) || action == KeyBindingAction.ToggleTeleprompter
            || (canExecute is not null && !canExecute(action)))
        {
            return false;
        }

        ActionTriggered?.Invoke(this, action);
        return true;
    }

    /// <summary>
    /// Sets the scope of the matching keyboard bindings.
    /// </summary>
    /// <param name="action">Binding action to update.</param>
    /// <param name="key">Current key.</param>
    /// <param name="modifiers">Current modifiers.</param>
    /// <param name="scope">The new scope.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="scope"/> is outside the enum.</exception>
    public void SetBindingScope(
        KeyBindingAction action,
        Key key,
        KeyModifiers modifiers,
        KeyBindingScope scope)
    {
        // An undefined scope would make a binding match no dispatch path, so it is rejected before
        // anything changes.
        if (!Enum.IsDefined(scope))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }

        lock (_lock)
        {
            // Every keyboard binding with this exact action, key and modifiers is updated, not
            // just the first. Modifiers must match exactly, so on macOS the stored chord uses Meta
            // rather than Control.
            foreach (CallaVia.Studio.Models.KeyBinding binding in _bindings
                .Where(binding =>
                    binding.Action == action
                    && binding.InputType == InputType.Keyboard
                    && binding.Key == key
                    && binding.Modifiers == modifiers))
            {
                binding.Scope = scope;
            }
        }

        // The event fires even when no binding matched.
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only ToggleStudioMode and ExitStudioMode can be shadowed. The comparison uses
    /// KeyBinding.Equals against enabled bindings of any other action, so a disabled competitor
    /// never shadows.
    /// </summary>
    private bool IsShadowedStudioBinding(CallaVia.Studio.Models.KeyBinding binding)
    {
        if (binding.Action is not (KeyBindingAction.ToggleStudioMode
            or KeyBindingAction.ExitStudioMode))
        {
            return false;
        }

        // This scans the whole list on each call. The callers run it once per candidate binding,
        // so dispatch cost grows with the square of the list size.
        foreach (CallaVia.Studio.Models.KeyBinding other in _bindings)
        {
            if (other.IsEnabled
                && other.Action is not (KeyBindingAction.ToggleStudioMode
                    or KeyBindingAction.ExitStudioMode)
                && binding.Equals(other))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The caller must already hold _lock. This method reads _bindings without taking it.
    /// </summary>
    private bool IsGlobalChordReserved(Key key, KeyModifiers modifiers)
    {
        // A shadowed Studio binding in Global scope does not reserve its chord. In that case the
        // shadowing binding is free to dispatch in Application scope.
        return _bindings.Any(binding =>
            binding.Scope == KeyBindingScope.Global
            && binding.Matches(key, modifiers)
            && !IsShadowedStudioBinding(binding));
    }

    #endregion

    #region Query

    /// <summary>Returns the binding for a specific action, or null.</summary>
    /// <param name="action">The action to query.</param>
    public CallaVia.Studio.Models.KeyBinding? GetBinding(KeyBindingAction action)
    {
        lock (_lock)
        {
            // Only the first binding is returned when an action has several. With the defaults,
            // NextSlide yields the Right arrow binding, not PageDown.
            return _bindings.FirstOrDefault(b => b.Action == action);
        }
    }

    /// <summary>Returns a snapshot of all current bindings (for Settings UI).</summary>
    public IEnumerable<CallaVia.Studio.Models.KeyBinding> GetAllBindings()
    {
        lock (_lock)
        {
            // The list is copied, but the KeyBinding objects are shared. Changing one of them
            // alters the live binding without taking the lock or raising BindingsChanged.
            return _bindings.ToList();
        }
    }

    /// <summary>Returns all bindings for a specific action (for Settings UI).</summary>
    /// <param name="action">The action to filter by.</param>
    public IEnumerable<CallaVia.Studio.Models.KeyBinding> GetBindingsForAction(KeyBindingAction action)
    {
        lock (_lock)
        {
            return _bindings.Where(b => b.Action == action).ToList();
        }
    }

    /// <summary>Checks if a key+modifier combo conflicts with an existing binding.</summary>
    /// <param name="key">The key to check.</param>
    /// <param name="modifiers">The modifiers to check.</param>
    /// <param name="excludeAction">Optional action to exclude from conflict check (e.g. when editing).</param>
    public bool HasConflict(Key key, KeyModifiers modifiers, KeyBindingAction? excludeAction = null)
    {
        // Key.None marks a placeholder for an unassigned action, so it never counts as a conflict,
        // however many actions share it.
        if (key == Key.None)
        {
            return false;
        }

        lock (_lock)
        {
            return _bindings.Any(b =>
                b.IsEnabled
                && b.Action != excludeAction
                && b.InputType == InputType.Keyboard
                && b.Key == key
                && b.Modifiers == modifiers
                && !IsShadowedStudioBinding(b));
        }
    }

    /// <summary>Checks if a mouse button + modifier combo conflicts with an existing binding.</summary>
    /// <param name="mouseButton">The mouse button to check.</param>
    /// <param name="modifiers">The modifiers to check.</param>
    /// <param name="excludeAction">Optional action to exclude from conflict check (e.g. when editing).</param>
    public bool HasMouseConflict(MouseInput mouseButton, KeyModifiers modifiers, KeyBindingAction? excludeAction = null)
    {
        lock (_lock)
        {
            return _bindings.Any(b =>
                b.IsEnabled
                && b.Action != excludeAction
                && b.InputType == InputType.Mouse
                && b.MouseButton == mouseButton
                && b.Modifiers == modifiers
                && !IsShadowedStudioBinding(b));
        }
    }

    #endregion

    #region Mouse Input

    /// <summary>
    /// Checks whether a mouse button press matches any registered binding and triggers the action.
    /// </summary>
    /// <param name="mouseButton">The pressed mouse button.</param>
    /// <param name="modifiers">The current keyboard modifiers.</param>
    /// <param name="canExecute">Optional predicate; if provided, returns false when it returns false.</param>
    public bool HandleMousePress(MouseInput mouseButton, KeyModifiers modifiers, Predicate<KeyBindingAction>? canExecute = null)
    {
        KeyBindingAction? action = null;
        lock (_lock)
        {
            // Mouse dispatch only considers Application-scope bindings and performs no Global
            // reservation check.
            foreach (CallaVia.Studio.Models.KeyBinding binding in _bindings)
            {
                if (binding.Scope == KeyBindingScope.Application
                    && binding.MatchesMouse(mouseButton, modifiers)
                    && !IsShadowedStudioBinding(binding))
                {
                    action = binding.Action;
                    break;
                }
            }
        }

        return action.HasValue && TriggerAction(action.Value, canExecute);
    }

    #endregion

    #region Settings UI Support

    /// <summary>
    /// Updates an existing keyboard binding by replacing its key and modifiers (for Settings UI editing).
    /// </summary>
    /// <param name="action">The action to update.</param>
    /// <param name="oldKey">The current key binding.</param>
    /// <param name="oldModifiers">The current modifiers.</param>
    /// <param name="newKey">The new key.</param>
    /// <param name="newModifiers">The new modifiers.</param>
    public void UpdateBinding(KeyBindingAction action, Key oldKey, KeyModifiers oldModifiers, Key newKey, KeyModifiers newModifiers)
    {
        bool changed = false;
        lock (_lock)
        {
            // Only the first exact match is changed. If duplicates exist, the others keep the old
            // chord. The new chord is not checked against HasConflict here.
            CallaVia.Studio.Models.KeyBinding? binding = _bindings.FirstOrDefault(b =>
                b.Action == action
                && b.InputType == InputType.Keyboard
                && b.Key == oldKey
                && b.Modifiers == oldModifiers);
            if (binding is not null)
            {
                binding.Key = newKey;
                binding.Modifiers = newModifiers;
                changed = true;
            }
        }

        // BindingsChanged fires only when a binding was actually edited. The mouse variant below
        // fires it unconditionally.
        if (changed)
        {
            BindingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Updates an existing mouse binding by replacing its button and modifiers (for Settings UI editing).
    /// </summary>
    /// <param name="action">The action to update.</param>
    /// <param name="oldButton">The current mouse button binding.</param>
    /// <param name="oldModifiers">The current modifiers.</param>
    /// <param name="newButton">The new mouse button.</param>
    /// <param name="newModifiers">The new modifiers.</param>
    public void UpdateMouseBinding(KeyBindingAction action, MouseInput oldButton, KeyModifiers oldModifiers, MouseInput newButton, KeyModifiers newModifiers)
    {
        lock (_lock)
        {
            CallaVia.Studio.Models.KeyBinding? binding = _bindings.FirstOrDefault(b =>
                b.Action == action
                && b.InputType == InputType.Mouse
                && b.MouseButton == oldButton
                && b.Modifiers == oldModifiers);
            if (binding is not null)
            {
                binding.MouseButton = newButton;
                binding.Modifiers = newModifiers;
            }
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds a keyboard binding for the specified action (for Settings UI). The teleprompter toggle is not
    /// a runtime action.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Unsupported runtime action.</exception>
    public void AddBinding(KeyBindingAction action, Key key, KeyModifiers modifiers)
    {
        if (action == KeyBindingAction.ToggleTeleprompter)
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        bool changed = false;
        lock (_lock)
        {
            // Don't add duplicate
            if (!_bindings.Any(b =>
                    b.Action == action
                    && b.InputType == InputType.Keyboard
                    && b.Key == key
                    && b.Modifiers == modifiers))
            {
                _bindings.Add(new CallaVia.Studio.Models.KeyBinding(action, key, modifiers));
                changed = true;
            }
        }

        if (changed)
        {
            BindingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Adds a mouse binding for the specified action (for Settings UI). The teleprompter toggle is not
    /// a runtime action.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Unsupported runtime action.</exception>
    public void AddMouseBinding(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers)
    {
        if (action == KeyBindingAction.ToggleTeleprompter)
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        bool changed = false;
        lock (_lock)
        {
            // Don't add duplicate
            if (!_bindings.Any(b =>
                    b.Action == action
                    && b.InputType == InputType.Mouse
                    && b.MouseButton == mouseButton
                    && b.Modifiers == modifiers))
            {
                _bindings.Add(new CallaVia.Studio.Models.KeyBinding(action, mouseButton, modifiers));
                changed = true;
            }
        }

        if (changed)
        {
            BindingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Removes a specific key binding (for Settings UI).
    /// </summary>
    /// <param name="action">The action.</param>
    /// <param name="key">The key binding to remove.</param>
    /// <param name="modifiers">The modifiers.</param>
    public void RemoveBinding(KeyBindingAction action, Key key, KeyModifiers modifiers)
    {
        lock (_lock)
        {
            // Every binding with an exact match is removed. If nothing matches, the list is
            // unchanged, but BindingsChanged still fires.
            _bindings.RemoveAll(b =>
                b.Action == action
                && b.InputType == InputType.Keyboard
                && b.Key == key
                && b.Modifiers == modifiers);
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes a specific mouse binding (for Settings UI).
    /// </summary>
    /// <param name="action">The action.</param>
    /// <param name="mouseButton">The mouse button to remove.</param>
    /// <param name="modifiers">The modifiers.</param>
    public void RemoveMouseBinding(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers)
    {
        lock (_lock)
        {
            _bindings.RemoveAll(b =>
                b.Action == action
                && b.InputType == InputType.Mouse
                && b.MouseButton == mouseButton
                && b.Modifiers == modifiers);
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Toggles whether a keyboard binding is enabled (for Settings UI).
    /// </summary>
    /// <param name="action">The action.</param>
    /// <param name="key">The key binding.</param>
    /// <param name="modifiers">The modifiers.</param>
    /// <param name="enabled">Whether the binding should be enabled.</param>
    public void SetBindingEnabled(KeyBindingAction action, Key key, KeyModifiers modifiers, bool enabled)
    {
        lock (_lock)
        {
            // Only the first exact match is toggled.
            CallaVia.Studio.Models.KeyBinding? binding = _bindings.FirstOrDefault(b =>
                b.Action == action
                && b.InputType == InputType.Keyboard
                && b.Key == key
                && b.Modifiers == modifiers);
            if (binding is not null)
            {
                binding.IsEnabled = enabled;
            }
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Toggles whether a mouse binding is enabled (for Settings UI).
    /// </summary>
    /// <param name="action">The action.</param>
    /// <param name="mouseButton">The mouse button binding.</param>
    /// <param name="modifiers">The modifiers.</param>
    /// <param name="enabled">Whether the binding should be enabled.</param>
    public void SetMouseBindingEnabled(KeyBindingAction action, MouseInput mouseButton, KeyModifiers modifiers, bool enabled)
    {
        lock (_lock)
        {
            CallaVia.Studio.Models.KeyBinding? binding = _bindings.FirstOrDefault(b =>
                b.Action == action
                && b.InputType == InputType.Mouse
                && b.MouseButton == mouseButton
                && b.Modifiers == modifiers);
            if (binding is not null)
            {
                binding.IsEnabled = enabled;
            }
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Persistence

    /// <summary>Saves current bindings to AppSettings.</summary>
    /// <param name="settings">The AppSettings instance to save into.</param>
    public void SaveToAppSettings(AppSettings settings)
    {
        lock (_lock)
        {
            // The version is set to 2 with the list, so a later load treats the stored bindings as
            // already migrated. File shortcuts the user removed are therefore not added back.
            settings.KeyBindings = [.. _bindings.Select(b => new KeyBindingDto(b))];
            settings.FileShortcutDefaultsVersion = 2;
        }

        // Save runs outside the lock, so file I/O never blocks key dispatch.
        settings.Save();
    }

    /// <summary>Loads bindings from AppSettings. Keeps the defaults if none are stored.</summary>
    /// <param name="settings">The AppSettings instance to read from.</param>
    public void LoadFromAppSettings(AppSettings settings)
    {
        // With nothing stored, the in-memory defaults already include all file shortcuts, so the
        // version is marked current without touching the list.
        if (settings.KeyBindings is null)
        {
            settings.FileShortcutDefaultsVersion = 2;
            return;
        }

        lock (_lock)
        {
            // Entries whose DTO converts to null are dropped, not replaced. Actions left unbound
            // here are given placeholders at the end.
            _bindings.Clear();
            foreach (KeyBindingDto dto in settings.KeyBindings)
            {
                CallaVia.Studio.Models.KeyBinding? binding = dto.ToKeyBinding();
                if (binding is not null)
                {
                    _bindings.Add(binding);
                }
            }

            // Older saved profiles lack the File menu shortcuts. Add them once, then mark the profile
            // migrated so a deliberately rebound or cleared shortcut is never recreated.
            if (settings.FileShortcutDefaultsVersion < 1)
            {
                // On macOS these use Cmd, elsewhere Ctrl, with no extra modifiers, matching the
                // defaults.
                AddFileShortcutIfUnassigned(KeyBindingAction.NewPresentation, Key.N);
                AddFileShortcutIfUnassigned(KeyBindingAction.OpenPresentation, Key.O);
                AddFileShortcutIfUnassigned(KeyBindingAction.ClosePresentation, Key.W);
                settings.FileShortcutDefaultsVersion = 1;
                // The migrated list is written back to settings.KeyBindings but not saved here. It
                // only persists if the settings are saved later. The snapshot is taken before
                // placeholders are added.
                settings.KeyBindings = [.. _bindings.Select(binding => new KeyBindingDto(binding))];
            }

            if (settings.FileShortcutDefaultsVersion < 2)
            {
                AddFileShortcutIfUnassigned(KeyBindingAction.SavePresentation, Key.S);
                // SaveAs passes Shift as an extra modifier, so it becomes Ctrl+Shift+S
                // (Cmd+Shift+S on macOS) and does not collide with Save.
                AddFileShortcutIfUnassigned(
                    KeyBindingAction.SavePresentationAs,
                    Key.S,
                    KeyModifiers.Shift);
                settings.FileShortcutDefaultsVersion = 2;
                settings.KeyBindings = [.. _bindings.Select(binding => new KeyBindingDto(binding))];
            }

            // This runs after migration, so the migration checks see only real stored bindings and
            // not the Key.None placeholders.
            AddMissingUnassignedBindings();
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddFileShortcutIfUnassigned(
        KeyBindingAction action,
        Key key,
        KeyModifiers extraModifiers = KeyModifiers.None)
    {
        // A shortcut is skipped if the action already has any binding, including a disabled one,
        // or if any binding already uses the chord. A user's choice is never overridden.
        KeyModifiers modifier = (OperatingSystem.IsMacOS()
            ? KeyModifiers.Meta
            : KeyModifiers.Control) | extraModifiers;
        if (_bindings.Any(binding => binding.Action == action
            || binding.Matches(key, modifier)))
        {
            return;
        }

        _bindings.Add(new CallaVia.Studio.Models.KeyBinding(action, key, modifier));
    }

    private void AddMissingUnassignedBindings()
    {
        // Each missing action gets a Key.None binding so it appears in the Settings UI.
        // HasConflict never reports Key.None, so the placeholders do not collide with each other.
        var existing = _bindings.Select(binding => binding.Action).Distinct().ToHashSet();
        foreach (KeyBindingAction action in Enum.GetValues<KeyBindingAction>())
        {
            if (action != KeyBindingAction.ToggleTeleprompter && !existing.Contains(action))
            {
                _bindings.Add(new CallaVia.Studio.Models.KeyBinding(action, Key.None));
            }
        }
    }

    /// <summary>Saves all bindings to a JSON file path (for profile export).</summary>
    /// <param name="filePath">Path to the export file.</param>
    public async Task SaveBindingsAsync(string filePath)
    {
        // A snapshot is built under the lock, and serialisation and the file write happen after it
        // is released.
        var list = new List<Dictionary<string, object?>>();
        lock (_lock)
        {
            foreach (CallaVia.Studio.Models.KeyBinding binding in _bindings)
            {
                // Enums are written by name, and flag combinations are written as comma-separated
                // names. LoadBindingsAsync reads them back with Enum.TryParse.
                list.Add(new Dictionary<string, object?>
                {
                    ["Action"] = binding.Action.ToString(),
                    ["Key"] = binding.Key.ToString(),
                    ["Modifiers"] = binding.Modifiers.ToString(),
                    ["Scope"] = binding.Scope.ToString(),
                    ["InputType"] = binding.InputType.ToString(),
                    ["MouseButton"] = binding.MouseButton.ToString(),
                    ["IsEnabled"] = binding.IsEnabled,
                    ["DisplayName"] = binding.DisplayName,
                    ["Description"] = binding.Description,
                });
            }
        }

        string json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>Loads bindings from a JSON file path (for profile import).</summary>
    /// <param name="filePath">Path to the JSON file.</param>
    public async Task LoadBindingsAsync(string filePath)
    {
        // A missing file is a silent no-op, and the current bindings are kept. Unreadable files or
        // malformed JSON throw from the read or Deserialize and also leave the bindings untouched.
        if (!File.Exists(filePath))
        {
            return;
        }

        string json = await File.ReadAllTextAsync(filePath);

        // Parse manually so every entry can be validated
        List<Dictionary<string, JsonElement>>? data = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);
        if (data is null)
        {
            return;
        }

        // The replacement list is built in full before the lock is taken, so a half-parsed file
        // never becomes visible. A valid empty array clears every binding.
        var newBindings = new List<CallaVia.Studio.Models.KeyBinding>();
        foreach (Dictionary<string, JsonElement> item in data)
        {
            // Any entry with a bad or missing field is skipped on its own, and the rest of the
            // file still loads. Action, Key and Modifiers are required, while the other fields
            // fall back to defaults.
            if (!TryReadEnum(item, "Action", out KeyBindingAction action)
                || !Enum.IsDefined(action)
                || action == KeyBindingAction.ToggleTeleprompter
                || !TryReadEnum(item, "Key", out Key key)
                || !TryReadEnum(item, "Modifiers", out KeyModifiers modifiers))
            {
                continue;
            }

            KeyBindingScope scope = KeyBindingScope.Application;
            // A missing Scope means Application, but a present value that is unparseable or
            // undefined discards the whole entry.
            if (item.ContainsKey("Scope")
                && (!TryReadEnum(item, "Scope", out scope) || !Enum.IsDefined(scope)))
            {
                continue;
            }

            InputType inputType = InputType.Keyboard;
            if (item.ContainsKey("InputType")
                && (!TryReadEnum(item, "InputType", out inputType) || !Enum.IsDefined(inputType)))
            {
                continue;
            }

            MouseInput mouseButton = MouseInput.None;
            if (item.ContainsKey("MouseButton")
                && !TryReadEnum(item, "MouseButton", out mouseButton))
            {
                continue;
            }

            // If IsEnabled is missing, enabledValue stays default, with ValueKind Undefined, so
            // the binding loads enabled. Only a literal false disables it.
            if (item.TryGetValue("IsEnabled", out JsonElement enabledValue)
                && enabledValue.ValueKind is not
                    JsonValueKind.True and not JsonValueKind.False)
            {
                continue;
            }

            newBindings.Add(new CallaVia.Studio.Models.KeyBinding(action, key, modifiers)
            {
                Scope = scope,
                InputType = inputType,
                MouseButton = mouseButton,
                IsEnabled = enabledValue.ValueKind != JsonValueKind.False,
                DisplayName = ReadLabel(item, "DisplayName"),
                Description = ReadLabel(item, "Description"),
            });
        }

        lock (_lock)
        {
            // Import replaces the list entirely. Unlike LoadFromAppSettings, it adds no migration
            // shortcuts and no Key.None placeholders.
            _bindings.Clear();
            _bindings.AddRange(newBindings);
        }
        BindingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool TryReadEnum<T>(
        Dictionary<string, JsonElement> data,
        string name,
        out T value)
        where T : struct, Enum
    {
        value = default;
        // Only JSON strings are accepted. Enum.TryParse also takes comma-separated flag names,
        // which is how combined Modifiers are written on export.
        return data.TryGetValue(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            && Enum.TryParse(element.GetString(), out value);
    }

    private static string ReadLabel(Dictionary<string, JsonElement> data, string name)
    {
        // A missing, null or non-string label becomes an empty string, so labels are never null
        // after import.
        return data.TryGetValue(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : string.Empty;
    }

    /// <summary>Resets the service to default bindings (clears all, re-registers defaults).</summary>
    public void ResetToDefaults()
    {
        RegisterDefaultBindings();
    }

    #endregion
}
