/*
 * Computes the longest time a WASAPI capture may go without progress: one native mix buffer's
 * duration plus one read-poll interval. The evidence record carries that limit next to the
 * measurement timestamps.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using CallaVia.Studio.Engine.Components.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal readonly record struct WasapiProductionMeasurementEvidence(
    long RequestedDurationNs,
    long MeasurementStartTimestampNs,
    long MeasurementEndTimestampNs,
    long MaximumNoProgressNs,
    long ReadPollIntervalNs)
{
}

internal readonly record struct WasapiProductionProgressPolicy(long MaximumNoProgressNs)
{
    internal static WasapiProductionProgressPolicy Create(
        WasapiProductionCapabilityManifest manifest,
        long readPollIntervalNs)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentOutOfRangeException.ThrowIfNegative(readPollIntervalNs);

        var format = manifest.NativeMixFormat;
        // Rounds the buffer duration up to whole nanoseconds. BigInteger stops frames times 1e9
        // from overflowing before the division. For example, 480 frames at 48000 Hz gives
        // 10,000,000 ns.
        var nativeBufferNs = checked((long)((
            (System.Numerics.BigInteger)format.MaxBufferFrames * 1_000_000_000
            + format.SampleRate - 1)
            / format.SampleRate));
        // The checked addition throws instead of wrapping. With a 5 ms poll, the example limit
        // becomes 15,000,000 ns.
        return new WasapiProductionProgressPolicy(checked(nativeBufferNs + readPollIntervalNs));
    }
}
