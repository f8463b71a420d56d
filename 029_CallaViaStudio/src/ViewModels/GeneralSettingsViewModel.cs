/*
 * Exposes the general settings page. Language, theme, startup options and recording grouping are
 * read from GeneralSettingsService and written through ApplySetting, while the output directory
 * and the takes-menu flag are forwarded to RecordSettingsViewModel. GeneralThemeOption pairs each
 * allowed theme-mode string with a localized label, and that label is refreshed when the language
 * changes. The setters raise no notifications themselves. Instead, the view model listens to the
 * service's Changed event and to the record settings' PropertyChanged event, raises its own
 * property changes from them, and recomputes the output path preview where the path can change.
 * Dispose removes the handlers that the constructor adds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Styling;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels;

public sealed class GeneralThemeOption : BaseViewModel
{
    private readonly string _resourceKey;

    /// <summary>
    /// Rejects any value that the theme-mode contract does not allow. The resource key capitalizes
    /// the first letter, so "light" reads its label from "General_ThemeLight".
    /// </summary>
    public GeneralThemeOption(string value)
    {
        if (!GeneralSettingsContract.GetField(GeneralSettingsField.ThemeMode).AllowedStrings.Contains(value))
        {
            throw new ArgumentException("Choose a supported native theme mode.", nameof(value));
        }

        Value = value;
        _resourceKey = "General_Theme" + char.ToUpperInvariant(value[0]) + value[1..];
        RefreshLabel();
    }

    public string Value { get; }

    /// <summary>
    /// Returns the localized label rather than the raw mode string.
    /// </summary>
    public override string ToString() => Label;

    private string _label = string.Empty;
    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }

    /// <summary>
    /// Reads the label for the current language. The owning view model calls this for each option
    /// when the language changes.
    /// </summary>
    internal void RefreshLabel() => Label = LocalizationManager.Instance.Get(_resourceKey);
}

public sealed class GeneralSettingsViewModel : BaseViewModel, IDisposable
{
    private readonly Services.Settings.GeneralSettingsService _settings;
    private readonly RecordSettingsViewModel _recordSettings;
    private readonly Services.Recording.RecordedTakeOrigins? _takeOrigins;
    private readonly IReadOnlyList<GeneralThemeOption> _themeOptions;

    public GeneralSettingsViewModel(
        Services.Settings.GeneralSettingsService settings,
        RecordSettingsViewModel recordSettings,
        Services.Recording.RecordedTakeOrigins? takeOrigins = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _recordSettings = recordSettings;
        _takeOrigins = takeOrigins;
        // The options are built before the handlers are attached, because the language handler
        // walks this list.
        _themeOptions = BuildThemeOptions();
        _settings.Changed += OnGeneralSettingsChanged;
        _recordSettings.PropertyChanged += OnRecordSettingsPropertyChanged;
        // Take origins are optional. When they are given, a change of the current presentation
        // recomputes the preview.
        if (_takeOrigins != null)
        {
            _takeOrigins.CurrentPresentationChanged += RefreshOutputPathPreview;
        }

        // Fills the preview once, so it has a value before the first change event arrives.
        RefreshOutputPathPreview();
    }

    public string Language
    {
        get => _settings.Language;
        set
        {
            // Any value other than "en" is treated as Russian, so "de" or null becomes "ru".
            var normalized = value == "en" ? "en" : "ru";
            if (Language == normalized)
            {
                return;
            }

            ApplySetting(GeneralSettingsChange.FromText(GeneralSettingsField.Language, normalized));
        }
    }

    /// <summary>
    /// True when the Russian interface language is the active selection.
    /// </summary>
    public bool IsRussianLanguage => Language == "ru";

    public bool IsEnglishLanguage => Language == "en";

    public int LanguageIndex
    {
        // Index 0 is Russian and 1 is English. The setter ignores any other index, such as -1.
        get => Language == "en" ? 1 : 0;
        set
        {
            if (value is 0 or 1)
            {
                Language = value == 1 ? "en" : "ru";
            }
        }
    }

    public string ThemeMode
    {
        get => _settings.ThemeMode;
        set
        {
            // Unknown modes fall back to "auto".
            var normalized = value is "auto" or "light" or "dark" ? value : "auto";
            if (ThemeMode == normalized)
            {
                return;
            }

            ApplySetting(GeneralSettingsChange.FromText(GeneralSettingsField.ThemeMode, normalized));
        }
    }

    public bool IsAutoTheme => ThemeMode == "auto";
    public bool IsLightTheme => ThemeMode == "light";
    public bool IsExplicitDarkTheme => ThemeMode == "dark";

    public IReadOnlyList<GeneralThemeOption> ThemeOptions => _themeOptions;

    public GeneralThemeOption? SelectedThemeOption
    {
        // Matches by mode string. Returns null when ThemeMode has no option in the list.
        get => _themeOptions.FirstOrDefault(option => option.Value == ThemeMode);
        set
        {
            // Only options taken from ThemeOptions are accepted, and null is ignored.
            if (value != null && _themeOptions.Contains(value))
            {
                ThemeMode = value.Value;
            }
        }
    }

    /// <summary>
    /// Builds one option per allowed string, in the contract's order. Each constructor checks its
    /// value again.
    /// </summary>
    private static IReadOnlyList<GeneralThemeOption> BuildThemeOptions() =>
        GeneralSettingsContract.GetField(GeneralSettingsField.ThemeMode).AllowedStrings
            .Select(value => new GeneralThemeOption(value))
            .ToImmutableArray();

    // Bound only to explicit Light/Dark choices; Auto means the system controls the variant.
    public bool IsDarkTheme
    {
        // Reads the variant actually in effect, so in auto mode it follows the system. With no
        // running Application it reports dark, because null differs from Light.
        get => Application.Current?.ActualThemeVariant != ThemeVariant.Light;
        set => ThemeMode = value ? "dark" : "light";
    }

    public bool CheckForUpdatesOnStartup
    {
        get => _settings.CheckForUpdatesOnStartup;
        set
        {
            if (CheckForUpdatesOnStartup == value)
            {
                return;
            }

            ApplySetting(GeneralSettingsChange.FromBoolean(GeneralSettingsField.CheckForUpdatesOnStartup, value));
        }
    }

    public string OutputDirectory
    {
        // The change notification for this property comes from OnRecordSettingsPropertyChanged,
        // not from this setter.
        get => _recordSettings.OutputDirectory;
        set
        {
            if (_recordSettings.OutputDirectory == value)
            {
                return;
            }

            _recordSettings.OutputDirectory = value;
        }
    }

    public bool GroupRecordingsByAppSession
    {
        get => _settings.GroupRecordingsByAppSession;
        set
        {
            if (GroupRecordingsByAppSession == value)
            {
                return;
            }

            ApplySetting(GeneralSettingsChange.FromBoolean(GeneralSettingsField.GroupRecordingsByAppSession, value));
        }
    }

    public bool OpenTakesMenuAfterRecording
    {
        get => _recordSettings.OpenTakesMenuAfterRecording;
        set => _recordSettings.OpenTakesMenuAfterRecording = value;
    }

    private string _outputPathPreview = string.Empty;
    public string OutputPathPreview
    {
        get => _outputPathPreview;
        private set
        {
            if (_outputPathPreview == value)
            {
                return;
            }

            _outputPathPreview = value;
            OnPropertyChanged();
        }
    }

    private bool _hasOutputPathError;
    public bool HasOutputPathError
    {
        get => _hasOutputPathError;
        private set
        {
            if (_hasOutputPathError == value)
            {
                return;
            }

            _hasOutputPathError = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// GetFolderPath returns an empty string when the shared Videos folder does not exist on the
    /// system.
    /// </summary>
    public bool HasCommonVideosDirectory =>
        !string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos));

    internal string GetOutputDirectorySearchRoot() => _recordSettings.GetOutputDirectorySearchRoot();

    internal void UseLiteralOutputDirectory(string directory) =>
        _recordSettings.UseLiteralOutputDirectory(directory);

    /// <summary>Resolves the template against the current session to preview a real path.</summary>
    public void RefreshOutputPathPreview()
    {
        // Resolves the stored template to a concrete path for display. Only format, argument and
        // not-supported errors become the localized error message and set the error flag; any
        // other exception propagates to the caller.
        try
        {
            OutputPathPreview = _recordSettings.ResolveOutputDirectory(OutputDirectory, null, true);
            HasOutputPathError = false;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException)
        {
            OutputPathPreview = LocalizationManager.Instance.Get("General_PathError");
            Engine.Diagnostics.DiagnosticsLogger.Warn("GeneralSettingsViewModel", $"Invalid recording path: {ex}");
            HasOutputPathError = true;
        }
    }

    /// <summary>Sets a rooted literal path. The literal controls its root; literal braces never resolve.</summary>
    public void UseVideosDirectory(bool common)
    {
        if (common && !HasCommonVideosDirectory)
        {
            // No shared Videos folder on this system: keep the current path.
            return;
        }
        // Appends a "CallaVia" folder below the user or shared Videos directory and stores the
        // result as a literal path.
        UseLiteralOutputDirectory(Path.Combine(RecordingPathTemplate.VideosDirectory(common), "CallaVia"));
    }

    /// <summary>
    /// Inserts <c>{presentation}</c>, <c>{date}</c>, or <c>{session}</c> at the given
    /// selection, replacing the selected text. A literal path is converted into a
    /// validated pattern when this contextual action is first used. Returns the new caret.
    /// </summary>
    public int InsertOutputPathPlaceholder(string placeholder, int selectionStart, int selectionEnd)
    {
        if (placeholder is not ("presentation" or "date" or "session"))
        {
            throw new ArgumentOutOfRangeException(nameof(placeholder));
        }

        var current = OutputDirectory;
        // Min and max accept a selection made from right to left, so (5, 2) becomes 2..5. The
        // clamp keeps both ends inside the text.
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, current.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, current.Length);
        var head = current[..start];
        var tail = current[end..];
        // A literal path is escaped before the token goes in, so any braces already in it stay
        // plain text in the new template.
        if (!_recordSettings.IsOutputPathTemplate)
        {
            head = RecordingPathTemplate.EscapeLiteral(head);
            tail = RecordingPathTemplate.EscapeLiteral(tail);
        }

        // The doubled braces in the interpolated string yield single braces, so "date" becomes
        // "{date}".
        var token = $"{{{placeholder}}}";
        // Example with a template already in place: the text X\Y with the caret at 2 gives head X\
        // and tail Y. The new text is X\{session}Y, and the returned caret is 2 + 9 = 11. Escaping
        // can lengthen head, so the caret counts the head as escaped.
        _recordSettings.ApplyOutputPathTemplate(head + token + tail);
        RefreshOutputPathPreview();
        // Keep typing continuity: caret lands just after the inserted token.
        return head.Length + token.Length;
    }

    /// <summary>Replaces the path with a built-in preset rooted below the validated literal search root.</summary>
    /// <remarks>
    /// A preset replaces the current intent deliberately (unlike chip insertion, which keeps
    /// hand edits). It rebuilds the pattern from the validated root and appends a fixed tail.
    /// </remarks>
    public void ApplyOutputPathPreset(string preset)
    {
        // A hand-edited path that does not validate has no root; wait until it validates.
        if (HasOutputPathError)
        {
            return;
        }

        // Escape the root so braces in it cannot be read as placeholders.
        var root = RecordingPathTemplate.EscapeLiteral(_recordSettings.GetOutputDirectorySearchRoot());
        // An unknown preset name yields the bare root. For "date" the result is the root, then
        // {date}, then {presentation}, joined by Path.Combine.
        var template = preset switch
        {
            "presentation" => Path.Combine(root, "{presentation}"),
            "date" => Path.Combine(root, "{date}", "{presentation}"),
            "session" => Path.Combine(root, "{presentation}", "{session}"),
            _ => root
        };
        _recordSettings.ApplyOutputPathTemplate(template);
        RefreshOutputPathPreview();
    }

    public bool OpenLastProjectOnStartup
    {
        get => _settings.OpenLastProjectOnStartup;
        set
        {
            if (OpenLastProjectOnStartup == value)
            {
                return;
            }

            ApplySetting(GeneralSettingsChange.FromBoolean(GeneralSettingsField.OpenLastProjectOnStartup, value));
        }
    }

    private void ApplySetting(GeneralSettingsChange change)
    {
        var outcome = _settings.Apply(change);
        // The change counts as stored only when it was applied, its persistence state is neither
        // failed nor unknown, and UI observers were notified.
        var persisted = outcome.Outcome == "applied"
            && outcome.PersistenceState is not ("failed" or "unknown")
            && outcome.UiObserversNotified;
        // Debug.Assert is compiled only in debug builds, so in release a failed save is not
        // reported here.
        Debug.Assert(persisted, "General settings persistence failed.");
    }

    private void OnGeneralSettingsChanged(GeneralSettingsField field)
    {
        switch (field)
        {
            case GeneralSettingsField.Language:
                // Labels are refreshed before SelectedThemeOption is raised, so the selected item
                // shows its text in the new language.
                foreach (var option in _themeOptions)
                {
                    option.RefreshLabel();
                }

                OnPropertyChanged(nameof(SelectedThemeOption));
                OnPropertyChanged(nameof(Language));
                OnPropertyChanged(nameof(LanguageIndex));
                OnPropertyChanged(nameof(IsRussianLanguage));
                OnPropertyChanged(nameof(IsEnglishLanguage));
                // Recompute the localized "invalid path" message against the new UI language
                // so it is not left stale in the other tongue.
                RefreshOutputPathPreview();
                break;
            // A mode change also changes the derived flags and the matched option, so each of them
            // is raised.
            case GeneralSettingsField.ThemeMode:
                OnPropertyChanged(nameof(ThemeMode));
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(IsAutoTheme));
                OnPropertyChanged(nameof(IsLightTheme));
                OnPropertyChanged(nameof(IsExplicitDarkTheme));
                OnPropertyChanged(nameof(SelectedThemeOption));
                break;
            case GeneralSettingsField.CheckForUpdatesOnStartup:
                OnPropertyChanged(nameof(CheckForUpdatesOnStartup));
                break;
            case GeneralSettingsField.OpenLastProjectOnStartup:
                OnPropertyChanged(nameof(OpenLastProjectOnStartup));
                break;
            case GeneralSettingsField.GroupRecordingsByAppSession:
                OnPropertyChanged(nameof(GroupRecordingsByAppSession));
                RefreshOutputPathPreview();
                break;
            // Other fields raise nothing.
            default:
                return;
        }
    }

    private void OnRecordSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two record settings are mirrored here; other property names are ignored.
        if (e.PropertyName == nameof(RecordSettingsViewModel.OutputDirectory))
        {
            OnPropertyChanged(nameof(OutputDirectory));
            RefreshOutputPathPreview();
        }
        else if (e.PropertyName == nameof(RecordSettingsViewModel.OpenTakesMenuAfterRecording))
        {
            OnPropertyChanged(nameof(OpenTakesMenuAfterRecording));
        }
    }

    public void Dispose()
    {
        // Removes each handler the constructor added, so the sources no longer hold a reference to
        // this view model through their events.
        _settings.Changed -= OnGeneralSettingsChanged;
        _recordSettings.PropertyChanged -= OnRecordSettingsPropertyChanged;
        if (_takeOrigins != null)
        {
            _takeOrigins.CurrentPresentationChanged -= RefreshOutputPathPreview;
        }
    }
}
