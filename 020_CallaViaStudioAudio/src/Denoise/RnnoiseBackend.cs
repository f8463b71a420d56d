/*
 * Runs the native rnnoise engine with one state and one scratch buffer per channel. Configure
 * creates them, ProcessFrame denoises the start of a span in place through the scratch buffer,
 * Reset recreates the states and Dispose frees them. An unusable frame, channel or state is
 * silently skipped rather than reported.
 */
namespace CallaVia.Studio.Audio.Denoise;

/// <summary>Managed <see cref="IAudioDenoiseBackend"/> wrapper around the native <c>rnnoise</c> library.</summary>
public sealed class RnnoiseBackend : IAudioDenoiseBackend
{
    public const int RnnoiseFrameSize = NoiseParameters.ModelFrameSize;
    public const int RnnoiseSampleRate = NoiseParameters.ModelSampleRate;
    /// <summary>
    /// Samples are multiplied by this to reach the 16-bit range that rnnoise works in, then divided
    /// by it after processing.
    /// </summary>
    private const float Int16Scale = 32768f;

    private nint[] _states = [];
    private float[][] _scratch = [];
    private int _channels;

    public string Name => "rnnoise";
    public int ModelSampleRate => RnnoiseSampleRate;
    public int FrameSize => RnnoiseFrameSize;
    /// <summary>
    /// Reports one full frame of algorithmic latency.
    /// </summary>
    public int AlgorithmicLatencyFrames => RnnoiseFrameSize;

    public RnnoiseBackend()
    {
        // Probe the native engine once so a broken library fails fast.
        var probe = RnnoiseNative.rnnoise_create(0);
        if (probe == 0)
            throw new InvalidOperationException("rnnoise_create returned null for the built-in model");
        RnnoiseNative.rnnoise_destroy(probe);
    }

    public void Configure(int channels)
    {
        // A count below one is treated as mono.
        if (channels < 1)
            channels = 1;
        // Frees any states from an earlier Configure before allocating new ones.
        DestroyStates();
        _channels = channels;
        _states = new nint[channels];
        _scratch = new float[channels][];
        for (var ch = 0; ch < channels; ch++)
        {
            _states[ch] = RnnoiseNative.rnnoise_create(0);
            if (_states[ch] == 0)
            {
                // clean up the per-channel states already created before bailing
                for (var prior = 0; prior < ch; prior++)
                {
                    if (_states[prior] != 0)
                    {
                        RnnoiseNative.rnnoise_destroy(_states[prior]);
                        _states[prior] = 0;
                    }
                }
                // Leaves the backend unconfigured, so ProcessFrame skips every channel until a
                // later Configure succeeds.
                _states = [];
                _scratch = [];
                _channels = 0;
                throw new InvalidOperationException($"rnnoise_create returned null for channel {ch}");
            }
            _scratch[ch] = new float[RnnoiseFrameSize];
        }
    }

    public unsafe void ProcessFrame(Span<float> monoFrame, int channel)
    {
        // The unsigned comparison rejects both negative and too-large channel indexes in one test.
        if ((uint)channel >= (uint)_channels)
            return;
        if (monoFrame.Length < RnnoiseFrameSize)
            return;

        var state = _states[channel];
        if (state == 0)
            return;

        var scratch = _scratch[channel];
        // Only the first RnnoiseFrameSize samples are copied and processed; any samples beyond
        // them stay as they were.
        for (var i = 0; i < RnnoiseFrameSize; i++)
            scratch[i] = monoFrame[i] * Int16Scale;

        fixed (float* buf = scratch)
        {
            // In-place processing: rnnoise returns the VAD probability, which is unused.
            _ = RnnoiseNative.rnnoise_process_frame(state, buf, buf);
        }

        for (var i = 0; i < RnnoiseFrameSize; i++)
            monoFrame[i] = scratch[i] / Int16Scale;
    }

    public void Reset()
    {
        // recreate each channel's state to clear it
        for (var ch = 0; ch < _channels; ch++)
        {
            if (_states[ch] != 0)
                RnnoiseNative.rnnoise_destroy(_states[ch]);
            _states[ch] = RnnoiseNative.rnnoise_create(0);
        }
    }

    public void Dispose()
    {
        DestroyStates();
    }

    private void DestroyStates()
    {
        for (var ch = 0; ch < _states.Length; ch++)
        {
            if (_states[ch] != 0)
            {
                RnnoiseNative.rnnoise_destroy(_states[ch]);
                // Zeroing the handles and emptying the arrays make repeated calls harmless.
                _states[ch] = 0;
            }
        }
        _states = [];
        _scratch = [];
        _channels = 0;
    }
}
