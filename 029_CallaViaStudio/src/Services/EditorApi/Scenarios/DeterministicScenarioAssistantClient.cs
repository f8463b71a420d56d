/*
 * Answers scenario idea and scenario generation requests without any network call, building each
 * result directly from the request's own fields. Each method rejects an already-canceled token
 * with a canceled task, then runs the matching ScenarioContractValidator check and returns its
 * failure re-typed for the response. On success the output echoes the request's contract version
 * and request id. No state is kept between calls, so the same request always yields the same
 * result.
 */
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

namespace CallaVia.Studio.Services.EditorApi.Scenarios;

/// <summary>
/// Keeps deterministic scenario contract tests free from production HTTP
/// configuration and live generation credentials.
/// </summary>
internal sealed class DeterministicScenarioAssistantClient : IScenarioAssistantClient, IScenarioIdeasClient
{
    public Task<EditorApiResult<GenerateScenarioIdeasResponse>> GenerateIdeasAsync(GenerateScenarioIdeasBody request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is only checked here, before any work, because everything after it runs
        // synchronously.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<EditorApiResult<GenerateScenarioIdeasResponse>>(cancellationToken);
        }
        EditorApiResult<GenerateScenarioIdeasBody> validation = ScenarioContractValidator.ValidateIdeasRequest(request);
        if (!validation.Success)
        {
            // Re-types the validator's failure into the response result type, keeping its status,
            // error code, retry flag, retry delay and validation errors; the fallback message
            // applies only when the validator supplies none.
            return Task.FromResult(EditorApiResult<GenerateScenarioIdeasResponse>.FailWithMetadata(validation.ErrorMessage ?? "The scenario ideas request is invalid.", validation.StatusCode, validation.ErrorCode, validation.Retryable, validation.RetryAfterSeconds, validation.ValidationErrors));
        }
        // One idea per requested count, titled by topic and 1-based index: topic "Cats" with
        // IdeaCount 2 gives "Cats 1" and "Cats 2", each with the summary "Cats".
        var ideas = new ScenarioIdea[request.IdeaCount];
        for (int index = 0; index < ideas.Length; index++)
        {
            ideas[index] = new ScenarioIdea
            {
                Title = $"{request.Topic} {index + 1}",
                Summary = request.Topic,
            };
        }
        return Task.FromResult(EditorApiResult<GenerateScenarioIdeasResponse>.Ok(new GenerateScenarioIdeasResponse
        {
            ContractVersion = request.ContractVersion,
            RequestId = request.RequestId,
            Ideas = Array.AsReadOnly(ideas),
        }));
    }

    public Task<EditorApiResult<ScenarioGenerationResult>> GenerateAsync(GenerateScenarioBody request, IProgress<ScenarioProgressEvent> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<EditorApiResult<ScenarioGenerationResult>>(cancellationToken);
        }
        EditorApiResult<GenerateScenarioBody> validation = ScenarioContractValidator.ValidateGenerateRequest(request);
        if (!validation.Success)
        {
            return Task.FromResult(EditorApiResult<ScenarioGenerationResult>.FailWithMetadata(validation.ErrorMessage ?? "The scenario request is invalid.", validation.StatusCode, validation.ErrorCode, validation.Retryable, validation.RetryAfterSeconds, validation.ValidationErrors));
        }
        // Reports sequence 1 (Accepted) and then 2 (Generating) synchronously, before the result
        // is returned; a null progress skips both.
        progress?.Report(CreateProgress(request, 1, ScenarioProgressPhase.Accepted));
        progress?.Report(CreateProgress(request, 2, ScenarioProgressPhase.Generating));
        // ScenarioText echoes the message for GenerateFull, takes the existing scenario text for
        // RewriteFull and is null otherwise; ReplacementText is set only for RewriteSelection.
        var result = new ScenarioGenerationResult
        {
            Mode = request.Mode,
            AssistantMessage = request.Message,
            ScenarioTitle = null,
            ScenarioText = request.Mode switch
            {
                ScenarioGenerationMode.GenerateFull => request.Message,
                ScenarioGenerationMode.RewriteFull => request.Scenario.Text,
                _ => null,
            },
            ReplacementText = request.Mode == ScenarioGenerationMode.RewriteSelection ? request.Message : null,
        };
        return Task.FromResult(EditorApiResult<ScenarioGenerationResult>.Ok(result));
    }

    /// <summary>
    /// Copies the contract version and request id into each event so listeners can match it to its
    /// request.
    /// </summary>
    private static ScenarioProgressEvent CreateProgress(GenerateScenarioBody request, int sequence, ScenarioProgressPhase phase)
    {
        return new ScenarioProgressEvent
        {
            ContractVersion = request.ContractVersion,
            RequestId = request.RequestId,
            Sequence = sequence,
            Phase = phase,
        };
    }
}
