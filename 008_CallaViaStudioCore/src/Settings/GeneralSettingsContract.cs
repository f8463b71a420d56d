using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Core.Settings;

/// <summary>
/// Describes one exact supported general setting.
/// </summary>
/// <remarks>Use this record for general-settings discovery, exact setting changes, and recognized default resets.</remarks>
public sealed record GeneralSettingsFieldDefinition
{
    /// <summary>
    /// Initializes one exact supported general setting descriptor.
    /// </summary>
    /// <param name="Field">The exact supported general setting represented by this field descriptor.</param>
    /// <param name="Id">The exact public field name accepted for the supported general setting.</param>
    /// <param name="ValueKind">The exact value kind accepted for the supported general setting.</param>
    /// <param name="AllowedStrings">The exact allowed string values, or an empty collection when the field is not closed.</param>
    /// <param name="EffectTiming">The exact apply timing reported by the supported general setting descriptor.</param>
    public GeneralSettingsFieldDefinition(
        GeneralSettingsField Field,
        string Id,
        string ValueKind,
        ImmutableArray<string> AllowedStrings,
        string EffectTiming)
    {
        // Nothing is validated here. The catalog in GeneralSettingsContract is the place where the
        // Id, ValueKind and AllowedStrings of each field are kept consistent.
        this.Field = Field;
        this.Id = Id;
        this.ValueKind = ValueKind;
        // A default ImmutableArray is not the same as an empty one. Calling Contains on a default
        // value throws, so a field used with FromText needs a real array. The catalog passes []
        // for its boolean fields.
        this.AllowedStrings = AllowedStrings;
        this.EffectTiming = EffectTiming;
    }

    /// <summary>
    /// Gets the exact supported general setting represented by this field descriptor.
    /// </summary>
    /// <value>The exact supported general setting represented by this field descriptor.</value>
    public GeneralSettingsField Field { get; init; }

    /// <summary>
    /// Gets the exact public field name accepted for the supported general setting.
    /// </summary>
    /// <value>The exact public field name accepted for the supported general setting.</value>
    public string Id { get; init; }

    /// <summary>
    /// Gets the exact value kind accepted for the supported general setting.
    /// </summary>
    /// <value>The exact value kind accepted for the supported general setting.</value>
    public string ValueKind { get; init; }

    /// <summary>
    /// Gets the exact allowed string values, or an empty collection when the field is not closed.
    /// </summary>
    /// <value>The exact allowed string values, or an empty collection when the field is not closed.</value>
    public ImmutableArray<string> AllowedStrings { get; init; }

    /// <summary>
    /// Gets the exact apply timing reported by the supported general setting descriptor.
    /// </summary>
    /// <value>The exact apply timing reported by the supported general setting descriptor.</value>
    public string EffectTiming { get; init; }
}

/// <summary>
/// Defines the exact global settings snapshot contract.
/// </summary>
/// <remarks>Use this projection for strict global settings persistence, settings descriptor inspection, reset policy, and safe callback state.</remarks>
public sealed record GeneralSettingsValues
{
    /// <summary>
    /// Initializes the exact global settings snapshot contract.
    /// </summary>
    /// <param name="Language">The normalized language value requested by the user.</param>
    /// <param name="ThemeMode">The normalized theme mode value requested by the user.</param>
    /// <param name="CheckForUpdatesOnStartup">The normalized startup update-check value requested by the user.</param>
    /// <param name="OpenLastProjectOnStartup">The normalized last-project restore value requested by the user.</param>
    /// <param name="GroupRecordingsByAppSession">The normalized session-grouping value used by future today-capture path resolution.</param>
    public GeneralSettingsValues(
        string Language,
        string ThemeMode,
        bool CheckForUpdatesOnStartup,
        bool OpenLastProjectOnStartup,
        bool GroupRecordingsByAppSession)
    {
        // The values are stored as given. Whether Language and ThemeMode hold catalog strings
        // depends on the code that builds this record, not on this constructor.
        this.Language = Language;
        this.ThemeMode = ThemeMode;
        this.CheckForUpdatesOnStartup = CheckForUpdatesOnStartup;
        this.OpenLastProjectOnStartup = OpenLastProjectOnStartup;
        this.GroupRecordingsByAppSession = GroupRecordingsByAppSession;
    }

    /// <summary>
    /// Gets the normalized language value requested by the user.
    /// </summary>
    /// <value>The normalized language value requested by the user.</value>
    public string Language { get; init; }

