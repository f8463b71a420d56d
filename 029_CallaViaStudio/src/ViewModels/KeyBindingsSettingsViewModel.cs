/*
 * Backs the key-binding settings screen. It loads bindings from the key-binding service into
 * `Bindings`, and writes every edit (combo change, enable toggle, scope, add, remove, reset) back
 * to the service, then persists it with `SaveToAppSettings`. Capture is a two-step flow:
 * `StartCapture` marks one item, then the next input through `HandleKeyPress` or
 * `HandleMousePress` is stored on that item and capture ends via `CancelCapture`. An optional
 * global hotkey service feeds per-item status text and a cleanup-failure message through its
 * `StatusChanged` event. `Dispose` detaches the culture and status handlers and ends any open
 * capture.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Hotkeys;

namespace CallaVia.Studio.ViewModels
{
    public class KeyBindingsSettingsViewModel : BaseViewModel, IDisposable
    {
        private readonly IKeyBindingService _keyBindingService;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// The one item currently waiting for input, or null when no capture is running;
        /// `IsCapturing` is derived from it.
        /// </summary>
        private KeyBindingItemViewModel? _capturingItem;
        private readonly GlobalHotkeyService? _globalHotkeys;
        /// <summary>
        /// Holds 0 until `Dispose` runs and 1 afterwards; it is an int so that
        /// `Interlocked.Exchange` can make the `Dispose` body run once.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// When a hotkey service is present, its `IsSupported` decides; without one, support is
        /// assumed on Windows only.
        /// </summary>
        internal bool GlobalHotkeysSupported => _globalHotkeys?.IsSupported ?? OperatingSystem.IsWindows();

        public ObservableCollection<KeyBindingItemViewModel> Bindings { get; } = new();
        public ICommand ResetToDefaultsCommand { get; }
        public ICommand StartCaptureCommand { get; }
        public ICommand AddBindingCommand { get; }
        public ICommand RemoveBindingCommand { get; }
        public ICommand RetryGlobalCleanupCommand { get; }
        /// <summary>
        /// With no hotkey service, null compared with 0 yields false, so no failures are reported.
        /// </summary>
        public bool HasGlobalCleanupFailures => _globalHotkeys?.GetCleanupFailures().Count > 0;
        public string GlobalCleanupFailureText
        {
            get
            {
                // Each failure is turned into a throwaway item view model so it reuses that type's
                // `KeyCombo` text, then its native error is added in parentheses; two failures
                // give "comboA (errA), comboB (errB)". With no service the list is empty.
                string failures = string.Join(
                    ", ",
                    _globalHotkeys?.GetCleanupFailures()
                        .Select(failure =>
                        {
                            var binding = new KeyBindingItemViewModel(
                                this,
                                new Models.KeyBinding(failure.Action, failure.Key, failure.Modifiers));
                            return $"{binding.KeyCombo} ({failure.NativeError})";
                        }) ?? Array.Empty<string>());
                return string.Format(
                    LocalizationManager.Instance.Get("KeyBindingGlobalCleanupFailed"),
                    failures);
            }
        }

        public KeyBindingsSettingsViewModel(IKeyBindingService keyBindingService, AppSettings appSettings,
            GlobalHotkeyService? globalHotkeys = null)
        {
            _keyBindingService = keyBindingService ?? throw new ArgumentNullException(nameof(keyBindingService));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _globalHotkeys = globalHotkeys;
            if (_globalHotkeys != null)
            {
                // The service keeps a reference to this handler until `Dispose` removes it.
                _globalHotkeys.StatusChanged += OnGlobalStatusChanged;
            }

            ResetToDefaultsCommand = new Command(_ => ResetToDefaults());
            // Command parameters are cast directly, so a parameter of the wrong type throws
            // `InvalidCastException` when the command runs.
            StartCaptureCommand = new Command(item => StartCapture((KeyBindingItemViewModel)item!));
            AddBindingCommand = new Command(action => AddNewBinding((KeyBindingAction)action!));
            RemoveBindingCommand = new Command(item => RemoveBinding((KeyBindingItemViewModel)item!));
            // Retrying only asks the service to refresh; new failure text arrives later through
            // `StatusChanged`.
            RetryGlobalCleanupCommand = new Command(_ => _globalHotkeys?.Refresh());

            // The localization manager is a shared singleton, so this subscription must be undone
            // in `Dispose`, or the singleton keeps this view model alive.
            LocalizationManager.Instance.CultureChanged += OnCultureChanged;

            LoadBindings();
        }

        private void LoadBindings()
        {
            // The whole list is rebuilt, so all item view models are recreated; add and reset
            // depend on this to show the service's new state.
            Bindings.Clear();

            // `ToggleTeleprompter` bindings are never listed. `OrderBy` is stable, so several
            // bindings for one action keep the service's order, and unlisted actions sort last.
            foreach (var binding in _keyBindingService.GetAllBindings()
                .Where(binding => binding.Action != KeyBindingAction.ToggleTeleprompter)
                .OrderBy(binding => GetDisplayOrder(binding.Action)))
            {
                Bindings.Add(new KeyBindingItemViewModel(this, binding));
            }

            CheckConflicts();
        }

        /// <summary>
        /// Only the relative order matters, not contiguous numbers (19 is skipped). Any action not
        /// listed gets `int.MaxValue` and lands at the end of the list.
        /// </summary>
        internal static int GetDisplayOrder(KeyBindingAction action)
        {
            return action switch
            {
                KeyBindingAction.NewPresentation => 0,
                KeyBindingAction.OpenPresentation => 1,
                KeyBindingAction.SavePresentation => 2,
                KeyBindingAction.SavePresentationAs => 3,
                KeyBindingAction.ClosePresentation => 4,
                KeyBindingAction.PreviousSlide => 5,
                KeyBindingAction.NextSlide => 6,
                KeyBindingAction.SelectSelectionTool => 7,
                KeyBindingAction.SelectInteractTool => 8,
                KeyBindingAction.SelectDrawingTool => 9,
                KeyBindingAction.SelectLineTool => 10,
                KeyBindingAction.SelectRectangleTool => 11,
                KeyBindingAction.SelectEraserTool => 12,
                KeyBindingAction.DecreaseThickness => 13,
                KeyBindingAction.IncreaseThickness => 14,
                KeyBindingAction.ToggleProjection => 15,
                KeyBindingAction.ToggleStudioMode => 16,
                KeyBindingAction.ExitStudioMode => 17,
                KeyBindingAction.StartStopRecording => 18,
                KeyBindingAction.ToggleTeleprompterPlayback => 20,
                KeyBindingAction.OpenSettings => 21,
                _ => int.MaxValue
            };
        }

        /// <summary>
        /// Culture changes affect text only, so the failure text is raised again but
        /// `HasGlobalCleanupFailures` is not.
        /// </summary>
        private void OnCultureChanged()
        {
            foreach (var binding in Bindings)
                binding.RefreshLocalizedText();
            OnPropertyChanged(nameof(GlobalCleanupFailureText));
        }

        public void Dispose()
        {
            // `Exchange` returns the previous value, so only the first call sees 0; later or
            // concurrent calls return at once.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
            // Ends any open capture, so the hotkey service is also told that capture is no longer
            // active.
            CancelCapture();
            if (_globalHotkeys != null)
            {
                _globalHotkeys.StatusChanged -= OnGlobalStatusChanged;
            }
        }

        /// <summary>
        /// Each item queries its own registration again, then both failure properties are raised so
        /// the banner updates.
        /// </summary>
        private void OnGlobalStatusChanged(object? sender, EventArgs e)
        {
            foreach (var binding in Bindings)
            {
                binding.RefreshGlobalStatus();
            }
            OnPropertyChanged(nameof(HasGlobalCleanupFailures));
            OnPropertyChanged(nameof(GlobalCleanupFailureText));
        }

        internal string GetGlobalStatusText(KeyBindingItemViewModel item)
        {
            // With no service, a registration with native error 0 is made up: `Disabled` where
            // global hotkeys are supported, `Unsupported` otherwise.
            var registration = _globalHotkeys?.GetRegistration(item.Action, item.Key, item.Modifiers)
                ?? new GlobalHotkeyRegistration(
                    GlobalHotkeysSupported
                        ? GlobalHotkeyStatus.Disabled
                        : GlobalHotkeyStatus.Unsupported,
                    0);
            // A registered binding shows no status text at all.
            if (registration.Status == GlobalHotkeyStatus.Registered)
            {
                return string.Empty;
            }

            // A conflict with native error 0 maps to the internal-conflict text and a nonzero
            // error to the other conflict text. `Unsupported` chooses the unsupported-key text on
            // a supported platform and the platform text elsewhere.
            var status = registration.Status switch
            {
                GlobalHotkeyStatus.Disabled => "KeyBindingGlobalDisabled",
                GlobalHotkeyStatus.Suspended => "KeyBindingGlobalSuspended",
                GlobalHotkeyStatus.Conflict => registration.NativeError == 0
                    ? "KeyBindingGlobalInternalConflict"
                    : "KeyBindingGlobalConflict",
                GlobalHotkeyStatus.Unsupported => GlobalHotkeysSupported
                    ? "KeyBindingGlobalUnsupportedKey"
                    : "KeyBindingGlobalUnsupportedPlatform",
                GlobalHotkeyStatus.Failed => "KeyBindingGlobalFailed",
                _ => "KeyBindingGlobalNotRegistered"
            };
            var localized = LocalizationManager.Instance.Get(status);
            // A nonzero native error is appended, e.g. error 42 gives "<localized text> (42)".
            return registration.NativeError == 0
                ? localized
                : $"{localized} ({registration.NativeError})";
        }

        /// <summary>
        /// Scope is set using the item's key and modifiers, then saved at once. Only this item's
        /// global status is refreshed, because other items' registrations are updated later through
        /// `StatusChanged`.
        /// </summary>
        public void OnScopeChanged(KeyBindingItemViewModel item)
        {
            _keyBindingService.SetBindingScope(
                item.Action,
                item.Key,
                item.Modifiers,
                item.IsGlobal ? KeyBindingScope.Global : KeyBindingScope.Local);
            _keyBindingService.SaveToAppSettings(_appSettings);
            item.RefreshGlobalStatus();
        }

        /// <summary>
        /// The item calls this after its combo changes, passing the old values. The old entry is
        /// removed according to the old input type, so switching keyboard to mouse removes a key
        /// binding and adds a mouse binding.
        /// </summary>
        public void OnBindingChanged(KeyBindingItemViewModel item, InputType oldInputType,
            Key oldKey, MouseInput oldMouseButton, KeyModifiers oldModifiers)
        {
            // Remove old binding
            if (oldInputType == InputType.Mouse)
            {
                _keyBindingService.RemoveMouseBinding(item.Action, oldMouseButton, oldModifiers);
            }
            else
            {
                _keyBindingService.RemoveBinding(item.Action, oldKey, oldModifiers);
            }

            // Add new binding with correct type
            if (item.InputType == InputType.Mouse)
            {
                _keyBindingService.AddMouseBinding(item.Action, item.MouseButton, item.Modifiers);
                // The item's current enabled state is applied to the newly added entry. Scope is
                // set only for keyboard bindings below.
                _keyBindingService.SetMouseBindingEnabled(item.Action, item.MouseButton, item.Modifiers, item.IsEnabled);
            }
            else
            {
                _keyBindingService.AddBinding(item.Action, item.Key, item.Modifiers);
                _keyBindingService.SetBindingEnabled(item.Action, item.Key, item.Modifiers, item.IsEnabled);
                _keyBindingService.SetBindingScope(
                    item.Action,
                    item.Key,
                    item.Modifiers,
                    item.IsGlobal ? KeyBindingScope.Global : KeyBindingScope.Local);
            }

            _keyBindingService.SaveToAppSettings(_appSettings);
            // One changed combo can create or clear conflicts on other rows, so every item is
            // checked again.
            CheckConflicts();
        }

        /// <summary>
        /// Saved immediately; conflicts are not checked again here.
        /// </summary>
        public void OnEnabledChanged(KeyBindingItemViewModel item)
        {
            if (item.InputType == InputType.Mouse)
            {
                _keyBindingService.SetMouseBindingEnabled(item.Action, item.MouseButton, item.Modifiers, item.IsEnabled);
            }
            else
            {
                _keyBindingService.SetBindingEnabled(item.Action, item.Key, item.Modifiers, item.IsEnabled);
            }
            _keyBindingService.SaveToAppSettings(_appSettings);
        }

        /// <summary>
        /// Only one item captures at a time. Switching items clears the previous flag directly
        /// instead of calling `CancelCapture`, so the service gets `SetCaptureActive(true)` again
        /// with no false in between.
        /// </summary>
        private void StartCapture(KeyBindingItemViewModel item)
        {
            if (_capturingItem != null)
                _capturingItem.IsCapturing = false;

            _capturingItem = item;
            item.IsCapturing = true;
            _globalHotkeys?.SetCaptureActive(true);
            OnPropertyChanged(nameof(IsCapturing));
        }

        /// <summary>
        /// Does nothing when no capture is running, so `Dispose` and repeated calls have no effect
        /// then.
        /// </summary>
        public void CancelCapture()
        {
            if (_capturingItem == null)
                return;

            _capturingItem.IsCapturing = false;
            _capturingItem = null;
            _globalHotkeys?.SetCaptureActive(false);
            OnPropertyChanged(nameof(IsCapturing));
        }

        /// <summary>
        /// Returns true when capture consumed the key, and false so the caller can handle it
        /// normally.
        /// </summary>
        public bool HandleKeyPress(Key key, KeyModifiers modifiers)
        {
            if (_capturingItem == null)
                return false;

            // Ignore modifier-only presses
            if (key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift
                || key == Key.LWin || key == Key.RWin)
            {
                return true;
            }

            // Escape cancels capture
            if (key == Key.Escape)
            {
                 CancelCapture();
                 return true;
            }

            // Must run before `CancelCapture`, which sets `_capturingItem` to null.
            _capturingItem.SetKeyCombo(key, modifiers);
            CancelCapture();
            return true;
        }

        /// <summary>
        /// Any button pressed during capture is recorded; none is filtered out.
        /// </summary>
        public bool HandleMousePress(MouseInput mouseButton, KeyModifiers modifiers)
        {
            if (_capturingItem == null)
                return false;

            _capturingItem.SetMouseCombo(mouseButton, modifiers);
            CancelCapture();
            return true;
        }

        public bool IsCapturing => _capturingItem != null;

        private void AddNewBinding(KeyBindingAction action)
        {
            // An action with no default gets `Key.None` with no modifiers, which `CheckConflicts`
            // never flags.
            var (key, modifiers) = GetDefaultKeyForAction(action);
            _keyBindingService.AddBinding(action, key, modifiers);
            _keyBindingService.SaveToAppSettings(_appSettings);
            // Reloading builds a row for the new binding in display order.
            LoadBindings();
        }

        private void RemoveBinding(KeyBindingItemViewModel item)
        {
            if (item.InputType == InputType.Mouse)
            {
                _keyBindingService.RemoveMouseBinding(item.Action, item.MouseButton, item.Modifiers);
            }
            else
            {
                _keyBindingService.RemoveBinding(item.Action, item.Key, item.Modifiers);
            }
            _keyBindingService.SaveToAppSettings(_appSettings);
            // Only this row is removed; the list is not reloaded.
            Bindings.Remove(item);
            CheckConflicts();
        }

        private void ResetToDefaults()
        {
            _keyBindingService.ResetToDefaults();
            _keyBindingService.SaveToAppSettings(_appSettings);
            LoadBindings();
        }

        private void CheckConflicts()
        {
            foreach (var binding in Bindings)
            {
                if (binding.InputType == InputType.Mouse)
                {
                    // Mouse bindings: skip keyboard conflict check (can't conflict with keys)
                    binding.HasConflict = _keyBindingService.HasMouseConflict(
                        binding.MouseButton, binding.Modifiers, binding.Action);
                }
                else
                {
                    // `Key.None` means no key is assigned, so it cannot conflict.
                    if (binding.Key == Key.None)
                    {
                        binding.HasConflict = false;
                        continue;
                    }
                    binding.HasConflict = _keyBindingService.HasConflict(
                        binding.Key, binding.Modifiers, binding.Action);
                }
            }
        }

        // macOS: use Meta (⌘) for app-level shortcuts instead of Ctrl
        private (Key key, KeyModifiers modifiers) GetDefaultKeyForAction(KeyBindingAction action)
        {
            // Example: `SavePresentationAs` gives S with Meta|Shift on macOS and S with
            // Control|Shift elsewhere; unlisted actions get `Key.None`.
            return action switch
            {
                KeyBindingAction.NextSlide => (Key.Right, KeyModifiers.None),
                KeyBindingAction.PreviousSlide => (Key.Left, KeyModifiers.None),
                KeyBindingAction.StartStopRecording => (Key.R, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.ToggleStudioMode => (Key.F1, KeyModifiers.None),
                KeyBindingAction.ExitStudioMode => (Key.Escape, KeyModifiers.None),
                KeyBindingAction.ToggleTeleprompterPlayback => (Key.F2, KeyModifiers.Shift),
                KeyBindingAction.SelectSelectionTool => (Key.V, KeyModifiers.None),
                KeyBindingAction.SelectInteractTool => (Key.H, KeyModifiers.None),
                KeyBindingAction.SelectEraserTool => (Key.E, KeyModifiers.None),
                KeyBindingAction.SelectDrawingTool => (Key.D, KeyModifiers.None),
                KeyBindingAction.SelectLineTool => (Key.L, KeyModifiers.None),
                KeyBindingAction.SelectRectangleTool => (Key.R, KeyModifiers.None),
                KeyBindingAction.DecreaseThickness => (Key.OemOpenBrackets, KeyModifiers.None),
                KeyBindingAction.IncreaseThickness => (Key.OemCloseBrackets, KeyModifiers.None),
                KeyBindingAction.ToggleProjection => (Key.F5, KeyModifiers.None),
                KeyBindingAction.OpenSettings => (Key.OemComma, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.NewPresentation => (Key.N, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.OpenPresentation => (Key.O, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.ClosePresentation => (Key.W, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.SavePresentation => (Key.S, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                KeyBindingAction.SavePresentationAs => (Key.S, (OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control) | KeyModifiers.Shift),
                _ => (Key.None, KeyModifiers.None)
            };
        }
    }
}
