/*
 * Builds a playback pipeline from one URL. The demuxer feeds an audio decoder, whose PCM goes to
 * the OpenAL player, and a video decoder, whose frames go to a video clock that re-raises ready
 * bitmaps as OnVideoFrame. The audio player's clock is the master time: it is exposed as
 * CurrentTime and paces the video clock. Stop halts the stages from the rendering end back to the
 * audio player, and Dispose stops before it releases each part.
 */
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Media engine that wires demuxing, decoding, audio playback and video clock together.
/// </summary>
public class UnifiedMediaEngine : IDisposable
{
    private readonly Demuxer _demuxer;
    private readonly UnifiedAudioDecoder _audioDecoder;
    private readonly VideoDecoder _videoDecoder;
    private readonly UnifiedVideoClock _videoClock;
    private readonly UnifiedSilkOpenALAudioPlayer _audioPlayer;

    public bool IsPlaying => _audioPlayer.IsPlaying;
    public double CurrentTime => _audioPlayer.CurrentAudioClock;

    public event Action<SKBitmap>? OnVideoFrame;

    public UnifiedMediaEngine(string url)
    {
        _demuxer = new Demuxer(url);
        _audioDecoder = new UnifiedAudioDecoder(_demuxer);
        _audioPlayer = new UnifiedSilkOpenALAudioPlayer();
        _videoClock = new UnifiedVideoClock(_audioPlayer);

        _audioDecoder.AudioFrameDecoded += pcm =>
        {
            _audioPlayer.EnqueueSamples(pcm);
        };

        _videoDecoder = new VideoDecoder(_demuxer, _videoClock);
        _videoDecoder.VideoFrameDecoded += frame =>
        {
            _videoClock.AddFrame(frame);
        };

        _videoClock.OnFrameReady += bmp =>
        {
            OnVideoFrame?.Invoke(bmp);
        };
    }

    public void Play()
    {
        _demuxer.StartReading();
        _audioDecoder.Start();
        _videoDecoder.Start();

        // The video clock starts 200 ms after decoding begins, so until then decoded frames only
        // queue in it.
        Task.Delay(200).ContinueWith(_ =>
        {
            _videoClock.Start();
        });
    }

    /// <summary>
    /// Only the audio player is paused; the video clock keeps comparing frames against that
    /// player's clock.
    /// </summary>
    public void Pause()
    {
        _audioPlayer.Pause();
    }

    public void Resume()
    {
        _audioPlayer.Resume();
    }

    public void Stop()
    {
        _videoClock.Stop();
        _videoDecoder.Stop();
        _audioDecoder.Stop();
        _demuxer.StopReading();
        _audioPlayer?.Stop();
    }

    public void Dispose()
    {
        Stop();

        _demuxer?.Dispose();
        _audioDecoder?.Dispose();
        _videoDecoder?.Dispose();
        _videoClock?.Dispose();
        _audioPlayer?.Dispose();
    }
}
