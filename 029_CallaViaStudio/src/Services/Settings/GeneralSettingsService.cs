/*
 * Exposes the general UI preferences held in AppSettings, which are language, theme mode and three
 * startup and recording flags, produces hashed snapshots of them, and applies one field change at
 * a time. Apply takes the shared mutation gate. ApplyCore then records the prior state and applies
 * the change to both the live Avalonia application or localization manager and AppSettings. If
 * that fails, it restores the field and reports RolledBack or Uncertain; if it succeeds, it
 * notifies observers of Changed and lets NativeSettingsPersistence decide durability. Mutation
 * must run on the UI thread, which ApplyCore and the gate verify.
 */
using Avalonia;
using Avalonia.Styling;
using System.Text.Json;
using System.Security.Cryptography;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.Settings;

public sealed class GeneralSettingsService : INativeStudioSettings<GeneralSettingsSnapshot, GeneralSettingsChange>
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Random per-instance prefix for revisions, so a revision from one service lifetime never
    /// equals one from another even when the settings hash is the same.
    /// </summary>
    private readonly string _lifetimeId = Guid.NewGuid().ToString("N");

    public GeneralSettingsService(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Any stored value other than "en", including null or "de", reads as "ru"; Capture reports
    /// such values as not valid.
    /// </summary>
    public string Language => _settings.UiLanguage == "en" ? "en" : "ru";
    /// <summary>
    /// A null or unrecognized mode falls back to the legacy dark flag: a null mode with UiDarkTheme
    /// true reads as "dark".
    /// </summary>
    public string ThemeMode => _settings.UiThemeMode is "auto" or "light" or "dark"
        ? _settings.UiThemeMode
        : _settings.UiDarkTheme ? "dark" : "light";
    public bool CheckForUpdatesOnStartup => _settings.CheckForUpdatesOnStartup;
    public bool OpenLastProjectOnStartup => _settings.OpenLastProjectOnStartup;
    public bool GroupRecordingsByAppSession => _settings.GroupRecordingsByAppSession;

    public event Action<GeneralSettingsField>? Changed;

    public GeneralSettingsSnapshot Capture()
    {
        var values = new GeneralSettingsValues(
            Language,
            ThemeMode,
            CheckForUpdatesOnStartup,
            OpenLastProjectOnStartup,
            GroupRecordingsByAppSession);
        // Raw values outside the known set are hashed as "unknown", so two different unrecognized
        // strings give the same revision; UiDarkTheme is hashed even when the mode makes it
        // irrelevant.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            language = _settings.UiLanguage is "ru" or "en" ? _settings.UiLanguage : "unknown",
            theme = _settings.UiThemeMode is null or "auto" or "light" or "dark" ? _settings.UiThemeMode : "unknown",
            _settings.UiDarkTheme,
            _settings.CheckForUpdatesOnStartup,
            _settings.OpenLastProjectOnStartup,
            _settings.GroupRecordingsByAppSession
        });
        var revision = _lifetimeId + ":" + Convert.ToHexStringLower(SHA256.HashData(bytes));
        var currentCulture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var themeVariant = Application.Current?.ActualThemeVariant == ThemeVariant.Light
            ? "light"
            : Application.Current?.ActualThemeVariant == ThemeVariant.Dark
                ? "dark"
                : "unknown";
        // The validity flag is computed from the raw stored values, unlike Values, which holds the
        // normalized ones; the culture and theme variant report what the running application
        // actually uses, which can differ from the stored preference.
        return new GeneralSettingsSnapshot(
            revision,
            values,
            _settings.UiLanguage is "ru" or "en" &&
            _settings.UiThemeMode is null or "auto" or "light" or "dark",
            _settings.HasSettingsStore,
            LocalizationManager.Instance.ActiveLanguage,
            currentCulture is "ru" or "en" ? currentCulture : "unknown",
            themeVariant);
    }

    public SettingsApplyOutcome<GeneralSettingsSnapshot> Apply(GeneralSettingsChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // If the shared gate is already entered, the change is rejected with a fresh snapshot
        // instead of waiting; the finally below releases the gate even when ApplyCore throws.
        if (!_settings.NativePreferenceMutations.TryEnter())
        {
            return new SettingsApplyOutcome<GeneralSettingsSnapshot>(
                SettingsCommitPhases.Rejected,
                false,
                SettingsDurabilityStates.NotAttempted,
                false,
                "native_settings_busy",
                Capture());
        }
        try { return ApplyCore(change); }
        finally { _settings.NativePreferenceMutations.Exit(); }
    }

    private SettingsApplyOutcome<GeneralSettingsSnapshot> ApplyCore(GeneralSettingsChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // Raw fields, the requested theme variant and, for language changes only, the localization
        // state are saved before anything changes, so RestoreField can put them back exactly,
        // including values the normalized snapshot hides.
        var before = Capture();
        var rawLanguage = _settings.UiLanguage;
        var rawTheme = _settings.UiThemeMode;
        var rawDark = _settings.UiDarkTheme;
        var requestedTheme = Application.Current?.RequestedThemeVariant;
        var culture = change.Field == GeneralSettingsField.Language
            ? LocalizationManager.Instance.CaptureState()
            : null;
        var themeVariant = change.Text switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
        // Language always counts as changed. A theme change is skipped only when the reported
        // mode, the requested variant and the stored dark flag already match what ApplyNative
        // would set; with no running application it counts as changed, and the short-circuit keeps
        // Application.Current from being dereferenced. Example: "auto" while the actual variant is
        // Dark expects UiDarkTheme true.
        var changed = change.Field switch
        {
            GeneralSettingsField.Language => true,
            GeneralSettingsField.Theme => ThemeMode != change.Text ||
                Application.Current is null ||
                requestedTheme != themeVariant ||
                rawDark != (change.Text == "dark" || change.Text == "auto" &&
                            Application.Current.ActualThemeVariant != ThemeVariant.Light),
            GeneralSettingsField.CheckForUpdates => CheckForUpdatesOnStartup != change.Flag,
            GeneralSettingsField.OpenLastProject => OpenLastProjectOnStartup != change.Flag,
            GeneralSettingsField.GroupRecordings => GroupRecordingsByAppSession != change.Flag,
            _ => throw new ArgumentOutOfRangeException(nameof(change))
        };
        if (changed)
        {
            // If applying throws, the field is restored; a failing restore is swallowed and
            // reported as Uncertain instead of RolledBack. Observers are notified either way so
            // they re-read the current state, and no save is attempted.
            try { ApplyNative(change); }
            catch (Exception)
            {
                var rollbackSucceeded = false;
                try
                {
                    RestoreField(change.Field, before.Values, rawLanguage, rawTheme, rawDark, requestedTheme, culture);
                    rollbackSucceeded = true;
                }
                catch (Exception) { }
                var notified = NotifyChanged(change.Field);
                return new SettingsApplyOutcome<GeneralSettingsSnapshot>(
                    rollbackSucceeded ? SettingsCommitPhases.RolledBack : SettingsCommitPhases.Uncertain,
                    false,
                    SettingsDurabilityStates.NotAttempted,
                    notified,
                    rollbackSucceeded
                        ? "general_settings_runtime_failed"
                        : "general_settings_runtime_uncertain",
                    Capture());
            }
        }
        // Observers are notified only for a real change; with no change the flag stays true and
        // the save still runs.
        var observersNotified = !changed || NotifyChanged(change.Field);

        return NativeSettingsPersistence.Save(_settings, changed, observersNotified, Capture);
    }

    private void ApplyNative(GeneralSettingsChange change)
    {
        switch (change.Field)
        {
            case GeneralSettingsField.Language:
                // The culture is switched before the stored value, so a failing SetCulture leaves
                // UiLanguage untouched.
                LocalizationManager.Instance.SetCulture(change.Text!);
                _settings.UiLanguage = change.Text!;
                break;
            case GeneralSettingsField.Theme:
                // Without a running application this throws, which sends the change into
                // ApplyCore's rollback path; RestoreField then throws as well, so the outcome is
                // Uncertain.
                var app = Application.Current ?? throw new InvalidOperationException(
                    "An active application is required.");
                app.RequestedThemeVariant = change.Text switch
                {
                    "light" => ThemeVariant.Light,
                    "dark" => ThemeVariant.Dark,
                    _ => ThemeVariant.Default
                };
                _settings.UiThemeMode = change.Text!;
                // The legacy dark flag mirrors the mode; for "auto" it reads the actual variant
                // after the request has been set.
                _settings.UiDarkTheme = change.Text == "dark" ||
                    (change.Text == "auto" && app.ActualThemeVariant != ThemeVariant.Light);
                break;
            case GeneralSettingsField.CheckForUpdates:
                _settings.CheckForUpdatesOnStartup = change.Flag!.Value;
                break;
            case GeneralSettingsField.OpenLastProject:
                _settings.OpenLastProjectOnStartup = change.Flag!.Value;
                break;
            case GeneralSettingsField.GroupRecordings:
                _settings.GroupRecordingsByAppSession = change.Flag!.Value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(change));
        }
    }

    /// <summary>
    /// Restores only the field being changed: language and theme from the raw values captured
    /// before the change, and flags from the snapshot values, which equal the raw booleans.
    /// </summary>
    private void RestoreField(
        GeneralSettingsField field,
        GeneralSettingsValues before,
        string rawLanguage,
        string rawTheme,
        bool rawDark,
        ThemeVariant? requestedTheme,
        LocalizationManager.CultureState? culture)
    {
        switch (field)
        {
            case GeneralSettingsField.Language:
                _settings.UiLanguage = rawLanguage;
                LocalizationManager.Instance.RestoreState(culture!);
                break;
            case GeneralSettingsField.Theme:
                _settings.UiThemeMode = rawTheme;
                _settings.UiDarkTheme = rawDark;
                (Application.Current ?? throw new InvalidOperationException())
                    .RequestedThemeVariant = requestedTheme;
                break;
            case GeneralSettingsField.CheckForUpdates:
                _settings.CheckForUpdatesOnStartup = before.CheckForUpdatesOnStartup;
                break;
            case GeneralSettingsField.OpenLastProject:
                _settings.OpenLastProjectOnStartup = before.OpenLastProjectOnStartup;
                break;
            case GeneralSettingsField.GroupRecordings:
                _settings.GroupRecordingsByAppSession = before.GroupRecordingsByAppSession;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(field));
        }
    }

    private bool NotifyChanged(GeneralSettingsField field)
    {
        var exceptionObserved = false;
        // Each subscriber is invoked separately so one throwing observer does not stop the rest;
        // the result is false if any of them threw.
        foreach (Action<GeneralSettingsField> observer in Changed?.GetInvocationList() ?? [])
        {
            try { observer(field); }
            catch (Exception)
            {
                exceptionObserved = true;
            }
        }

        return !exceptionObserved;
    }
}
