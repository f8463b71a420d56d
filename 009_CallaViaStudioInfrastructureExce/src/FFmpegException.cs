using System;

namespace CallaVia.Studio.Infrastructure.Exceptions;

/// <summary>
/// FFmpeg 相关异常
/// </summary>
public class FFmpegException : Exception
{
    /// <summary>
    /// Only a message is kept; no inner exception is chained.
    /// </summary>
    public FFmpegException(string message) : base(message) { }
}
