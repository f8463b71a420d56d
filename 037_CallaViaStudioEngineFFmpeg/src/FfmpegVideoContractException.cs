/*
 * Exception for a failed FFmpeg video-contract step. It names the operation and, when one exists,
 * FFmpeg's error code, and it is an InvalidOperationException.
 */
namespace CallaVia.Studio.Engine.FFmpeg;

/// <summary>
/// Reports FFmpeg video-contract failures with an explicit operation boundary.
/// </summary>
public sealed class FfmpegVideoContractException : InvalidOperationException
{
    public FfmpegVideoContractException(
        FfmpegVideoContractOperation operation,
        string message,
        int? ffmpegErrorCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Operation = operation;
        FfmpegErrorCode = ffmpegErrorCode;
    }

    public FfmpegVideoContractOperation Operation { get; }

    /// <summary>
    /// Null unless the creator passed a native code.
    /// </summary>
    public int? FfmpegErrorCode { get; }
}
