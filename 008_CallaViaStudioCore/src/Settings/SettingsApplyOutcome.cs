/*
 * Reports one settings apply: outcome and diagnostic codes, change and notify flags, resulting
 * state, and any persistence failure.
 */
namespace CallaVia.Studio.Core.Settings;

public sealed record SettingsApplyOutcome<TState>(
    string Outcome,
    bool Changed,
    string PersistenceState,
    bool UiObserversNotified,
    string DiagnosticCode,
    TState State,
    SettingsPersistenceFailure? PersistenceFailure = null)
    where TState : IStudioSettingsSnapshot;
