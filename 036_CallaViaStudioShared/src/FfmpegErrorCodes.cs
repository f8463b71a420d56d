using FFmpeg.AutoGen;

namespace CallaVia.Studio.Shared;

/// <summary>
/// Native FFmpeg convenience error codes that are not exposed by every binding version.
/// </summary>
public static class FfmpegErrorCodes
{
    /// <summary>
    /// AVERROR(e) is the negated errno, so an errno of 5 yields -5.
    /// </summary>
    public static int FromErrno(int errno) => -errno;

    /// <summary>Native FFmpeg AVERROR(EAGAIN).</summary>
    public static readonly int Again = FromErrno(ffmpeg.EAGAIN);

    /// <summary>Native FFmpeg AVERROR(EINVAL).</summary>
    public static readonly int InvalidArgument = FromErrno(ffmpeg.EINVAL);

    /// <summary>Native FFmpeg AVERROR(ENOMEM).</summary>
    public static readonly int OutOfMemory = FromErrno(ffmpeg.ENOMEM);
}
