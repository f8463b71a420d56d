/*
 * Holds the outcome of an editor API call: either a value or a failure message with optional HTTP
 * status, server error code, retry hints and field validation errors. Instances come only from the
 * three factory methods. FailWithMetadata enforces that a retry delay is positive and marked
 * retryable, and it stores a copy of the validation list.
 */
namespace CallaVia.Studio.Services.EditorApi;

public sealed class EditorApiResult<T>
{
    /// <summary>
    /// Private so that callers must use the factories, which keep success and error fields
    /// consistent.
    /// </summary>
    private EditorApiResult(
        bool success,
        T? value,
        string? errorMessage,
        int? statusCode,
        string? errorCode,
        bool? retryable,
        int? retryAfterSeconds,
        IReadOnlyList<EditorApiValidationError>? validationErrors)
    {
        Success = success;
        Value = value;
        ErrorMessage = errorMessage;
        StatusCode = statusCode;
        ErrorCode = errorCode;
        Retryable = retryable;
        RetryAfterSeconds = retryAfterSeconds;
        ValidationErrors = validationErrors;
    }

    public bool Success { get; }
    public T? Value { get; }
    public string? ErrorMessage { get; }
    public int? StatusCode { get; }
    public string? ErrorCode { get; }
    public bool? Retryable { get; }
    public int? RetryAfterSeconds { get; }
    public IReadOnlyList<EditorApiValidationError>? ValidationErrors { get; }

    public static EditorApiResult<T> Ok(T value) =>
        new(true, value, null, null, null, null, null, null);

    /// <summary>
    /// Fail does no argument checks and always leaves the retry fields and validation list null.
    /// </summary>
    public static EditorApiResult<T> Fail(string message, int? statusCode = null, string? errorCode = null) =>
        new(false, default, message, statusCode, errorCode, null, null, null);

    public static EditorApiResult<T> FailWithMetadata(
        string message,
        int? statusCode = null,
        string? errorCode = null,
        bool? retryable = null,
        int? retryAfterSeconds = null,
        IReadOnlyList<EditorApiValidationError>? validationErrors = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A pattern on int? matches only when a value is present, so null passes and 0 or -5
        // throw.
        if (retryAfterSeconds is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(retryAfterSeconds),
                retryAfterSeconds,
                "Retry delay must be positive.");
        }

        // Example: retryAfterSeconds 30 with retryable null or false throws, while 30 with true is
        // accepted.
        if (retryAfterSeconds is not null && retryable != true)
        {
            throw new ArgumentException("Retry delay requires retryable to be true.", nameof(retryable));
        }

        var validationSnapshot = CreateValidationSnapshot(validationErrors);
        return new EditorApiResult<T>(
            false,
            default,
            message,
            statusCode,
            errorCode,
            retryable,
            retryAfterSeconds,
            validationSnapshot);
    }

    /// <summary>
    /// Copies the caller's list into a new array, so later changes to that list do not alter the
    /// result, and rejects null items with ArgumentException.
    /// </summary>
    private static IReadOnlyList<EditorApiValidationError>? CreateValidationSnapshot(
        IReadOnlyList<EditorApiValidationError>? validationErrors)
    {
        if (validationErrors is null)
        {
            return null;
        }

        var elements = new EditorApiValidationError[validationErrors.Count];
        for (var index = 0; index < validationErrors.Count; index++)
        {
            var validationError = validationErrors[index];
            if (validationError is null)
            {
                throw new ArgumentException(
                    "Validation errors cannot contain null items.",
                    nameof(validationErrors));
            }

            elements[index] = validationError;
        }

        // A read-only wrapper over the private array, so consumers cannot cast it back and edit
        // it.
        return Array.AsReadOnly(elements);
    }
}
