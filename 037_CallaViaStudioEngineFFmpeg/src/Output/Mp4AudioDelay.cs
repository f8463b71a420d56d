namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Delay of one MP4 audio track: the samples of silence to insert before it, at its media
/// timescale (the sample rate), and the AAC priming the muxer's edit list already skips.
/// </summary>
internal readonly record struct Mp4AudioDelay(int TrackId, int SampleRate, long DelaySamples, long InitialPadding);
