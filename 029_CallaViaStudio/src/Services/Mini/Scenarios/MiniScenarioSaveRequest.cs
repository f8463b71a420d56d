/*
 * Carries the inputs of one queued save and the result the queue hands back. The request owns its
 * resource lease, which the save queue disposes when the save ends, whatever the outcome.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;

internal sealed class MiniScenarioSaveRequest
{
    internal MiniScenarioSaveRequest(
        string target,
        MiniScenarioSaveMode mode,
        ScenarioDocument document,
        long revision,
        MiniScenarioResourceLease resources,
        bool canReturnUnchanged,
        CancellationToken cancellationToken)
    {
        Target = target;
        Mode = mode;
        Document = document;
        Revision = revision;
        Resources = resources;
        CanReturnUnchanged = canReturnUnchanged;
        CancellationToken = cancellationToken;
    }

    internal string Target { get; }

    internal MiniScenarioSaveMode Mode { get; }

    internal ScenarioDocument Document { get; }

    internal long Revision { get; }

    internal MiniScenarioResourceLease Resources { get; }

    /// <summary>
    /// When true, the queue returns Unchanged instead of writing if the target already exists as a
    /// regular file.
    /// </summary>
    internal bool CanReturnUnchanged { get; }

    internal CancellationToken CancellationToken { get; }
}

/// <summary>
/// Pairs the request's revision, passed through unchanged, with whether the target was written or
/// left as it was.
/// </summary>
internal sealed record MiniScenarioSaveResult
{
    internal MiniScenarioSaveResult(long revision, MiniScenarioSaveOutcome outcome)
    {
        Revision = revision;
        Outcome = outcome;
    }

    internal long Revision { get; }

    internal MiniScenarioSaveOutcome Outcome { get; }
}
