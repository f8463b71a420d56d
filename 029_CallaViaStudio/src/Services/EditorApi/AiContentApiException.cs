/*
 * Carries a failed AI request's message, optional error code and optional HTTP status out of the
 * editor API layer. FromResult copies these fields from an EditorApiResult and falls back to a
 * fixed default message when the result has none, while InvalidResponse tags an unusable reply
 * with the code AiInvalidResponse.
 */
using System;

namespace CallaVia.Studio.Services.EditorApi;

public sealed class AiContentApiException : Exception
{
    public AiContentApiException(
        string message,
        string? errorCode = null,
        int? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    public string? ErrorCode { get; }
    public int? StatusCode { get; }

    internal static AiContentApiException FromResult<T>(EditorApiResult<T> result)
    {
        return new AiContentApiException(
            result.ErrorMessage ?? "CallaVia Web API не выполнил AI-запрос.",
            result.ErrorCode,
            result.StatusCode);
    }

    internal static AiContentApiException InvalidResponse() =>
        new("CallaVia Web API вернул некорректный ответ.", "AiInvalidResponse");
}
