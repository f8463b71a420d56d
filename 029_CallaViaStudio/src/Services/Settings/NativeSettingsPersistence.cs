/*
 * Turns the result of saving AppSettings into a SettingsApplyOutcome whose phase is always
 * Applied, since the in-memory change has already happened. Durability is reported as
 * NotConfigured, Succeeded, Failed or Unknown. Diagnostics are limited to short code-like strings
 * and exception type names with HResults, and the snapshot is captured after the save.
 */
using CallaVia.Studio.Core.Settings;

namespace CallaVia.Studio.Services.Settings;

internal static class NativeSettingsPersistence
{
    internal static SettingsApplyOutcome<TState> Save<TState>(
        AppSettings settings,
        bool changed,
        bool observersNotified,
        Func<TState> capture) where TState : IStudioSettingsSnapshot
    {
        if (!settings.HasSettingsStore)
        {
            return new SettingsApplyOutcome<TState>(
                SettingsCommitPhases.Applied,
                changed,
                SettingsDurabilityStates.NotConfigured,
                observersNotified,
                null,
                capture());
        }

        try
        {
            var save = settings.SaveDurably();
            return new SettingsApplyOutcome<TState>(
                SettingsCommitPhases.Applied,
                changed,
                save.Succeeded
                    ? SettingsDurabilityStates.Succeeded
                    : save.OutcomeUncertain
                        ? SettingsDurabilityStates.Unknown
                        : SettingsDurabilityStates.Failed,
                observersNotified,
                save.Succeeded ? null : SafeDiagnostic(save.DiagnosticCode),
                capture(),
                save.Failure is { } failure
                    ? DescribeFailure(failure, save.FailureStage)
                    : null);
        }
        catch (Exception failure)
        {
            // An exception from SaveDurably leaves the effect of the write unknown rather than
            // failed.
            return new SettingsApplyOutcome<TState>(
                SettingsCommitPhases.Applied,
                changed,
                SettingsDurabilityStates.Unknown,
                observersNotified,
                "settings_persistence_uncertain",
                capture(),
                DescribeFailure(failure, null));
        }
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or underscores; "disk_full" passes, while null, empty
    /// or "disk full!" become the generic code.
    /// </summary>
    private static string SafeDiagnostic(string? code) =>
        code is { Length: > 0 and <= 64 } && code.All(static character =>
            char.IsAsciiLetterOrDigit(character) || character == '_')
                ? code
                : "settings_persistence_failed";

    /// <summary>
    /// Only the exception's type category and HResult are recorded, never its message; derived
    /// types match their base, so FileNotFoundException reports "IOException".
    /// </summary>
    private static SettingsPersistenceFailure DescribeFailure(Exception failure, string? stage) =>
        new(failure switch
            {
                IOException => "IOException",
                UnauthorizedAccessException => "UnauthorizedAccessException",
                NotSupportedException => "NotSupportedException",
                TimeoutException => "TimeoutException",
                InvalidOperationException => "InvalidOperationException",
                _ => "Exception"
            },
            failure.HResult,
            stage);
}
