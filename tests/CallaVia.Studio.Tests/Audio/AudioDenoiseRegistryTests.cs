using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Audio.Filters;
using Xunit;

namespace CallaVia.Studio.Tests.Audio;

public sealed class AudioDenoiseRegistryTests
{
    private const int Rate = 48000;

    /// <summary>Registered as the app's composition root does; no Maxine runtime exists here.</summary>
    static AudioDenoiseRegistryTests() => AudioDenoiseBackendRegistry.Register(kind =>
        kind == DenoiseBackendKind.None
            ? new PassThroughDenoiseBackend()
            : new DeferredAudioDenoiseBackend(
                () => AudioDenoiseBackendSelection.Create(
                    kind,
                    createMaxine: _ => throw new DllNotFoundException("Maxine AFX runtime is not installed"),
                    createRnnoise: () => new RnnoiseBackend(),
                    reportFallback: _ => { }),
                reportFallback: _ => { }));

    [Fact]
    public async Task Auto_WithoutRnnoise_SettlesOnPassThrough()
    {
        // Resolve returns the deferred backend at once. Awaiting Initialization waits until it has
        // settled on a choice.
        var backend = Assert.IsType<DeferredAudioDenoiseBackend>(AudioDenoiseBackendRegistry.Resolve(DenoiseBackendKind.Auto));
        await backend.Initialization;

        Assert.False(backend.IsReady);
        Assert.Contains("RNNoise", backend.FailureReason);
        // A ramp (0, 0.001, 0.002 …) across one frame makes any change to a sample show up in the
        // Equal check.
        var frame = Enumerable.Range(0, backend.FrameSize).Select(i => i / 1000f).ToArray();
        var copy = (float[])frame.Clone();
        backend.Configure(1);
        backend.ProcessFrame(frame, 0);
        Assert.Equal(copy, frame);
        backend.Dispose();
    }

    [Fact]
    public async Task DenoiseFilter_WithRnnoiseMissing_IsUnavailable_AndPassesAudioDelayed()
    {
        var filter = new DenoiseFilter(DenoiseBackendKind.Rnnoise);
        // Loading happens in the background, so the test polls until IsLoading is false before
        // checking the result.
        await WaitUntil(() => !filter.IsLoading);
        Assert.True(filter.IsUnavailable);
        Assert.NotNull(filter.FailureReason);

        var input = Enumerable.Range(0, Rate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / Rate))).ToArray();
        var output = (float[])input.Clone();
        filter.Process(output, Rate, 1);
        var latency = filter.LatencyFrames;
        // Once a failed backend leaves the filter unavailable, each output sample should be the
        // input from LatencyFrames earlier. Only every 97th sample is compared.
        for (var i = latency; i < input.Length; i += 97)
            Assert.Equal(input[i - latency], output[i], 4);
        filter.Dispose();
    }

    [Fact]
    public void DenoiseFilter_OnTheAutoChoice_RunsItsBackend()
    {
        // The backend here is passed in directly, so there is no loading, and the filter uses it
        // on the first Process call.
        var filter = new DenoiseFilter(new SilencingBackend());
        var samples = Enumerable.Range(0, Rate).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / Rate))).ToArray();
        filter.Process(samples, Rate, 1);
        // Only the second half, from sample 24000, has to be silent. Whatever the filter does
        // while it starts up stays outside the check.
        Assert.All(samples[(Rate / 2)..], s => Assert.Equal(0f, s, 4));
        filter.Dispose();
    }

    /// <summary>
    /// SilencingBackend runs at 48 kHz with no added latency, and each frame it is given is zeroed.
    /// </summary>
    private sealed class SilencingBackend : IAudioDenoiseBackend
    {
        public string Name => "silencing";
        public int ModelSampleRate => Rate;
        public int FrameSize => NoiseParameters.ModelFrameSize;
        public int AlgorithmicLatencyFrames => 0;
        public void Configure(int channels) { }
        public void ProcessFrame(Span<float> monoFrame, int channel) => monoFrame.Clear();
        public void Reset() { }
        public void Dispose() { }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // The check is made up to 200 times at 10 ms apart, about 2 s in all. The final Assert
        // fails the test if the condition still does not hold.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}
