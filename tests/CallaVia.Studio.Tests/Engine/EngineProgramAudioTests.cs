/*
 * Checks program audio. AudioMixer meters a tone's loudness and limits an overload. Browser and
 * video audio providers keep timestamps moving forward across seeks. PcmAudioCaptureSession
 * refuses a source that is already capturing, and an OutputSinkLease that stops accepting still
 * lets an in-flight window reach its awaited cutoff. The providers are driven by injected clocks,
 * so timestamps can be checked exactly.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Engine.SceneGraph;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineProgramAudioTests
{
    private const int Rate = 48_000;

    /// <summary>A stereo sine that keeps its phase across reads.</summary>
    private sealed class Tone(double frequency, double amplitude) : IAudioProvider
    {
        /// <summary>
        /// Counts frames across ReadSamples calls, so the sine's phase continues from one mixer
        /// tick to the next.
        /// </summary>
        private long _frame;
        public bool IsActive => true;

        public int ReadSamples(Span<float> buffer, int sampleRate, int channels)
        {
            for (var i = 0; i < buffer.Length / channels; i++, _frame++)
            {
                var value = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * _frame / sampleRate));
                for (var c = 0; c < channels; c++) buffer[i * channels + c] = value;
            }
            // Returns the sample count rounded down to whole frames; for example, 961 floats in
            // stereo give 960.
            return buffer.Length - buffer.Length % channels;
        }
    }

    /// <summary>
    /// Each tick mixes at a timestamp 10 ms after the previous one, starting at 1 s, so 500 ticks
    /// cover 5 s. The peak is the largest absolute program sample seen over all ticks.
    /// </summary>
    private static (float Peak, AudioBusMetrics Program) Mix(double amplitude, bool limiter, int ticks)
    {
        var scene = new RecordingScene { ProgramLimiterEnabled = limiter };
        scene.AddItem(1, new SceneItem(1) { Name = "tone", Audio = new Tone(997, amplitude), Visible = true, Opacity = 1 });
        using var mixer = new AudioMixer(scene, Rate, 2, 1, outputLimiter: limiter);
        var peak = 0f;
        for (var tick = 0; tick < ticks; tick++)
        {
            mixer.MixAllTracks(1_000_000_000L + tick * 10_000_000L);
            foreach (var sample in mixer.GetProgramBuffer()) peak = Math.Max(peak, Math.Abs(sample));
        }
        return (peak, mixer.GetBusMetrics()[0]);
    }

    [Fact]
    public void ProgramMixMetersAToneAtItsLoudnessAndTheLimiterHoldsAnOverloadUnderTheCeiling()
    {
        // EBU Tech 3341 case: a 1 kHz stereo sine at -23 dBFS reads -23 LUFS.
        var (_, reference) = Mix(Math.Pow(10, -23 / 20.0), limiter: true, ticks: 500);
        // An amplitude of 10^(−23/20) ≈ 0.0708 must meter within 0.2 dB of −23, both for
        // integrated loudness and for sample peak.
        Assert.InRange(reference.Loudness.IntegratedLufs, -23.2, -22.8);
        Assert.InRange(reference.Loudness.SamplePeakDbfs, -23.2, -22.8);

        // An amplitude of 2.0 is about +6 dBFS, well above the ceiling.
        var (peak, overload) = Mix(2.0, limiter: true, ticks: 300);
        // −1 dBFS is about 0.891 linear; 0.01 is allowed on top of that for overshoot.
        Assert.True(peak <= Math.Pow(10, -1 / 20.0) + 0.01, $"limited peak {peak}");
        Assert.True(overload.LimiterGain < 1.0);
    }

    [Fact]
    public void BrowserAudioAfterAForwardSeekIsTimedFromNowAndNotAheadBySeekDistance()
    {
        var now = 10_000_000_000L;
        var provider = new BrowserAudioProvider(2, () => now);
        var buffer = new float[960];
        var packets = new AudioPacketTiming[1];
        // 960 floats in stereo are 480 frames, which is 10 ms at 48 kHz. The first packet is
        // stamped with the clock's current value.
        provider.Write(new float[960], 0);
        provider.ReadSamples(buffer, packets, Rate, 2);
        Assert.Equal(now, packets[0].FirstSampleTimestampNs);

        // The page seeks 60 s ahead: the next packet starts where the last one ended.
        now += 10_000_000;
        // The clock moves forward by exactly one packet's 10 ms, so a packet timed from now lands
        // where the previous one ended rather than 60 s later.
        provider.Write(new float[960], 60_000);
        provider.ReadSamples(buffer, packets, Rate, 2);
        Assert.Equal(now, packets[0].FirstSampleTimestampNs);
    }

    [Fact]
    public void VideoAudioAfterASeekBackKeepsItsRecordTimestampsMovingForward()
    {
        var now = 10_000_000_000L;
        var sink = new TimestampedAudioBuffer();
        var provider = new VideoAudioProvider(sink, () => now);
        // Starts a reader epoch before any samples are written, as the provider's timing needs.
        provider.BeginReaderEpoch();
        var buffer = new float[960];
        var packets = new AudioPacketTiming[1];
        // Writes one 10 ms packet at the given PTS and returns the record timestamp of its first
        // sample.
        long Read(long ptsNs)
        {
            sink.Write(new float[960], ptsNs);
            provider.ReadSamples(buffer, packets, Rate, 2);
            return packets[0].FirstSampleTimestampNs!.Value;
        }

        Read(0);
        var ahead = Read(3_000_000_000);
        // After the seek back, the expected stamp is the previous packet's stamp plus that
        // packet's 10 ms, even though the clock has moved 20 ms.
        now += 20_000_000;
        // Seeking back to 1 s, still after the first anchor's PTS, continues after the last packet.
        Assert.Equal(ahead + 10_000_000, Read(1_000_000_000));
    }

    /// <summary>
    /// Reports that it is capturing until it is disposed, and records whether it was disposed.
    /// </summary>
    private sealed class RunningSource : IAudioCaptureSource
    {
        public event Action<float[], int>? SamplesReady { add { } remove { } }
        public bool IsCapturing => !Disposed;
        public bool Disposed { get; private set; }
        public long Generation => 1;
        public Exception Failure => null!;
        public double Volume { get; set; }
        public void Start() { }
        public void Stop() { }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void PcmSessionRefusesASourceAnotherOwnerIsCapturingWithoutDisposingIt()
    {
        // The constructor throws because the source is already capturing, and it must leave the
        // source undisposed for its current owner.
        var source = new RunningSource();
        Assert.Throws<InvalidOperationException>(() => new PcmAudioCaptureSession(
            new AudioEndpointIdentity("mic", AudioEndpointCaptureKind.Microphone), source));
        Assert.False(source.Disposed);
    }

    [Fact]
    public async Task StoppingASinkWhileAWindowIsInFlightLetsThatWindowReachTheAwaitedCutoff()
    {
        // The lease takes media through 1000 and waits for 2000. StopAccepting comes before the
        // publish, yet PublishProcessedMediaThrough(2000) still completes the wait, and Release
        // then leaves the lease Drained.
        var lease = new OutputSinkLease<object>("sink", new object());
        Assert.True(lease.TryAcquireMedia(1_000));
        var cutoff = lease.WaitForProcessedMediaThroughAsync(2_000);
        lease.StopAccepting();
        lease.PublishProcessedMediaThrough(2_000);
        lease.Release();
        await cutoff;
        Assert.Equal(OutputSinkLeaseState.Drained, lease.State);
    }
}
