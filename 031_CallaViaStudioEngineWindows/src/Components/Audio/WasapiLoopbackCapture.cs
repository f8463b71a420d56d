/*
 * Supports WASAPI audio capture by assigning device frame positions to process-loopback packets,
 * fixing the native shared-mode capture settings and per-kind stream flags, converting Stopwatch
 * ticks to nanoseconds, and judging whether a capture run is production-ready. The capability
 * manifest is built from an endpoint identity and a validated mix format, and it takes its stream
 * flags from the capture policy. The gate verdict reads that manifest's sample rate and buffer
 * size, together with a clock ledger snapshot and measurement evidence, to decide whether capture
 * covered the requested duration with no regressions or gaps.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Mutable struct, so a copy carries its own state; successive packets must be advanced on the same
/// stored instance or positions restart at zero.
/// </summary>
internal struct WasapiProcessLoopbackTimeline
{
    /// <summary>
    /// Packet timestamps arrive in 100 ns units, so one second is ten million of them.
    /// </summary>
    private const long QpcUnitsPerSecond = 10_000_000;

    private bool _hasPacket;
    private ulong _previousQpc100Ns;
    private int _previousFrames;
    /// <summary>
    /// Position just past the last packet's frames; the next packet starts here unless a gap adds
    /// lost frames.
    /// </summary>
    private ulong _nextDevicePositionFrames;

    internal long LostFrames { get; private set; }

    /// <summary>
    /// Returns the device frame position of this packet's first frame. The first packet is placed
    /// at zero, and each later one goes after the previous packet plus any frames inferred as lost
    /// from the timestamp gap. Example at 48000 Hz: a 480-frame packet at QPC 0, then a packet at
    /// QPC 200000 (20 ms), gives 480 lost frames and a position of 960.
    /// </summary>
    internal ulong Advance(ulong packetQpc100Ns, int frames, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frames);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        ulong packetDevicePositionFrames;
        if (!_hasPacket)
        {
            packetDevicePositionFrames = 0;
            _hasPacket = true;
        }
        else
        {
            // Computed in frames scaled by ten million: elapsed time times rate, minus the frames
            // the previous packet covered. Int128 keeps the product of a large QPC difference and
            // the rate from overflowing.
            Int128 expectedElapsedFrames =
                ((Int128)packetQpc100Ns - _previousQpc100Ns) * sampleRate
                - (Int128)_previousFrames * QpcUnitsPerSecond;
            // A zero or negative surplus, from a packet that is early or exactly contiguous,
            // counts no loss. Otherwise the scaled value is rounded to the nearest frame by adding
            // half a second's units before dividing, so jitter under half a frame counts as
            // nothing.
            long lostFrames = expectedElapsedFrames <= 0
                ? 0
                : (long)((expectedElapsedFrames + QpcUnitsPerSecond / 2)
                    / QpcUnitsPerSecond);
            // Checked arithmetic throws OverflowException instead of wrapping the position or the
            // running loss total.
            packetDevicePositionFrames = checked(_nextDevicePositionFrames + (ulong)lostFrames);
            LostFrames = checked(LostFrames + lostFrames);
        }

        _previousQpc100Ns = packetQpc100Ns;
        _previousFrames = frames;
        _nextDevicePositionFrames = checked(packetDevicePositionFrames + (ulong)frames);
        return packetDevicePositionFrames;
    }
}

internal static class WasapiNativeCapturePolicy
{
    internal const int NativeSharedMode = 0;
    internal const long RequestedBufferDuration100Ns = 0;
    internal const long RequestedPeriodicity100Ns = 0;
    internal const int ProcessLoopbackChannels = 8;
    internal const uint ProcessLoopbackChannelMask = 0x63F;
    internal static int ProcessLoopbackSampleRate => 48_000;
    internal static readonly TimeSpan ProcessLoopbackActivationTimeout = TimeSpan.FromSeconds(5);

    internal static int ProcessLoopbackBatchFrames(int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Integer division, so 48000 gives 4800 frames and 44100 gives 4410.
        return sampleRate / 10; // 100ms at fixed 48kHz output.
    }

    internal static WasapiAudioClientStreamFlags GetStreamFlags(
        AudioEndpointCaptureKind captureKind)
    {
        // Ambient capture is event-driven only; the three loopback-style kinds add the loopback
        // flag, and any value outside the enum throws.
        return captureKind switch
        {
            AudioEndpointCaptureKind.AmbientCapture =>
                WasapiAudioClientStreamFlags.EventCallback,
            AudioEndpointCaptureKind.ActiveLoopback or
            AudioEndpointCaptureKind.FeedbackAwareInterProcessCapture or
            AudioEndpointCaptureKind.ProcessLoopback =>
                WasapiAudioClientStreamFlags.Loopback
                | WasapiAudioClientStreamFlags.EventCallback,
            _ => throw new ArgumentOutOfRangeException(
                nameof(captureKind),
                captureKind,
                "Audio endpoint capture kind is not defined.")
        };
    }
}

internal static class WasapiQpcTime
{
    /// <summary>
    /// Splits ticks into whole seconds and a remainder so that only the remainder, always below
    /// Frequency, is multiplied by a billion. Example with a 10 MHz frequency: 25000001 ticks gives
    /// 2 s plus 5000001 ticks, which is 2500000100 ns. Checked throws on overflow.
    /// </summary>
    internal static long ToNanoseconds(long stopwatchTimestamp)
    {
        long quotient = Math.DivRem(
            stopwatchTimestamp,
            Stopwatch.Frequency,
            out long remainder);
        return checked(
            quotient * 1_000_000_000
            + remainder * 1_000_000_000 / Stopwatch.Frequency);
    }
}

internal sealed record WasapiProductionCapabilityManifest(
    string SchemaVersion,
    AudioEndpointIdentity Identity,
    string Backend,
    string ShareMode,
    int NativeShareMode,
    bool EventDriven,
    long RequestedBufferDuration100Ns,
    long RequestedPeriodicity100Ns,
    uint StreamFlags,
    string ComApartment,
    bool FullPacketDrain,
    bool StrictGetBufferReleaseBufferPairing,
    bool StopJoinBeforeNativeTeardown,
    bool ExactEndpointIdentity,
    bool PreservesRawPacketMetadata,
    bool ProductionClockLedgerAvailable,
    bool NativeOwnershipCountersAvailable,
    WasapiCaptureFormat NativeMixFormat,
    int OutputSampleRate,
    int OutputChannels)
{
    /// <summary>
    /// Validates the identity and format before deriving anything, so a manifest never records an
    /// inconsistent mix format.
    /// </summary>
    internal static WasapiProductionCapabilityManifest Create(
        AudioEndpointIdentity identity,
        WasapiCaptureFormat format)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        ArgumentNullException.ThrowIfNull(format);
        ValidateFormat(format);

        WasapiAudioClientStreamFlags streamFlags =
            WasapiNativeCapturePolicy.GetStreamFlags(identity.CaptureKind);
        // Only active loopback and ambient capture claim an exact endpoint identity, and the
        // clock-ledger flag below follows the same value.
        bool exactEndpointIdentity = identity.CaptureKind is
            AudioEndpointCaptureKind.ActiveLoopback
            or AudioEndpointCaptureKind.AmbientCapture;

        // EventDriven is read back from the flags; every defined capture kind includes
        // EventCallback, so it is true whenever creation succeeds.
        return new(
            SchemaVersion: "callavia-wasapi-capability-v1",
            Identity: identity,
            Backend: "CallaViaOwnedLowLevelWasapi",
            ShareMode: "Shared",
            NativeShareMode: WasapiNativeCapturePolicy.NativeSharedMode,
            EventDriven: (streamFlags & WasapiAudioClientStreamFlags.EventCallback) != 0,
            RequestedBufferDuration100Ns:
                WasapiNativeCapturePolicy.RequestedBufferDuration100Ns,
            RequestedPeriodicity100Ns:
                WasapiNativeCapturePolicy.RequestedPeriodicity100Ns,
            StreamFlags: (uint)streamFlags,
            ComApartment: "MTA",
            FullPacketDrain: true,
            StrictGetBufferReleaseBufferPairing: true,
            StopJoinBeforeNativeTeardown: true,
            ExactEndpointIdentity: exactEndpointIdentity,
            PreservesRawPacketMetadata: true,
            ProductionClockLedgerAvailable: exactEndpointIdentity,
            NativeOwnershipCountersAvailable: true,
            NativeMixFormat: format,
            // The neutral compositor/encoder audio contract is fixed stereo 48 kHz.
            OutputSampleRate: 48_000,
            OutputChannels: 2);
    }

    /// <summary>
    /// Requires whole-byte samples and internally consistent sizes. Example: 2 channels at 32 bits
    /// needs BlockAlign 8, and at 48000 Hz needs AverageBytesPerSecond 384000. The long casts keep
    /// these products from overflowing int.
    /// </summary>
    private static void ValidateFormat(WasapiCaptureFormat format)
    {
        if (format.SampleRate <= 0
            || format.Channels <= 0
            || format.BitsPerSample <= 0
            || format.BitsPerSample % 8 != 0
            || format.BlockAlign != (long)format.Channels * format.BitsPerSample / 8
            || format.AverageBytesPerSecond != (long)format.SampleRate * format.BlockAlign
            || format.ValidBitsPerSample <= 0
            || format.ValidBitsPerSample > format.BitsPerSample
            || format.MaxBufferFrames <= 0
            || !Enum.IsDefined(format.Encoding))
        {
            throw new ArgumentException(
                "WASAPI capability manifest requires a consistent negotiated mix format.",
                nameof(format));
        }
    }
}

/// <summary>
/// OverallPassed always equals ProductionQualityPassed, which in turn requires MechanismPassed.
/// </summary>
internal readonly record struct WasapiProductionGateVerdict(
    bool MechanismPassed,
    bool ProductionQualityPassed,
    bool OverallPassed)
{
    internal static WasapiProductionGateVerdict Evaluate(
        bool providerActive,
        WasapiProductionClockLedgerSnapshot ledger,
        long consumerThreadAllocatedBytes,
        long processAllocatedBytes,
        WasapiProductionCapabilityManifest manifest,
        WasapiProductionMeasurementEvidence measurement,
        WasapiNativeCaptureEvidenceWindow nativeEvidence)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The mechanism check needs at least two native packets, an accurate audio-clock sample
        // for every packet, zero counts of every regression, gap and contract failure, full
        // measurement coverage and no allocations on the consumer thread.
        bool mechanismPassed = providerActive
            && ledger.ReadCount > 0
            && ledger.InterleavedSampleCount > 0
            && ledger.NativePacketCount > 1
            && ledger.UnavailablePacketCount == 0
            && ledger.FirstSampleTimestampRegressionCount == 0
            && ledger.GenerationRegressionCount == 0
            && ledger.PacketSequenceRegressionCount == 0
            && ledger.PacketSequenceGapCount == 0
            && ledger.PacketQpcRegressionCount == 0
            && ledger.DevicePositionRegressionCount == 0
            && ledger.AudioClockQpcRegressionCount == 0
            && ledger.AudioClockPositionRegressionCount == 0
            && ledger.AudioClockFrequencyChangeCount == 0
            && ledger.AccurateAudioClockSampleCount == ledger.NativePacketCount
            && ledger.ProgressingAudioClockSegmentCount > 0
            && ledger.NonProgressingAudioClockSegmentCount == 0
            && ledger.DescriptorCoverageFailureCount == 0
            && ledger.FragmentIntegrityFailureCount == 0
            && ledger.PacketContractFailureCount == 0
            && ledger.LeadingPartialPacketCount == 0
            && ledger.IncompleteTrailingPacketCount == 0
            && ledger.InvalidClockRateObservationCount == 0
            && HasCompleteMeasurementCoverage(ledger, manifest, measurement)
            && consumerThreadAllocatedBytes == 0;
        // Production quality adds zero degraded, future-timestamped, unknown-flag and
        // discontinuous packets, native ownership counters, and ready native evidence.
        bool productionQualityPassed = mechanismPassed
            && ledger.DegradedPacketCount == 0
            && ledger.FuturePacketQpcCount == 0
            && ledger.UnknownFlagsPacketCount == 0
            && ledger.RawDataDiscontinuityPacketCount == 0
            && manifest.NativeOwnershipCountersAvailable
            && nativeEvidence.ProductionReady;
        return new WasapiProductionGateVerdict(
            mechanismPassed,
            productionQualityPassed,
            productionQualityPassed);
    }

    private static bool HasCompleteMeasurementCoverage(
        WasapiProductionClockLedgerSnapshot ledger,
        WasapiProductionCapabilityManifest manifest,
        WasapiProductionMeasurementEvidence measurement)
    {
        // Rejects a non-positive requested duration, a negative start, an end before the start, a
        // negative no-progress value, or no packets, before any arithmetic runs.
        if (measurement.RequestedDurationNs <= 0
            || measurement.MeasurementStartTimestampNs < 0
            || measurement.MeasurementEndTimestampNs <
                measurement.MeasurementStartTimestampNs
            || measurement.MaximumNoProgressNs < 0
            || ledger.NativePacketCount == 0)
        {
            return false;
        }

        WasapiProductionProgressPolicy progressPolicy =
            WasapiProductionProgressPolicy.Create(
                manifest,
                measurement.ReadPollIntervalNs);
        Int128 loopDuration = (Int128)measurement.MeasurementEndTimestampNs
            - measurement.MeasurementStartTimestampNs;
        // The first observation may fall on either side of the measurement start within the
        // allowed gap. The tail gap must be non-negative, so the last observation cannot come
        // after the end.
        Int128 firstObserverGap = (Int128)ledger.FirstObserverTimestampNs
            - measurement.MeasurementStartTimestampNs;
        Int128 tailObserverGap = (Int128)measurement.MeasurementEndTimestampNs
            - ledger.LastObserverTimestampNs;
        Int128 maximumAllowedGap = progressPolicy.MaximumNoProgressNs;
        // Example: 1 s requested at 48000 Hz gives 48000 frames; with MaxBufferFrames 4800, at
        // least 43200 native frames must have been captured. A negative result is clamped to zero.
        Int128 requestedNativeFrames =
            (Int128)measurement.RequestedDurationNs
            * manifest.NativeMixFormat.SampleRate
            / 1_000_000_000;
        Int128 minimumDeviceRetention =
            requestedNativeFrames - manifest.NativeMixFormat.MaxBufferFrames;
        if (minimumDeviceRetention < 0)
        {
            minimumDeviceRetention = 0;
        }
        // The loop must last at least the requested duration, and the measured longest stall must
        // not exceed the policy limit.
        return loopDuration >= measurement.RequestedDurationNs
            && measurement.MaximumNoProgressNs <=
                progressPolicy.MaximumNoProgressNs
            && firstObserverGap >= -maximumAllowedGap
            && firstObserverGap <= maximumAllowedGap
            && tailObserverGap >= 0
            && tailObserverGap <= maximumAllowedGap
            && (Int128)ledger.NativeFrameCount >= minimumDeviceRetention;
    }
}
