/*
 * Declares the scenario session. Open, Close and ResetScroll return command results, while a
 * scroll position report returns just a rejection reason.
 */
using CallaVia.Studio.Domain.Mini.Scenarios;

namespace CallaVia.Studio.Services.Mini.Scenarios;

public interface IMiniScenarioSession
{
    ScenarioSessionState State { get; }
    ScenarioSessionCommandResult Open(ScenarioDocument document);
    ScenarioSessionCommandResult Close();
    ScenarioSessionRejectionReason ReportScrollPosition(ScenarioTeleprompterPosition position);
    ScenarioSessionCommandResult ResetScroll();
}
