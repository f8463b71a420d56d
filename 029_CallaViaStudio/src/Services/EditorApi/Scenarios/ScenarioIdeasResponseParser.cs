/*
 * Turns a UTF-8 JSON scenario ideas response into a result. Malformed JSON becomes a
 * ProtocolError. A successfully parsed response is passed to
 * ScenarioContractValidator.ValidateIdeasResponse with the caller's expected request id and idea
 * count.
 */
namespace CallaVia.Studio.Services.EditorApi.Scenarios;

using System.Text.Json;
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

internal static class ScenarioIdeasResponseParser
{
    internal static EditorApiResult<GenerateScenarioIdeasResponse> Parse(
        ReadOnlySpan<byte> utf8Json,
        Guid expectedRequestId,
        int expectedIdeaCount)
    {
        // These argument checks run before parsing, so a bad caller expectation throws even when
        // the body is valid.
        if (expectedRequestId == Guid.Empty)
        {
            throw new ArgumentException(
                "Expected request identifier must not be empty.",
                nameof(expectedRequestId));
        }

        if (expectedIdeaCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedIdeaCount),
                expectedIdeaCount,
                "Expected idea count must be positive.");
        }

        GenerateScenarioIdeasResponse? response;
        try
        {
            response = ScenarioContractJson
                .Deserialize<GenerateScenarioIdeasResponse>(utf8Json);
        }
        catch (JsonException)
        {
            return EditorApiResult<GenerateScenarioIdeasResponse>.FailWithMetadata(
                "The scenario ideas response violates the protocol.",
                errorCode: "ProtocolError",
                retryable: false);
        }

        var validation = ScenarioContractValidator
            .ValidateIdeasResponse(response, expectedRequestId, expectedIdeaCount);
        // A validation failure keeps the validator's message and code but is rebuilt as explicitly
        // non-retryable.
        return validation.Success
            ? validation
            : EditorApiResult<GenerateScenarioIdeasResponse>.FailWithMetadata(
                validation.ErrorMessage ?? "The scenario ideas response violates the protocol.",
                errorCode: validation.ErrorCode,
                retryable: false);
    }
}
