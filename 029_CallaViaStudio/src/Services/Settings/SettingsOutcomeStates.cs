/*
 * Holds the fixed lowercase strings that a settings apply outcome uses for its commit phase and
 * for its persistence state, so code that sets these fields and code that compares them share one
 * spelling, with snake_case for two-word values.
 */
namespace CallaVia.Studio.Services.Settings;

/// <summary>Values of <see cref="Core.Settings.SettingsApplyOutcome{TState}.Outcome"/>.</summary>
internal static class SettingsCommitPhases
{
    internal const string Applied = "applied";
    internal const string Rejected = "rejected";
    internal const string RolledBack = "rolled_back";
    internal const string Uncertain = "uncertain";
}

/// <summary>Values of <see cref="Core.Settings.SettingsApplyOutcome{TState}.PersistenceState"/>.</summary>
internal static class SettingsDurabilityStates
{
    internal const string Succeeded = "succeeded";
    internal const string Failed = "failed";
    internal const string Unknown = "unknown";
    internal const string NotConfigured = "not_configured";
    internal const string NotAttempted = "not_attempted";
}
