/*
 * Settings contracts: a snapshot carries a configuration token, and a native settings store
 * captures its state and applies changes.
 */
namespace CallaVia.Studio.Core.Settings;

public interface IStudioSettingsSnapshot
{
    string ConfigurationToken { get; }
}

public interface INativeStudioSettings<TState, in TChange> where TState : IStudioSettingsSnapshot
{
    TState Capture();
    SettingsApplyOutcome<TState> Apply(TChange change);
}
