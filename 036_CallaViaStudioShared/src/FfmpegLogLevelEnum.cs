/*
 * Mirrors FFmpeg's AV_LOG levels, which are eight apart. Error and Warning are aliases that share
 * their values.
 */
namespace CallaVia.Studio.Shared;

public enum FfmpegLogLevelEnum
{
    AV_LOG_PANIC = 0,
    AV_LOG_FATAL = 8,
    AV_LOG_ERROR = 16,
    AV_LOG_WARNING = 24,
    AV_LOG_INFO = 32,
    AV_LOG_VERBOSE = 40,
    AV_LOG_DEBUG = 48,
    AV_LOG_TRACE = 56,
    Error = AV_LOG_ERROR,
    Warning = AV_LOG_WARNING
}
