namespace CallaVia.Studio.Domain.Mini.Scenarios;

/// <summary>Why an attempt to begin a scenario opening session was rejected.</summary>
public enum ScenarioSessionRejectionReason
{
    None,
    NoOpenScenario,
    ScenarioAlreadyOpen,
    /// <summary>
    /// Opening a scenario is refused while a take is in progress.
    /// </summary>
    TakeInProgress,
}
