/*
 * Runs SDL2 playback from one URL. The demuxer feeds SDL2AudioDecoder, whose PCM goes into
 * SDL2AudioPlayer's ring, and HardwareVideoDecoder, whose frames queue in an SDL2VideoClock. The
 * video clock paces those frames against the player's clock and raises OnVideoFrame. Play, Pause,
 * Resume and Stop fan out to these parts. The render clock starts 200 ms after Play, giving the
 * audio ring time to fill toward its 8192-byte auto-start.
 */
using System;
using System.Threading.Tasks;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg
{
    public class SDL2MediaEngine : IDisposable
    {
        private readonly Demuxer _demuxer;
        private readonly SDL2AudioDecoder _audioDecoder;
        private readonly HardwareVideoDecoder _videoDecoder;
        private readonly SDL2VideoClock _videoClock;
        private readonly SDL2AudioPlayer _audioPlayer;

        public event Action<SKBitmap> OnVideoFrame;

        /// <summary>
        /// Both values come from the audio player's MasterClock, which the video clock also reads
        /// to pace frames.
        /// </summary>
        public bool IsPlaying => _audioPlayer.IsPlaying;
        public double CurrentTime => _audioPlayer.CurrentAudioClock;

        public SDL2MediaEngine(string url)
        {
            _demuxer = new Demuxer(url);
            _audioDecoder = new SDL2AudioDecoder(_demuxer);
            _audioPlayer = new SDL2AudioPlayer();
            _videoClock = new SDL2VideoClock(_audioPlayer);
            _videoDecoder = new HardwareVideoDecoder(_demuxer, _videoClock);

            // The handlers are attached before Play, and decoding begins only in Start, so no
            // block is raised without a subscriber.
            _audioDecoder.AudioFrameDecoded += _audioPlayer.EnqueueSamples;
            _videoDecoder.VideoFrameDecoded += _videoClock.AddFrame;
            _videoClock.OnFrameReady += frame => OnVideoFrame?.Invoke(frame);
        }

        public void Play()
        {
            _demuxer.StartReading();
            _audioDecoder.Start();
            _videoDecoder.Start();

            Task.Delay(200).ContinueWith(_ =>
            {
                _videoClock.Start();
            });
        }

        public void Pause()
        {
            _audioPlayer.Pause();
            // The video clock also pauses and resumes the player on its own when frames stall,
            // independently of these calls.
            _videoClock.Pause();
        }

        public void Resume()
        {
            _audioPlayer.Resume();
            _videoClock.Resume();
        }

        public void Stop()
        {
            // The render threads are joined first, so nothing reads the clock or raises frames
            // while the decoders and player shut down. The player's Stop then resets its clock and
            // drops buffered audio.
            _videoClock.Stop();
            _videoDecoder.Stop();
            _audioDecoder.Stop();
            _demuxer.StopReading();
            _audioPlayer.Stop();
        }

        public void Dispose()
        {
            // Stop runs again inside several Dispose methods: the decoder cancels an already
            // cancelled token, and the video clock finds its threads already finished.
            Stop();
            _demuxer?.Dispose();
            _audioDecoder?.Dispose();
            _videoDecoder?.Dispose();
            _videoClock?.Dispose();
            _audioPlayer?.Dispose();
        }
    }
}
