/*
 * Interprets a UTF-8 ProblemDetails error body received with an HTTP 4xx or 5xx status and always
 * returns a failed result. A body that is malformed or breaks the error-code, status and retry
 * rules becomes a ProtocolError. A valid body becomes a failure carrying its detail text, status,
 * error code, a retry hint, the retry delay and any field errors. Known error codes must arrive
 * with their expected statuses, and unknown codes pass unless they differ from a known code only
 * by letter case.
 */
namespace CallaVia.Studio.Services.EditorApi.Scenarios;

using System.Text.Json;
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

internal static class ScenarioProblemDetailsParser
{
    private const string ValidationFailed = "ValidationFailed";
    private const string Unauthorized = "Unauthorized";
    private const string AiAccessDenied = "AiAccessDenied";
    private const string AiGenerationLimitExceeded = "AiGenerationLimitExceeded";
    private const string AiRequestInProgress = "AiRequestInProgress";
    private const string AiRequestAlreadyCompleted = "AiRequestAlreadyCompleted";
    private const string AiIdempotencyConflict = "AiIdempotencyConflict";
    private const string AiLlmUnavailable = "AiLlmUnavailable";

    internal static EditorApiResult<T> Parse<T>(
        ReadOnlySpan<byte> utf8Json,
        int actualStatusCode)
    {
        // A status outside 400 to 599 is a caller error and throws.
        if (actualStatusCode is < 400 or > 599)
        {
            throw new ArgumentOutOfRangeException(
                nameof(actualStatusCode),
                actualStatusCode,
                "ProblemDetails status must be an HTTP error status.");
        }

        ScenarioProblemDetails? details;
        try
        {
            details = ScenarioContractJson
                .Deserialize<ScenarioProblemDetails>(utf8Json);
        }
        catch (JsonException)
        {
            return ProtocolFailure<T>();
        }

        if (!IsShapeValid(details, actualStatusCode))
        {
            return ProtocolFailure<T>();
        }

        // Only in-progress and LLM-unavailable errors are retryable, and the two conflict codes
        // are not. Any other code leaves retryable null, meaning no hint is given.
        var retryable = details!.ErrorCode switch
        {
            AiRequestInProgress or AiLlmUnavailable => true,
            AiRequestAlreadyCompleted or AiIdempotencyConflict => false,
            _ => (bool?)null
        };
        var validationErrors = ConvertValidationErrors(details.Errors);
        // Detail is known to be non-null here because IsShapeValid rejected a null Detail.
        return EditorApiResult<T>.FailWithMetadata(
            details.Detail!,
            actualStatusCode,
            details.ErrorCode,
            retryable,
            details.RetryAfterSeconds,
            validationErrors);
    }

    private static bool IsShapeValid(
        ScenarioProblemDetails? details,
        int actualStatusCode)
    {
        // The body's status must equal the real HTTP status. Title and Detail may be empty strings
        // but not null.
        if (details is null ||
            details.Title is null ||
            details.Detail is null ||
            string.IsNullOrEmpty(details.ErrorCode) ||
            details.Status != actualStatusCode ||
            !IsKnownStatusPair(details.ErrorCode, actualStatusCode))
        {
            return false;
        }

        // Field errors are accepted only for ValidationFailed with status 422, and they must also
        // pass the shared validator, including its sort order.
        if (details.Errors is not null)
        {
            if (details.Status != 422 ||
                !string.Equals(
                    details.ErrorCode,
                    ValidationFailed,
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (!ScenarioContractValidator.ValidateValidationErrors(details.Errors).Success)
            {
                return false;
            }
        }

        // A retry delay is allowed only on the two retryable codes and must lie between 1 and
        // 86400 seconds.
        if (details.RetryAfterSeconds is not null &&
            (details.ErrorCode is not
                 (AiRequestInProgress or AiLlmUnavailable) ||
             details.RetryAfterSeconds is not { } seconds ||
             seconds < 1 ||
             seconds > 86400))
        {
            return false;
        }

        return true;
    }

    private static bool IsKnownStatusPair(string errorCode, int statusCode)
    {
        // For example, ValidationFailed with 422 passes but with 500 fails. An unrecognised code
        // such as one from a newer server passes with any error status, while "validationfailed"
        // fails as case drift.
        return errorCode switch
        {
            ValidationFailed => statusCode is 400 or 413 or 415 or 422,
            Unauthorized => statusCode == 401,
            AiAccessDenied => statusCode == 403,
            AiGenerationLimitExceeded => statusCode == 403,
            AiRequestInProgress or AiRequestAlreadyCompleted or
            AiIdempotencyConflict => statusCode == 409,
            AiLlmUnavailable => statusCode is 503 or 504,
            _ => !IsCaseDriftOfKnownCode(errorCode)
        };
    }

    private static bool IsCaseDriftOfKnownCode(string errorCode)
    {
        var comparer = StringComparer.OrdinalIgnoreCase;
        return comparer.Equals(errorCode, ValidationFailed) ||
               comparer.Equals(errorCode, Unauthorized) ||
               comparer.Equals(errorCode, AiAccessDenied) ||
               comparer.Equals(errorCode, AiGenerationLimitExceeded) ||
               comparer.Equals(errorCode, AiRequestInProgress) ||
               comparer.Equals(errorCode, AiRequestAlreadyCompleted) ||
               comparer.Equals(errorCode, AiIdempotencyConflict) ||
               comparer.Equals(errorCode, AiLlmUnavailable);
    }

    /// <summary>
    /// Null stays null, so the result distinguishes a body without field errors from an empty list.
    /// Codes become camel-cased enum names, the same form the validator sorts by.
    /// </summary>
    private static IReadOnlyList<EditorApiValidationError>? ConvertValidationErrors(
        IReadOnlyList<ScenarioValidationError>? errors)
    {
        if (errors is null)
        {
            return null;
        }

        var converted = new EditorApiValidationError[errors.Count];
        for (var index = 0; index < errors.Count; index++)
        {
            var error = errors[index];
            converted[index] = new EditorApiValidationError(
                error.Field,
                JsonNamingPolicy.CamelCase.ConvertName(error.Code.ToString()),
                error.Message);
        }

        return converted;
    }

    private static EditorApiResult<T> ProtocolFailure<T>()
    {
        return EditorApiResult<T>.FailWithMetadata(
            "The scenario API payload violates the protocol.",
            errorCode: "ProtocolError",
            retryable: false);
    }
}
