/*
 * Represents one editable row of a key-binding list: an action, its keyboard key or mouse button,
 * its modifiers, and its enabled and global flags. Display strings such as the action name,
 * description and key combination are built from localization resources. Setting a new combination
 * goes only through SetKeyCombo or SetMouseCombo. Each of these assigns all four trigger fields
 * first, raises notifications, then calls the parent's OnBindingChanged with the previous values.
 * Changes to IsEnabled and IsGlobal are reported to the parent through OnEnabledChanged and
 * OnScopeChanged.
 */
using System;
using Avalonia.Input;
using CallaVia.Studio.Services;
using CallaVia.Studio.Localization;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Controls;
using Material.Icons;
using CallaVia.Studio.Ai;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.ViewModels
{
    public class KeyBindingItemViewModel : BaseViewModel
    {
        /// <summary>
        /// The owning settings view model. It receives change callbacks and supplies
        /// GlobalHotkeysSupported and the global status text.
        /// </summary>
        private readonly KeyBindingsSettingsViewModel _parent;
        private InputType _inputType;
        private Key _key;
        private MouseInput _mouseButton;
        private KeyModifiers _modifiers;
        private bool _isEnabled;
        private bool _isCapturing;
        private bool _hasConflict;
        private bool _isGlobal;

        /// <summary>
        /// Only keyboard bindings can change scope. For a mouse binding the write is ignored.
        /// Notifications and dependent text are refreshed before the parent is told through
        /// OnScopeChanged.
        /// </summary>
        public bool IsGlobal
        {
            get => _isGlobal;
            set
            {
                if (_isGlobal == value || InputType != InputType.Keyboard)
                    return;
                _isGlobal = value;
                OnPropertyChanged();
                RefreshGlobalStatus();
                _parent.OnScopeChanged(this);
            }
        }

        /// <summary>
        /// The scope can be changed for keyboard bindings when global hotkeys are supported. A
        /// binding that is already global can also be changed, which leaves only the option to turn
        /// it off.
        /// </summary>
        public bool CanChangeGlobalScope => InputType == InputType.Keyboard && (_parent.GlobalHotkeysSupported || IsGlobal);

        /// <summary>
        /// Empty for local bindings. For global ones, the text comes from the parent.
        /// </summary>
        public string GlobalStatusText => IsGlobal ? _parent.GetGlobalStatusText(this) : "";

        internal void RefreshGlobalStatus()
        {
            OnPropertyChanged(nameof(CanChangeGlobalScope));
            OnPropertyChanged(nameof(GlobalStatusText));
        }

        public KeyBindingAction Action { get; }
        /// <summary>
        /// Resource keys are built from the enum name. An action named Foo uses
        /// "KeyBinding_Foo_Name" here and "KeyBinding_Foo_Description" below.
        /// </summary>
        public string DisplayName => LocalizationManager.Instance.Get(GetActionResourceKey(Action, "Name"));
        public string Description => LocalizationManager.Instance.Get(GetActionResourceKey(Action, "Description"));

        /// <summary>
        /// Fields are copied directly from the model binding, so construction raises no
        /// notifications and makes no parent callbacks.
        /// </summary>
        public KeyBindingItemViewModel(KeyBindingsSettingsViewModel parent, Models.KeyBinding binding)
        {
            _parent = parent;
            Action = binding.Action;
            _inputType = binding.InputType;
            _key = binding.Key;
            _mouseButton = binding.MouseButton;
            _modifiers = binding.Modifiers;
            _isEnabled = binding.IsEnabled;
            // Only KeyBindingScope.Global maps to true. Any other scope is treated as local.
            _isGlobal = binding.Scope == KeyBindingScope.Global;
        }

        /// <summary>
        /// Raised after a language change. KeyCombo and CaptureButtonText are included because key
        /// and mouse names come from resources too.
        /// </summary>
        internal void RefreshLocalizedText()
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(KeyCombo));
            OnPropertyChanged(nameof(CaptureButtonText));
            RefreshGlobalStatus();
        }

        public InputType InputType
        {
            get => _inputType;
            private set
            {
                if (_inputType != value)
                {
                    _inputType = value;
                    OnPropertyChanged();
                }
            }
        }

        public Key Key
        {
            get => _key;
            private set
            {
                if (_key != value)
                {
                    _key = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(KeyCombo));
                }
            }
        }

        public MouseInput MouseButton
        {
            get => _mouseButton;
            private set
            {
                if (_mouseButton != value)
                {
                    _mouseButton = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(KeyCombo));
                }
            }
        }

        public KeyModifiers Modifiers
        {
            get => _modifiers;
            private set
            {
                if (_modifiers != value)
                {
                    _modifiers = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(KeyCombo));
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged();
                    _parent.OnEnabledChanged(this);
                }
            }
        }

        public bool IsCapturing
        {
            get => _isCapturing;
            set
            {
                if (_isCapturing != value)
                {
                    _isCapturing = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CaptureButtonText));
                }
            }
        }

        public bool HasConflict
        {
            get => _hasConflict;
            set
            {
                if (_hasConflict != value)
                {
                    _hasConflict = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Modifiers are always listed in the order Ctrl, Alt, Shift, then Meta, followed by the
        /// key or mouse button. For example, Control|Shift with Key.S gives "Ctrl + Shift + S".
        /// Meta shows as "Cmd" on macOS and "Win" elsewhere.
        /// </summary>
        public string KeyCombo
        {
            get
            {
                string combo = "";
                if (Modifiers.HasFlag(KeyModifiers.Control))
                    combo += "Ctrl + ";
                if (Modifiers.HasFlag(KeyModifiers.Alt))
                    combo += "Alt + ";
                if (Modifiers.HasFlag(KeyModifiers.Shift))
                    combo += "Shift + ";
                if (Modifiers.HasFlag(KeyModifiers.Meta))
                    combo += OperatingSystem.IsMacOS() ? "Cmd + " : "Win + ";

                if (InputType == InputType.Mouse)
                    combo += GetMouseButtonDisplayName(MouseButton);
                else
                    combo += GetKeyDisplayName(Key);

                return combo;
            }
        }

        /// <summary>
        /// XButton1 maps to back, XButton2 to forward, and MiddleButton to middle. Any other
        /// button, including left and right, shows the localized "none" text.
        /// </summary>
        private static string GetMouseButtonDisplayName(MouseInput button)
        {
            var key = button switch
            {
                MouseInput.XButton1 => "KeyBinding_MouseBack",
                MouseInput.XButton2 => "KeyBinding_MouseForward",
                MouseInput.MiddleButton => "KeyBinding_MouseMiddle",
                _ => "KeyBinding_None"
            };
            return LocalizationManager.Instance.Get(key);
        }

        /// <summary>
        /// Resolution order is punctuation symbols first, then digit keys, then localized names for
        /// navigation and editing keys, and finally the enum name. For example, D5 gives "5" and F5
        /// gives "F5".
        /// </summary>
        private static string GetKeyDisplayName(Key key)
        {
            var symbol = key switch
            {
                Key.OemOpenBrackets => "[",
                Key.OemCloseBrackets => "]",
                Key.OemComma => ",",
                Key.OemPeriod => ".",
                Key.OemPlus => "+",
                Key.OemMinus => "−",
                Key.OemQuestion => "/",
                Key.OemSemicolon => ";",
                Key.OemQuotes => "'",
                Key.OemTilde => "`",
                Key.OemPipe or Key.OemBackslash => "\\",
                _ => null
            };
            if (symbol is not null)
                return symbol;

            // Digit keys are contiguous in the enum, so subtracting D0 gives the digit itself.
            if (key >= Key.D0 && key <= Key.D9)
                return (key - Key.D0).ToString();

            var resourceKey = key switch
            {
                Key.None => "KeyBinding_None",
                Key.Left => "KeyBinding_KeyLeft",
                Key.Right => "KeyBinding_KeyRight",
                Key.Up => "KeyBinding_KeyUp",
                Key.Down => "KeyBinding_KeyDown",
                Key.PageUp => "KeyBinding_KeyPageUp",
                Key.PageDown => "KeyBinding_KeyPageDown",
                Key.Enter => "KeyBinding_KeyEnter",
                Key.Escape => "KeyBinding_KeyEscape",
                Key.Space => "KeyBinding_KeySpace",
                _ => null
            };
            return resourceKey is null
                ? key.ToString()
                : LocalizationManager.Instance.Get(resourceKey);
        }

        private static string GetActionResourceKey(KeyBindingAction action, string suffix) => $"KeyBinding_{action}_{suffix}";

        /// <summary>
        /// Shows an ellipsis while the row is waiting for input, and the current combination
        /// otherwise.
        /// </summary>
        public string CaptureButtonText => IsCapturing ? "…" : KeyCombo;

        public void SetKeyCombo(Key key, KeyModifiers modifiers)
        {
            // The old values are captured before any field changes, because the parent receives
            // them in OnBindingChanged.
            var oldInputType = _inputType;
            var oldKey = _key;
            var oldMouse = _mouseButton;
            var oldModifiers = _modifiers;
            // All four trigger fields are assigned before any notification, so no listener sees a
            // half-updated combination. Notifications are raised even when nothing changed. The
            // global flag is left as it was for keyboard bindings.
            _inputType = InputType.Keyboard;
            _key = key;
            _mouseButton = MouseInput.None;
            _modifiers = modifiers;
            OnPropertyChanged(nameof(InputType));
            OnPropertyChanged(nameof(Key));
            OnPropertyChanged(nameof(MouseButton));
            OnPropertyChanged(nameof(Modifiers));
            OnPropertyChanged(nameof(KeyCombo));
            OnPropertyChanged(nameof(CaptureButtonText));
            _parent.OnBindingChanged(this, oldInputType, oldKey, oldMouse, oldModifiers);
            // InputType may have changed, so CanChangeGlobalScope and the status text are
            // recomputed after the parent has processed the change.
            RefreshGlobalStatus();
        }

        public void SetMouseCombo(MouseInput mouseButton, KeyModifiers modifiers)
        {
            var oldInputType = _inputType;
            var oldKey = _key;
            var oldMouse = _mouseButton;
            var oldModifiers = _modifiers;
            _inputType = InputType.Mouse;
            _key = Key.None;
            _mouseButton = mouseButton;
            _modifiers = modifiers;
            // Mouse bindings cannot be global, so the flag is forced off. The parent learns of
            // this through OnBindingChanged, not OnScopeChanged.
            _isGlobal = false;
            OnPropertyChanged(nameof(IsGlobal));
            OnPropertyChanged(nameof(InputType));
            OnPropertyChanged(nameof(Key));
            OnPropertyChanged(nameof(MouseButton));
            OnPropertyChanged(nameof(Modifiers));
            OnPropertyChanged(nameof(KeyCombo));
            OnPropertyChanged(nameof(CaptureButtonText));
            _parent.OnBindingChanged(this, oldInputType, oldKey, oldMouse, oldModifiers);
            RefreshGlobalStatus();
        }
    }
}
