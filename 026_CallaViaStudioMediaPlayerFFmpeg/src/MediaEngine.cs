/*
 * Builds an OpenAL playback pipeline from one source URL. The demuxer feeds an audio decoder whose
 * PCM goes straight into SilkOpenALAudioPlayer, and a video decoder whose frames go into a
 * VideoClock that re-emits bitmaps through OnVideoFrame. Play starts reading and both decoders,
 * then starts the video clock on a continuation about 200 ms later.
 */
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace CallaVia.Studio.MediaPlayer.FFmpeg;
public class MediaEngine : IDisposable
{
    private readonly Demuxer _demuxer;
    private readonly AudioDecoder _audioDecoder;
    private readonly VideoDecoder _videoDecoder;
    private readonly VideoClock _videoClock;
    private readonly SilkOpenALAudioPlayer _audioPlayer;

    public event Action<SKBitmap> OnVideoFrame;

    public MediaEngine(string url)
    {
        _demuxer = new Demuxer(url);
        _audioDecoder = new AudioDecoder(_demuxer);
        _audioPlayer = new SilkOpenALAudioPlayer();

        // 解码 PCM -> 立即推到 OpenAL
        _audioDecoder.AudioFrameDecoded += (pcm) => _audioPlayer.EnqueueSamples(pcm); // pcm = PCM S16
        // The video clock is handed the same player that receives the decoded PCM.
        _videoClock = new VideoClock(_audioPlayer);
        _videoDecoder = new VideoDecoder(_demuxer, _videoClock);

        _videoDecoder.VideoFrameDecoded += frame => _videoClock.AddFrame(frame);
        _videoClock.OnFrameReady += bmp => OnVideoFrame?.Invoke(bmp);
    }
    public void Play()
    {
        _demuxer.StartReading();

        _audioDecoder.Start();
        _videoDecoder.Start();

        // 延迟启动渲染（让 audio 有初始样本）
        Task.Delay(200).ContinueWith(_ =>
        {
            // Runs on a thread-pool continuation, so Play returns before the clock starts.
            _videoClock.Start();
        });
    }

    public void Stop()
    {
        _videoClock.Stop();
        _videoDecoder.Stop();
        _audioDecoder.Stop();
        _demuxer.StopReading();
        // The player is disposed here, so after Stop its EnqueueSamples returns without queuing
        // anything. The second Dispose call on it from Dispose returns at once because its
        // _disposed flag is already set.
        _audioPlayer?.Dispose();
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
