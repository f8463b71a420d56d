namespace CallaVia.Studio.Ndi;

/// <summary>
/// Timestamped program output. NDI's SDK timecode unit is 100 ns: callers pass non-negative nanoseconds,
/// and the sender forms the native value by truncating to that unit. Program video timecodes must strictly
/// advance, raw and program media cannot be mixed on one sender, and a repeat requires a prior program
/// video submission.
/// </summary>
internal interface INdiProgramOutputSender : INdiOutputSender
{
    void SendProgramVideoNv12(nint data, int width, int height, int stride, int fpsN, int fpsD,
        long presentationTimestampNs);
    /// <summary>
    /// Throws when no program frame has been submitted yet or when the timecode does not advance.
    /// </summary>
    void RepeatProgramVideoFrame(long presentationTimestampNs);
    /// <summary>
    /// Audio timecodes are not checked for ordering against earlier audio.
    /// </summary>
    void SendProgramAudioInterleaved(ReadOnlySpan<float> interleaved, int channels, int sampleRate,
        long outputTimestampNs);
}
