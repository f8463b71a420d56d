namespace CallaVia.Studio.Core.Settings;

/// <summary>
/// Closed, versioned public bridge vocabulary for General settings.
/// The contract is the same for every native host and never depends on
/// UI text, host type names, reflection, or language identifiers.
/// The enum membership order is also the compiled validation order:
/// Language, ThemeMode, CheckForUpdatesOnStartup,
/// OpenLastProjectOnStartup, GroupRecordingsByAppSession. Applying a
/// field neither validates nor mutates other fields.
/// </summary>
public enum GeneralSettingsField
{
    /// <summary>
    /// Declaration order is the validation order, so reordering members changes which field is
    /// validated first.
    /// </summary>
    Language,
    ThemeMode,
    CheckForUpdatesOnStartup,
    OpenLastProjectOnStartup,
    GroupRecordingsByAppSession,

    Theme = ThemeMode,
    CheckForUpdates = CheckForUpdatesOnStartup,
    OpenLastProject = OpenLastProjectOnStartup,
    GroupRecordings = GroupRecordingsByAppSession,
}
