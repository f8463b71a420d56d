/*
 * Wraps the result of a serialization step with its success flag, an error message and an optional
 * exception.
 */
using System;

namespace CallaVia.Studio.Domain.Serialization
{
    public class SerializationResult<T>
    {
        public bool IsSuccess { get; init; }

        public T? Result { get; init; }

        public string? ErrorMessage { get; init; }

        public Exception? Exception { get; init; }

        public static SerializationResult<T> Success(T result)
        {
            return new SerializationResult<T>
            {
                IsSuccess = true,
                Result = result
            };
        }

        public static SerializationResult<T> Failure(string errorMessage, Exception? exception = null)
        {
            return new SerializationResult<T>
            {
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Exception = exception
            };
        }

        /// <summary>
        /// On success it returns Result even if that is null; the fallback is used only on failure.
        /// </summary>
        public T GetResultOrDefault(T defaultValue)
        {
            return IsSuccess ? Result! : defaultValue;
        }

        public T GetResultOrThrow()
        {
            if (IsSuccess)
                return Result!;

            // A stored exception is rethrown as it is; without one, it raises
            // SerializationException with the message, or "Operation failed" when the message is
            // null.
            throw Exception ?? new SerializationException(ErrorMessage ?? "Operation failed");
        }
    }
}
