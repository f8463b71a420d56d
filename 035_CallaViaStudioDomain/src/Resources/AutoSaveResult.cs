/*
 * Describes the outcome of one autosave call. Success carries the written path and size. Unchanged
 * is also a success, but with WasSkipped set, and it reports the existing file. Failure carries a
 * message and an optional exception. Timestamp defaults to the UTC time when the record is
 * created.
 */
using System;

namespace CallaVia.Studio.Domain.Resources
{
    public record AutoSaveResult
    {
        public bool IsSuccess { get; init; }

        public string? FilePath { get; init; }

        public long FileSize { get; init; }

        /// <summary>
        /// Set when the instance is built, not when the file was written; for Unchanged it is not
        /// the file's write time.
        /// </summary>
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;

        public string? ErrorMessage { get; init; }

        public Exception? Exception { get; init; }

        public bool WasSkipped { get; init; }//表示跳过自动保存

        public static AutoSaveResult Success(string filePath, long fileSize)
        {
            return new AutoSaveResult
            {
                IsSuccess = true,
                FilePath = filePath,
                FileSize = fileSize
            };
        }

        public static AutoSaveResult Unchanged(string filePath, long fileSize)
        {
            return new AutoSaveResult
            {
                IsSuccess = true,
                WasSkipped = true,
                FilePath = filePath,
                FileSize = fileSize
            };
        }

        public static AutoSaveResult Failure(string errorMessage, Exception? exception = null)
        {
            return new AutoSaveResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Exception = exception
            };
        }
    }
}