    /// <summary>
    /// Gets the normalized theme mode value requested by the user.
    /// </summary>
    /// <value>The normalized theme mode value requested by the user.</value>
    public string ThemeMode { get; init; }

    /// <summary>
    /// Gets the normalized startup update-check value requested by the user.
    /// </summary>
    /// <value>The normalized startup update-check value requested by the user.</value>
    public bool CheckForUpdatesOnStartup { get; init; }

    /// <summary>
    /// Gets the normalized last-project restore value requested by the user.
    /// </summary>
    /// <value>The normalized last-project restore value requested by the user.</value>
    public bool OpenLastProjectOnStartup { get; init; }

    /// <summary>
    /// Gets the normalized session-grouping value used by future today-capture path resolution.
    /// </summary>
    /// <value>The normalized session-grouping value used by future today-capture path resolution.</value>
    public bool GroupRecordingsByAppSession { get; init; }
}

/// <summary>
/// Carries one safe global-settings snapshot to host callbacks.
/// </summary>
/// <remarks>Use this record to notify hosts after a global settings change without exposing persisted configuration internals.</remarks>
public sealed record GeneralSettingsSnapshot : IStudioSettingsSnapshot
{
    /// <summary>
    /// Initializes one safe global-settings snapshot for host callbacks.
    /// </summary>
    /// <param name="ConfigurationToken">The active persisted configuration generation for the resulting settings state.</param>
    /// <param name="Values">The exact supported global settings values included in the notification.</param>
    /// <param name="ConfigurationRecognized">Whether the notification originated from recognized existing configuration.</param>
    /// <param name="PersistenceConfigured">Whether editor persistence is configured for the resulting settings state.</param>
    /// <param name="LocalizedLanguage">The exact selected localization after safe fallback.</param>
    /// <param name="CallbackLanguage">The exact safe language used to localize settings-change callback messages.</param>
    /// <param name="EffectiveTheme">The exact effective theme after applying the requested theme policy and platform state.</param>
    public GeneralSettingsSnapshot(
        string ConfigurationToken,
        GeneralSettingsValues Values,
        bool ConfigurationRecognized,
        bool PersistenceConfigured,
        string LocalizedLanguage,
        string CallbackLanguage,
        string EffectiveTheme)
    {
        // The snapshot only stores what it is handed. Persisted configuration internals stay out
        // because only the token, the values, two flags and three resolved strings are accepted.
        this.ConfigurationToken = ConfigurationToken;
        this.Values = Values;
        this.ConfigurationRecognized = ConfigurationRecognized;
        this.PersistenceConfigured = PersistenceConfigured;
        // LocalizedLanguage and CallbackLanguage are separate parameters, so the UI language and
        // the language used for callback messages can differ after fallback.
        this.LocalizedLanguage = LocalizedLanguage;
        this.CallbackLanguage = CallbackLanguage;
        // EffectiveTheme is a resolved theme, so it can differ from Values.ThemeMode. For example,
        // "auto" in Values can give "dark" here, depending on platform state.
        this.EffectiveTheme = EffectiveTheme;
    }

    /// <summary>
    /// Gets the active persisted configuration generation for the resulting settings state.
    /// </summary>
    /// <value>The active persisted configuration generation for the resulting settings state.</value>
    public string ConfigurationToken { get; init; }

    /// <summary>
    /// Gets the exact supported global settings values included in the notification.
    /// </summary>
    /// <value>The exact supported global settings values included in the notification.</value>
    public GeneralSettingsValues Values { get; init; }

    /// <summary>
    /// Gets whether the notification originated from recognized existing configuration.
    /// </summary>
    /// <value>
    /// <see langword="true"/> when the notification originated from recognized existing configuration; otherwise <see langword="false"/>.
    /// </value>
    public bool ConfigurationRecognized { get; init; }

    /// <summary>
    /// Gets whether editor persistence is configured for the resulting settings state.
    /// </summary>
    /// <value><see langword="true"/> when editor persistence is configured for the resulting settings state; otherwise <see langword="false"/>.</value>
    public bool PersistenceConfigured { get; init; }

    /// <summary>
    /// Gets the exact selected localization after safe fallback.
    /// </summary>
    /// <value>The exact selected localization after safe fallback.</value>
    public string LocalizedLanguage { get; init; }

