/*
 * Holds the scenario name for a TXT import, checked once at construction.
 */
using CallaVia.Studio.Domain.Mini.Scenarios;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal sealed class MiniScenarioTxtImportOptions
{
    internal MiniScenarioTxtImportOptions(string scenarioName)
    {
        // This throwaway ScenarioDocument runs its constructor's checks on the name now rather
        // than later, during import.
        _ = new ScenarioDocument(
            Guid.NewGuid(),
            scenarioName,
            string.Empty,
            [],
            []);
        ScenarioName = scenarioName;
    }

    internal string ScenarioName { get; }
}
