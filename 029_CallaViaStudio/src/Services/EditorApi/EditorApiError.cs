namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// A failed editor API call detached from its result type, so it can be kept (for a token refresh
/// and retry) and turned back into a result of any type.
/// </summary>
public sealed record EditorApiError(
    string Message,
    int? StatusCode = null,
    string? ErrorCode = null,
    bool? Retryable = null,
    int? RetryAfterSeconds = null,
    IReadOnlyList<EditorApiValidationError>? ValidationErrors = null)
{
    public static EditorApiError From<T>(EditorApiResult<T> result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Success) throw new ArgumentException("The result is not a failure.", nameof(result));
        return new(result.ErrorMessage ?? string.Empty, result.StatusCode, result.ErrorCode,
            result.Retryable, result.RetryAfterSeconds, result.ValidationErrors);
    }

    public EditorApiResult<T> ToResult<T>() => EditorApiResult<T>.FailWithMetadata(
        Message, StatusCode, ErrorCode, Retryable, RetryAfterSeconds, ValidationErrors);
}