    /// <summary>
    /// Gets the exact safe language used to localize settings-change callback messages.
    /// </summary>
    /// <value>The exact safe language used to localize settings-change callback messages.</value>
    public string CallbackLanguage { get; init; }

    /// <summary>
    /// Gets the exact effective theme after applying the requested theme policy and platform state.
    /// </summary>
    /// <value>The exact effective theme after applying the requested theme policy and platform state.</value>
    public string EffectiveTheme { get; init; }
}

/// <summary>
/// Reports safe copies of preserved global-settings configuration persistence failures.
/// </summary>
/// <remarks>Use this record for global settings availability monitoring without exposing configuration contents.</remarks>
public sealed record SettingsPersistenceFailure
{
    /// <summary>
    /// Initializes safe copies of preserved global-settings configuration persistence failures.
    /// </summary>
    /// <param name="ExceptionType">The exception type that aborted editor persistence initialization.</param>
    /// <param name="HResult">The Windows error code associated with the preserved initialization failure.</param>
    /// <param name="Stage">The settings pipeline stage that failed, such as initial load or a later mutation.</param>
    public SettingsPersistenceFailure(
        string ExceptionType,
        int HResult,
        string Stage)
    {
        // Only the exception type name, its HResult and a stage label are copied. No message or
        // stack trace is kept, so configuration contents do not travel with the report.
        this.ExceptionType = ExceptionType;
        this.HResult = HResult;
        this.Stage = Stage;
    }

    /// <summary>
    /// Gets the exception type that aborted editor persistence initialization.
    /// </summary>
    /// <value>The exception type that aborted editor persistence initialization.</value>
    public string ExceptionType { get; init; }

    /// <summary>
    /// Gets the Windows error code associated with the preserved initialization failure.
    /// </summary>
    /// <value>The Windows error code associated with the preserved initialization failure.</value>
    public int HResult { get; init; }

    /// <summary>
    /// Gets the settings pipeline stage that failed, such as initial load or a later mutation.
    /// </summary>
    /// <value>The settings pipeline stage that failed, such as initial load or a later mutation.</value>
    public string Stage { get; init; }
}

/// <summary>
/// Exposes the explicit supported-global-settings model for other frontends.
/// </summary>
/// <remarks>Use this contract catalog for descriptor-backed global settings discovery, exact changes, and known global settings resets.</remarks>
public static class GeneralSettingsContract
{
    /// <summary>
    /// Gets the bounded catalog of supported global settings fields.
    /// </summary>
    /// <value>The bounded catalog of supported global settings fields.</value>
    public static ImmutableArray<GeneralSettingsFieldDefinition> Fields { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray<GeneralSettingsFieldDefinition>([
            new(GeneralSettingsField.Language, "language", "string",
                ImmutableCollectionsMarshal.AsImmutableArray(["ru", "en"]), "immediateUi"),
            new(GeneralSettingsField.ThemeMode, "themeMode", "string",
                ImmutableCollectionsMarshal.AsImmutableArray(["auto", "light", "dark"]), "immediateUi"),
            new(GeneralSettingsField.CheckForUpdatesOnStartup, "checkForUpdatesOnStartup", "boolean", [], "nextStartup"),
            new(GeneralSettingsField.OpenLastProjectOnStartup, "openLastProjectOnStartup", "boolean", [], "nextStartup"),
            new(GeneralSettingsField.GroupRecordingsByAppSession, "groupRecordingsByAppSession", "boolean", [],
                "futureRecordingPaths")
        ]);

    /// <summary>
    /// Gets one bounded supported-general-settings field identity exactly.
    /// </summary>
    /// <param name="fieldId">The exact public supported-general-settings field ID.</param>
    /// <returns>One bounded supported-general-settings field identity.</returns>
    /// <exception cref="ArgumentException"><paramref name="fieldId"/> is not a known exact field ID.</exception>
    public static GeneralSettingsFieldDefinition GetField(string fieldId)
    {
        // A null ID yields a null length and falls into the same rejection as an over-long one, so
        // the catalog is never searched for null. The 64-character cap keeps the scan short; every
        // catalog ID is well under it, so no valid ID is cut off.
        if (fieldId?.Length is null or > 64)
            throw new ArgumentException("Select an exact supported general-settings field ID.", nameof(fieldId));
        // IDs match ordinal and case-sensitive, so "Language" or "themeMode " is rejected. Both
        // failures use the same message, so a caller cannot tell a bad length from an unknown
        // name.
        return Fields.FirstOrDefault(field => field.Id == fieldId)
            ?? throw new ArgumentException("Select an exact supported general-settings field ID.", nameof(fieldId));
    }

    /// <summary>
    /// Gets one bounded supported-general-settings field identity exactly.
    /// </summary>
    /// <param name="field">The supported general setting to describe.</param>
    /// <returns>One bounded supported-general-settings field identity.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="field"/> is not a supported enum value.</exception>
    public static GeneralSettingsFieldDefinition GetField(GeneralSettingsField field) =>
        Fields.FirstOrDefault(definition => definition.Field == field)
        ?? throw new ArgumentOutOfRangeException(nameof(field));
}

/// <summary>
/// Requests one supported general setting and its exact validated value.
/// </summary>
/// <remarks>
/// Use this immutable change with the contract project's public session mutation helpers only after reading
/// the corresponding <see cref="GeneralSettingsFieldDefinition"/>. The constructor does not reveal field
/// names or allowed values in exception messages.
/// </remarks>
public sealed class GeneralSettingsChange
{
    /// <summary>
    /// The constructor is private, so every instance comes from FromText or FromBoolean and has
    /// passed the descriptor check. Adding another way to build a change would skip that
    /// validation.
    /// </summary>
    private GeneralSettingsChange(GeneralSettingsField field, string? text, bool? flag)
    {
        Field = field;
        Text = text;
        Flag = flag;
    }

