/*
 * Declares the scenario ideas and assistant clients and the types used to read a streamed scenario
 * reply. A ScenarioSseFrame pairs a kind with optional version, idle-timeout, progress, result and
 * error fields. A ScenarioSseDecision pairs Continue, Progress or Outcome with an optional
 * progress event, a result, and an error for refresh. GenerateAsync reports progress through
 * IProgress and returns a ScenarioGenerationResult.
 */
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;
using GenerateScenarioResponse = CallaVia.Studio.Services.EditorApi.Scenarios.Contracts.ScenarioResultEvent;
using ScenarioSseError = CallaVia.Studio.Services.EditorApi.Scenarios.Contracts.ScenarioErrorEvent;

namespace CallaVia.Studio.Services.EditorApi.Scenarios;

internal interface IScenarioIdeasClient
{
    Task<EditorApiResult<GenerateScenarioIdeasResponse>> GenerateIdeasAsync(
        GenerateScenarioIdeasBody request,
        CancellationToken cancellationToken);
}

internal interface IScenarioAssistantClient
{
    Task<EditorApiResult<ScenarioGenerationResult>> GenerateAsync(
        GenerateScenarioBody request,
        IProgress<ScenarioProgressEvent>? progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// Kind is the one constructor value. The payload properties are nullable init properties, so a
/// frame holds just the ones its creator assigns.
/// </summary>
internal readonly record struct ScenarioSseFrame(ScenarioSseFrameKind Kind)
{
    public int? Version { get; init; }
    public int? IdleTimeoutSeconds { get; init; }
    public ScenarioProgressEvent? Progress { get; init; }
    public GenerateScenarioResponse? Response { get; init; }
    public ScenarioSseError? Error { get; init; }
}

internal enum ScenarioSseFrameKind
{
    Comment,
    Progress,
    Result,
    Error,
}

internal readonly record struct ScenarioSseDecision(
    ScenarioSseDecisionKind Kind,
    ScenarioProgressEvent? Progress = null,
    ScenarioGenerationResult? Result = null,
    EditorApiError? FailureForRefresh = null);

internal enum ScenarioSseDecisionKind
{
    Continue,
    Progress,
    Outcome,
}

internal static class ScenarioApiErrorCodes
{
    /// <summary>
    /// nameof makes each code's value equal to its member's name.
    /// </summary>
    internal const string Interrupted = nameof(Interrupted);
    internal const string Cancelled = nameof(Cancelled);
    internal const string ProtocolError = nameof(ProtocolError);
    internal const string UnsupportedContractVersion = nameof(UnsupportedContractVersion);
}
