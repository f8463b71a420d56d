/*
 * Lists the outcomes of applying a Mini scenario and of activating a scenario file. Both can end
 * with TakeInProgress.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Takes;

namespace CallaVia.Studio.Services.Mini;

internal enum MiniScenarioApplyOutcome
{
    Applied,
    Activated,
    Unchanged,
    StaleRevision,
    TakeInProgress,
}

internal enum MiniScenarioFileActivationOutcome
{
    Activated,
    Deactivated,
    Busy,
    TakeInProgress,
}