    /// <summary>
    /// Gets the requested supported general setting.
    /// </summary>
    /// <value>The exact setting requested by this immutable request.</value>
    public GeneralSettingsField Field { get; }

    /// <summary>
    /// Gets the exact string value for a setting, or <see langword="null"/> for boolean settings.
    /// </summary>
    /// <value>The exact string value for a setting, or <see langword="null"/> when the setting uses a boolean value.</value>
    public string? Text { get; }

    /// <summary>
    /// Gets the exact boolean value for a setting, or <see langword="null"/> for string settings.
    /// </summary>
    /// <value>
    /// <see langword="true"/> or <see langword="false"/> for a boolean setting, or <see langword="null"/>
    /// when the setting uses a string value.
    /// </value>
    public bool? Flag { get; }

    /// <summary>
    /// Validates and initializes a text setting request.
    /// </summary>
    /// <param name="field">The supported general setting to set.</param>
    /// <param name="value">The exact allowed value for the targeted language or theme field.</param>
    /// <returns>An immutable exact-value request.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="field"/> is not a supported text exact-value setting, or <paramref name="value"/>
    /// is not one of its exact allowed values.
    /// </exception>
    public static GeneralSettingsChange FromText(GeneralSettingsField field, string? value)
    {
        // An enum value outside the catalog throws ArgumentOutOfRangeException here, before the
        // value itself is checked, so callers can see either exception type.
        var definition = GeneralSettingsContract.GetField(field);
        // Three rejections share one message that names neither the field nor its allowed values.
        // A boolean field fails because its kind is not "string", null fails before the lookup,
        // and the lookup is ordinal, so "Dark" or "EN" is refused.
        if (definition.ValueKind != "string" || value is null || !definition.AllowedStrings.Contains(value))
            throw new ArgumentException(
                "Choose an exact allowed string from the field descriptor.", nameof(value));
        // Text is set and Flag is left null, so exactly one of the two is non-null for every
        // change built through the factories.
        return new GeneralSettingsChange(field, value, null);
    }

    /// <summary>
    /// Validates and initializes a boolean setting request.
    /// </summary>
    /// <param name="field">The supported general setting to set.</param>
    /// <param name="value">The exact boolean value for the targeted field.</param>
    /// <returns>An immutable exact-value request.</returns>
    /// <exception cref="ArgumentException"><paramref name="field"/> is not a supported boolean setting.</exception>
    public static GeneralSettingsChange FromBoolean(GeneralSettingsField field, bool value)
    {
        // Unlike FromText, there is no value to check: both true and false are valid for every
        // boolean field, so only the field's kind can make this fail.
        if (GeneralSettingsContract.GetField(field).ValueKind != "boolean")
            throw new ArgumentException("This field does not accept a boolean value.", nameof(field));
        // Flag is set and Text is left null, which keeps the rule that a change carries exactly
        // one value.
        return new GeneralSettingsChange(field, null, value);
    }
}
