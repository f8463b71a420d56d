namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// One-shot ordering edge for publishing a failure into a graph that still owns an
/// active encoder. Callers may block here until it returns. It must not wait for
/// Muxer consumption and must not invalidate already-published video; later
/// EncodeFrame/EncodeGpu calls still take their normal video failure paths.
/// </summary>
public interface IVideoEncoderAudioFlushBarrier
{
    /// <summary>
    /// May be called once before audio flush; it must not block on the muxer.
    /// </summary>
    void PrepareForAudioFlush();
}

/// <summary>
/// One-shot ownership barrier for terminal failures. Unlike
/// <see cref="IVideoEncoderAudioFlushBarrier"/>, Flush is the handoff point: a
/// publisher may run before or after Flush. It must prevent every not-yet-accepted
/// video submission, but must not erase, block, or suppress VideoOutputFault.
/// </summary>
internal interface IVideoEncoderTerminalAdmission
{
    /// <summary>
    /// After this call no new video submission is accepted.
    /// </summary>
    void FreezeVideoAdmission();
}
