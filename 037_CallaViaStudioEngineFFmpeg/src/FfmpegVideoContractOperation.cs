/*
 * Labels which kind of step raised an FfmpegVideoContractException.
 */
namespace CallaVia.Studio.Engine.FFmpeg;

public enum FfmpegVideoContractOperation
{
    Mapping = 0,
    NativeMapping = 1,
    NativeAllocation,
    ImageBinding,
    FormatNegotiation,
    NativeBoundary,
    ManagedMapping
}
