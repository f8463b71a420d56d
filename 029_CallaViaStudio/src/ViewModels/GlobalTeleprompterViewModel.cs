using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using Avalonia.Media;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// View model for the teleprompter. The script text lives on the bound project, while style
    /// settings are kept in app settings. Every stored property change saves at once, except
    /// ScrollPosition and IsPlaying.
    /// </summary>
    public class GlobalTeleprompterViewModel : INotifyPropertyChanged, IActiveDocumentConsumer
    {
        internal const double BaseScrollPixelsPerSecond = 40.0;
        private CallaVia.Studio.Domain.Project.Project? _project;
        private string? _legacyGlobalText;
        private Command? _importLegacyTextCommand;

        private double _fontSize;
        private FontFamily _fontFamily;
        private FontWeight _fontWeight;
        private FontStyle _fontStyle;
        private TextDecorationCollection? _textDecorations;
        private Color _color;
        private Color _backgroundColor;
        private double _scrollSpeed;
        private double _scrollPosition;
        private bool _isPlaying;
        private bool _isProjectionEnabled;
        private bool _isMirrored;
        private double _opacity;
        private double _backgroundOpacity;
        private TextAlignment _textAlignment;
        private double _lineHeight;
        private double _horizontalPadding;
        private double? _horizontalPaddingPercent;
        private readonly CallaVia.Studio.Services.AppSettings _appSettings;

        public event PropertyChangedEventHandler? PropertyChanged;

        // --- Визуализация ---
        public bool IsProjectionEnabled
        {
            get => _isProjectionEnabled;
            set => SetProperty(ref _isProjectionEnabled, value);
        }

        public void ToggleProjectionVisibility() => IsProjectionEnabled = !IsProjectionEnabled;

        // --- Текст и состояние ---
        public string Text
        {
            // With no project bound, reads return an empty string, so DisplayText falls back to
            // the placeholder.
            get => _project?.TeleprompterText ?? string.Empty;
            set
            {
                // Null is turned into an empty string. Writing needs a bound project and throws
                // without one; CanEditText lets the UI disable editing beforehand.
                var text = value ?? string.Empty;
                if (_project is null)
                    throw new InvalidOperationException("Для редактирования суфлёра откройте презентацию.");

                _project.TeleprompterText = text;
            }
        }

        public bool CanEditText => _project is not null;

        /// <summary>
        /// DisplayText is derived, so every change to Text must also call RefreshDisplayText or the
        /// view keeps the old value.
        /// </summary>
        public string DisplayText => Text.Length == 0
            ? LocalizationManager.Instance.Get("TeleprompterTextPlaceholder")
            : Text;

        internal void RefreshDisplayText() => OnPropertyChanged(nameof(DisplayText));

        public bool HasLegacyGlobalText => !string.IsNullOrEmpty(_legacyGlobalText);

        public ICommand ImportLegacyTextCommand => _importLegacyTextCommand ??=
            new Command(ImportLegacyText, CanImportLegacyText);

        private bool CanImportLegacyText() => CanEditText && HasLegacyGlobalText;

        private void ImportLegacyText()
        {
            // The command's CanExecute can be bypassed by calling this directly, so the same check
            // runs again here.
            if (!CanImportLegacyText()) return;

            // Legacy text is appended after a blank line, e.g. "A" plus legacy "B" gives "A\n\nB".
            // Legacy text is not cleared, so a second import adds it again.
            Text = Text.Length == 0
                ? _legacyGlobalText!
                : Text + "\n\n" + _legacyGlobalText!;
        }

        public void BindToProject(CallaVia.Studio.Domain.Project.Project project)
        {
            ArgumentNullException.ThrowIfNull(project);
            // Rebinding the same project does nothing and keeps the scroll position and playback.
            if (ReferenceEquals(_project, project))
                return;

            // These run before UnbindProject because it returns early when nothing is bound, so on
            // a first bind playback is stopped and scroll reset only here.
            IsPlaying = false;
            ScrollPosition = 0;
            UnbindProject();
            _project = project;
            // Paired with the unsubscribe in UnbindProject; every bind must go through it so no
            // handler is left on an old project.
            _project.PropertyChanged += OnProjectPropertyChanged;
            OnPropertyChanged(nameof(Text));
            RefreshDisplayText();
            OnPropertyChanged(nameof(CanEditText));
            // The command is created lazily; if nobody has read it yet, there is nothing to
            // notify.
            _importLegacyTextCommand?.RaiseCanExecuteChanged();
        }

        public void AttachDocument(PresentationDocumentSession document)
        {
            ArgumentNullException.ThrowIfNull(document);
            BindToProject(document.Project);
        }

        public void DetachDocument(PresentationDocumentSession document)
        {
            ArgumentNullException.ThrowIfNull(document);
            // Only the currently bound document can be detached; a mismatch throws instead of
            // silently unbinding another project.
            if (!ReferenceEquals(_project, document.Project))
                throw new InvalidOperationException("Нельзя отсоединить документ, который не привязан к телесуфлёру.");
            UnbindProject();
        }

        private void UnbindProject()
        {
            if (_project is null) return;
            _project.PropertyChanged -= OnProjectPropertyChanged;
            _project = null;
            IsPlaying = false;
            ScrollPosition = 0;
            OnPropertyChanged(nameof(Text));
            RefreshDisplayText();
            OnPropertyChanged(nameof(CanEditText));
            _importLegacyTextCommand?.RaiseCanExecuteChanged();
        }

        private void OnProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender check makes late events from a project that is no longer bound refresh
            // nothing.
            if (sender != _project || e.PropertyName != nameof(CallaVia.Studio.Domain.Project.Project.TeleprompterText))
                return;
            OnPropertyChanged(nameof(Text));
            RefreshDisplayText();
        }

        public double FontSize
        {
            get => _fontSize;
            set
            {
                // A non-finite value keeps the current size. The minimum is 5 and there is no
                // maximum here.
                var normalized = double.IsFinite(value) ? Math.Max(value, 5) : _fontSize;
                if (SetProperty(ref _fontSize, normalized))
                {
                    // TextLineHeight is FontSize × LineHeight, e.g. 48 × 1.5 = 72, so it changes
                    // with either value.
                    OnPropertyChanged(nameof(TextLineHeight));
                    OnPropertyChanged(nameof(FontSizeSliderValue));
                }
            }
        }

        public double FontSizeSliderValue
        {
            // The clamp to 400 applies only to the slider, so a size of 500 shows the slider at
            // 400 while the text stays at 500.
            get => Math.Clamp(FontSize, 5, 400);
            set => FontSize = value;
        }

        public FontFamily FontFamily
        {
            get => _fontFamily;
            set => SetProperty(ref _fontFamily, value);
        }

        public FontWeight FontWeight
        {
            get => _fontWeight;
            set => SetProperty(ref _fontWeight, value);
        }

        public FontStyle FontStyle
        {
            get => _fontStyle;
            set => SetProperty(ref _fontStyle, value);
        }

        public TextDecorationCollection? TextDecorations
        {
            get => _textDecorations;
            set
            {
                if (SetProperty(ref _textDecorations, value))
                {
                    OnPropertyChanged(nameof(IsUnderlined));
                }
            }
        }

        public bool IsUnderlined
        {
            // Any non-null decoration collection counts as underlined, not only Underline.
            get => _textDecorations != null;
            set
            {
                if (value) TextDecorations = Avalonia.Media.TextDecorations.Underline;
                else TextDecorations = null;
            }
        }

        public Color Color
        {
            get => _color;
            set { if (SetProperty(ref _color, value)) OnPropertyChanged(nameof(Foreground)); }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set { if (SetProperty(ref _backgroundColor, value)) OnPropertyChanged(nameof(Background)); }
        }

        /// <summary>
        /// Each read builds a new brush; the Color and BackgroundColor setters raise the change.
        /// </summary>
        public IBrush Foreground => new SolidColorBrush(_color);
        public IBrush Background => new SolidColorBrush(_backgroundColor);

        public double ScrollSpeed
        {
            get => _scrollSpeed;
            // Unlike FontSize, a non-finite speed resets to 1 instead of keeping the current
            // value.
            set => SetProperty(ref _scrollSpeed, double.IsFinite(value) ? Math.Clamp(value, 0.1, 5) : 1);
        }

        public double ScrollPosition
        {
            get => _scrollPosition;
            set => SetProperty(ref _scrollPosition, double.IsFinite(value) ? Math.Max(0, value) : 0);
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set => SetProperty(ref _isPlaying, value);
        }

        public bool IsMirrored
        {
            get => _isMirrored;
            set => SetProperty(ref _isMirrored, value);
        }

        public double Opacity
        {
            get => _opacity;
            // The lower limit of 0.1 keeps text from being set fully transparent through this
            // setter.
            set => SetProperty(ref _opacity, Math.Max(0.1, Math.Min(1, value)));
        }

        public double BackgroundOpacity
        {
            get => _backgroundOpacity;
            set => SetProperty(ref _backgroundOpacity, Math.Max(0, Math.Min(1, value)));
        }

        public TextAlignment TextAlignment
        {
            get => _textAlignment;
            // Any value other than Left, Right or Justify becomes Center. LoadSettings writes the
            // field directly and skips this mapping.
            set => SetProperty(ref _textAlignment,
                value is TextAlignment.Left or TextAlignment.Right
                    or TextAlignment.Justify ? value : TextAlignment.Center);
        }

        public double LineHeight
        {
            get => _lineHeight;
            set
            {
                var normalized = double.IsFinite(value) ? Math.Clamp(value, 1, 3) : _lineHeight;
                if (SetProperty(ref _lineHeight, normalized))
                {
                    OnPropertyChanged(nameof(TextLineHeight));
                }
            }
        }

        public double TextLineHeight => FontSize * LineHeight;

        /// <summary>
        /// Horizontal padding in pixels (from text edge to screen edge at a 1920 px wide reference).
        /// </summary>
        public double HorizontalPadding
        {
            get => _horizontalPadding;
            set
            {
                // Non-finite input is ignored; anything else is clamped to 10..200 px.
                if (!double.IsFinite(value))
                    return;

                var normalized = Math.Clamp(value, 10, 200);
                // This returns only when both the pixels and the percent mode are unchanged, so
                // setting the same pixel value still clears a stored percent.
                if (_horizontalPadding == normalized && _horizontalPaddingPercent is null)
                    return;
                // Pixel mode replaces percent mode, so HorizontalPaddingPercent changes too and is
                // notified.
                _horizontalPaddingPercent = null;
                _horizontalPadding = normalized;
                OnPropertyChanged(nameof(HorizontalPadding));
                OnPropertyChanged(nameof(HorizontalPaddingPercent));
                // This setter skips SetProperty, so it saves by itself and checks the loading flag
                // itself.
                if (!_isLoading)
                    SaveSettings();
            }
        }

        public double HorizontalPaddingPercent
        {
            // Without a stored percent, it is derived from pixels at the 1920 px reference, e.g.
            // 96 px gives 5%.
            get => _horizontalPaddingPercent ?? _horizontalPadding * 100d / 1920;
            set
            {
                if (!double.IsFinite(value))
                    return;
                var normalized = TeleprompterPadding.NormalizePercent(value);
                if (_horizontalPaddingPercent == normalized)
                    return;
                _horizontalPaddingPercent = normalized;
                OnPropertyChanged(nameof(HorizontalPaddingPercent));
                // LoadSettings assigns the field directly and never reaches this setter, so saving
                // here is not gated on _isLoading.
                SaveSettings();
            }
        }

        internal double? SavedHorizontalPaddingPercent => _horizontalPaddingPercent;

        /// <summary>
        /// The stored percent, when present, is passed along with the pixel value for
        /// TeleprompterPadding to resolve against the given width.
        /// </summary>
        public double ResolveHorizontalPadding(double width) =>
            TeleprompterPadding.Resolve(width, _horizontalPaddingPercent, _horizontalPadding);

        /// <summary>
        /// Синхронизирует вертикальную позицию между окном суфлёра и окном предпросмотра.
        /// </summary>
        public event Action? ScrollResetRequested;
        public event Action<double>? ScrollDeltaRequested;

        /// <summary>
        /// When a view has subscribed, it owns the scroll position and only the event runs;
        /// otherwise the property is reset.
        /// </summary>
        public void ResetScroll()
        {
            if (ScrollResetRequested is { } requestReset)
            {
                requestReset();
                return;
            }

            ScrollPosition = 0;
        }

        public void TogglePlay() => IsPlaying = !IsPlaying;

        public void ScrollByLines(int direction)
        {
            // The step is at least 120 px, otherwise two text lines: 48 × 1.5 × 2 = 144. Only the
            // sign of direction is used, and 0 gives no movement.
            var delta = Math.Sign(direction) * Math.Max(120, TextLineHeight * 2);
            if (ScrollDeltaRequested is { } requestDelta)
            {
                requestDelta(delta);
                return;
            }

            ScrollPosition = Math.Max(0, ScrollPosition + delta);
        }

        public void ToggleMirror() => IsMirrored = !IsMirrored;

        /// <summary>
        /// Decreasing stops at the FontSize minimum of 5.
        /// </summary>
        public void IncreaseFontSize() => FontSize += 4;
        public void DecreaseFontSize() => FontSize -= 4;
        /// <summary>
        /// These limits match the ScrollSpeed setter's 0.1..5 range.
        /// </summary>
        public void IncreaseSpeed() => ScrollSpeed = Math.Min(5, ScrollSpeed + 0.2);
        public void DecreaseSpeed() => ScrollSpeed = Math.Max(0.1, ScrollSpeed - 0.2);
        public IReadOnlyList<string> FontFamilies { get; } = GetSystemFontFamilies();

        private static IReadOnlyList<string> GetSystemFontFamilies()
        {
            try
            {
                var fonts = FontManager.Current;
                var result = new List<string>();
                foreach (var f in fonts.SystemFonts)
                {
                    result.Add(f.Name);
                }

                // The default string comparer sorts by the current culture.
                result.Sort();
                return result;
            }
            catch
            {
                // If enumerating system fonts throws for any reason, this fixed list is offered
                // instead.
                return new[] { "Arial", "Times New Roman", "Calibri", "Segoe UI", "Helvetica" };
            }
        }
        public IReadOnlyList<FontWeight> SimpleFontWeights { get; } = new[] { FontWeight.Normal, FontWeight.Bold };

        /// <summary>
        /// Only weight 700 counts as bold; any other weight, e.g. 600, toggles to Bold.
        /// </summary>
        public ICommand ToggleBoldCommand => _toggleBoldCommand ??= new Command(() => FontWeight = (int)FontWeight == 700 ? FontWeight.Normal : FontWeight.Bold);
        public ICommand ToggleItalicCommand => _toggleItalicCommand ??= new Command(() => FontStyle = FontStyle == FontStyle.Italic ? FontStyle.Normal : FontStyle.Italic);
        public ICommand ToggleUnderlineCommand => _toggleUnderlineCommand ??= new Command(() => IsUnderlined = !IsUnderlined);

        private ICommand? _toggleBoldCommand;
        private ICommand? _toggleItalicCommand;
        private ICommand? _toggleUnderlineCommand;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // Equal values return early, so unchanged assignments neither notify nor save.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            // Playback state and scroll position change often and are not stored; nothing saves
            // while settings are loading.
            if (!_isLoading && propertyName != nameof(ScrollPosition) && propertyName != nameof(IsPlaying))
            {
                SaveSettings();
            }
            return true;
        }

        private bool _isLoading;

        public void LoadSettings()
        {
            // The flag blocks saves from property writes that happen in response to load
            // notifications, so half-loaded state is not written back.
            _isLoading = true;
            try
            {
                var settings = _appSettings.TeleprompterSettings;
                // With no stored settings, every current value is kept.
                if (settings is null)
                {
                    _isLoading = false;
                    return;
                }

                // Legacy text is kept only for import and is written back unchanged on each save,
                // so it stays available.
                _legacyGlobalText = settings.Text;
                _isProjectionEnabled = settings.ProjectionEnabled;
                OnPropertyChanged(nameof(IsProjectionEnabled));
                // Defaults are 48 for font size and 1.5 for line height; the same ranges as the
                // setters apply.
                _fontSize = double.IsFinite(settings.FontSize) ? Math.Max(settings.FontSize, 5) : 48;
                _fontFamily = new FontFamily(settings.FontFamily);
                _lineHeight = double.IsFinite(settings.LineHeight) ? Math.Clamp(settings.LineHeight, 1, 3) : 1.5;
                _fontWeight = (FontWeight)settings.FontWeight;
                _fontStyle = settings.IsItalic ? FontStyle.Italic : FontStyle.Normal;
                _textDecorations = settings.IsUnderlined ? Avalonia.Media.TextDecorations.Underline : null;
                // A colour that cannot be parsed keeps its current value.
                if (Color.TryParse(settings.TextColor, out var parsedColor))
                    _color = parsedColor;
                if (Color.TryParse(settings.BackgroundColor, out var parsedBackground))
                    _backgroundColor = parsedBackground;
                _scrollSpeed = double.IsFinite(settings.ScrollSpeed) ? Math.Clamp(settings.ScrollSpeed, 0.1, 5) : 1;
                _isMirrored = settings.IsMirrored;
                _backgroundOpacity = settings.BackgroundOpacity;
                _textAlignment = (TextAlignment)settings.TextAlignment;
                _horizontalPadding = double.IsFinite(settings.HorizontalPadding) ? Math.Clamp(settings.HorizontalPadding, 10, 200) : BaseScrollPixelsPerSecond;
                _horizontalPaddingPercent = settings.HorizontalPaddingPercent is { } percent && double.IsFinite(percent)
                    ? TeleprompterPadding.NormalizePercent(percent)
                    : null;

                // Notifications are raised only after all fields are assigned, so handlers see a
                // consistent set.
                OnPropertyChanged(nameof(HasLegacyGlobalText));
                _importLegacyTextCommand?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(FontSize));
                OnPropertyChanged(nameof(FontSizeSliderValue));
                OnPropertyChanged(nameof(LineHeight));
                OnPropertyChanged(nameof(TextLineHeight));
                OnPropertyChanged(nameof(FontFamily));
                OnPropertyChanged(nameof(FontWeight));
                OnPropertyChanged(nameof(FontStyle));
                OnPropertyChanged(nameof(TextDecorations));
                OnPropertyChanged(nameof(IsUnderlined));
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(BackgroundColor));
                OnPropertyChanged(nameof(Foreground));
                OnPropertyChanged(nameof(Background));
                OnPropertyChanged(nameof(ScrollSpeed));
                OnPropertyChanged(nameof(IsMirrored));
                OnPropertyChanged(nameof(BackgroundOpacity));
                OnPropertyChanged(nameof(TextAlignment));
                OnPropertyChanged(nameof(HorizontalPadding));
                OnPropertyChanged(nameof(HorizontalPaddingPercent));
            }
            catch (Exception)
            {
            }
            finally
            {
                // An exception during loading leaves the fields assigned so far in place; the flag
                // is cleared on every path.
                _isLoading = false;
            }
        }

        public void SaveSettings()
        {
            try
            {
                // Each save writes a full snapshot, so every persisted field must appear here.
                _appSettings.TeleprompterSettings = new CallaVia.Studio.Services.TeleprompterSettingsDto
                {
                    Text = _legacyGlobalText,
                    ProjectionEnabled = _isProjectionEnabled,
                    FontSize = _fontSize,
                    LineHeight = _lineHeight,
                    FontFamily = _fontFamily.Name,
                    FontWeight = (int)_fontWeight,
                    IsItalic = _fontStyle == FontStyle.Italic,
                    IsUnderlined = _textDecorations != null,
                    TextColor = _color.ToString(),
                    BackgroundColor = _backgroundColor.ToString(),
                    ScrollSpeed = _scrollSpeed,
                    IsMirrored = _isMirrored,
                    BackgroundOpacity = _backgroundOpacity,
                    TextAlignment = (int)_textAlignment,
                    HorizontalPadding = _horizontalPadding,
                    HorizontalPaddingPercent = _horizontalPaddingPercent
                };
                _appSettings.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
