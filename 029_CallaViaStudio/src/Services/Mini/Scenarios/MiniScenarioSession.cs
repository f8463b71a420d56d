/*
 * Wraps the runtime coordinator so that every query and command runs under one lock, after
 * checking that the session is still active. Deactivate clears the flag under the same lock, so
 * calls already running finish first and every later call throws ObjectDisposedException. The
 * parameterless constructor builds its own coordinator, while the other accepts one that must not
 * be null.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Runtime;

/// <summary>
/// Serializes access to the scenario runtime coordinator.
/// A deactivated session is permanently inactive.
/// </summary>
internal sealed class MiniScenarioSession : IMiniScenarioSession
{
    private readonly Lock _gate = new();
    private readonly MiniScenarioRuntimeCoordinator _coordinator;
    /// <summary>
    /// Starts true. Only Deactivate changes it, and nothing sets it back.
    /// </summary>
    private bool _active = true;

    internal MiniScenarioSession()
        : this(new MiniScenarioRuntimeCoordinator())
    {
    }

    internal MiniScenarioSession(MiniScenarioRuntimeCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        _coordinator = coordinator;
    }

    public ScenarioSessionState State
    {
        get
        {
            lock (_gate)
            {
                EnsureActive();
                return _coordinator.State;
            }
        }
    }

    public ScenarioSessionCommandResult Open(ScenarioDocument document)
    {
        lock (_gate)
        {
            EnsureActive();
            return _coordinator.Open(document);
        }
    }

    public ScenarioSessionCommandResult Close()
    {
        lock (_gate)
        {
            EnsureActive();
            return _coordinator.Close();
        }
    }

    public ScenarioSessionRejectionReason ReportScrollPosition(
        ScenarioTeleprompterPosition position)
    {
        lock (_gate)
        {
            EnsureActive();
            return _coordinator.ReportScrollPosition(position);
        }
    }

    public ScenarioSessionCommandResult ResetScroll()
    {
        lock (_gate)
        {
            EnsureActive();
            return _coordinator.ResetScroll();
        }
    }

    /// <summary>
    /// The session's state is left as it is: the coordinator's Close is not called here.
    /// </summary>
    internal void Deactivate()
    {
        lock (_gate)
        {
            _active = false;
        }
    }

    private void EnsureActive()
    {
        // Callers hold _gate, so this check and the coordinator call that follows cannot
        // interleave with Deactivate.
        ObjectDisposedException.ThrowIf(!_active, this);
    }
}
