namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Implemented by transcribers whose internal bookkeeping must follow a
/// continuous audio timebase, but which cannot truthfully transcribe across a
/// specific capture discontinuity.
/// </summary>
public interface IStreamingTranscriberDiscontinuityHandler
{
    /// <summary>
    /// Publish the current streaming transcription, discard all decoder and
    /// speech/utterance state overlapping the discontinuity, and advance the
    /// source-owned timebase without advancing wall-clock/elapsed offsets.
    /// </summary>
    Task ResetAfterAudioDiscontinuityAsync(CancellationToken cancellationToken = default);
}
