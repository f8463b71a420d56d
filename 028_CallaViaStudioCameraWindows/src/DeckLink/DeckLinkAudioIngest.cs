/*
 * Turns each captured buffer of interleaved 32-bit integer audio into a float stereo packet and
 * passes it to a caller-supplied handler, stamped with sequence, generation, device position and
 * timing. TryIngest copies the selected channel pair into a reused buffer, then checks whether the
 * packet's stream time follows on from the previous packet within a tolerance. When it does not,
 * or when Restart was requested, it starts a new generation. TimeOf derives host time and a
 * device-clock offset from a hardware clock read bracketed by Stopwatch timestamps. Only the
 * selected pair and the restart flag use volatile access, so they are the only fields meant to be
 * changed from other threads.
 */
using System.Diagnostics;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// A hardware clock reading taken between two Stopwatch timestamps; IsValid false means there is no
/// usable reading.
/// </summary>
internal readonly record struct DeckLinkClockRead(
    bool IsValid,
    long HardwareNowNs,
    long StopwatchBefore,
    long StopwatchAfter)
{
    public static DeckLinkClockRead Invalid => new(false, 0, 0, 0);
}

internal readonly record struct DeckLinkFrameTimes(
    long? StreamTimeNs,
    long? HardwareTimeNs,
    long HardwareDurationNs = 0);

/// <summary>Converts captured native buffers into Core audio packets. Callback thread only.</summary>
internal sealed unsafe class DeckLinkAudioIngest
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    /// <summary>
    /// One second of audio at SampleRate; larger packets are rejected because _samples is sized
    /// from this.
    /// </summary>
    public const int MaxPacketFrames = 48_000;
    private const long StreamContinuityToleranceNs = 1_000_000;

    /// <summary>
    /// Reused on every call, so the span given to the handler is overwritten by the next TryIngest.
    /// </summary>
    private readonly float[] _samples = new float[MaxPacketFrames * Channels];
    private int _selectedAudioPair;
    private long _sequence;
    private long _generation;
    /// <summary>
    /// May come from the shared _nextGeneration counter rather than the local _generation count.
    /// </summary>
    private long _packetGeneration;
    private readonly Func<long>? _nextGeneration;
    private ulong _devicePosition;
    /// <summary>
    /// Null after a packet with no stream time, which forces the next packet to be treated as
    /// discontinuous.
    /// </summary>
    private long? _nextStreamTimeNs;
    private volatile bool _restartPending = true;

    public DeckLinkAudioIngest(
        Func<long>? nextGeneration = null,
        int capturedChannels = 2,
        int selectedAudioPair = 0)
    {
        CameraAudioChannelSelection.Validate(capturedChannels, selectedAudioPair);
        CapturedChannels = capturedChannels;
        _selectedAudioPair = selectedAudioPair;
        _nextGeneration = nextGeneration;
    }

    public int CapturedChannels { get; }

    public int SelectedAudioPair
    {
        get => Volatile.Read(ref _selectedAudioPair);
        set
        {
            // Validating before the write keeps the callback's channel indexing within the
            // captured buffer.
            CameraAudioChannelSelection.Validate(CapturedChannels, value);
            Volatile.Write(ref _selectedAudioPair, value);
        }
    }

    public long PacketsDelivered { get; private set; }
    public long HardwareTimedPackets { get; private set; }
    public long Generations => _generation;
    public long RejectedPackets { get; private set; }

    public void Restart() => _restartPending = true;

    public bool TryIngest(nint data, int frameCount, long? packetStreamTimeNs, in DeckLinkFrameTimes frame, in DeckLinkClockRead clock, bool noInputSignal, CameraAudioPacketHandler? handler)
    {
        if (data == 0 || frameCount <= 0 || frameCount > MaxPacketFrames)
        {
            RejectedPackets++;
            return false;
        }

        int valueCount = frameCount * Channels;
        var source = new ReadOnlySpan<int>((void*)data, frameCount * CapturedChannels);
        var destination = _samples.AsSpan(0, valueCount);
        // For example, pair 1 with 4 captured channels reads channels 2 and 3 of each frame.
        int pairOffset = Volatile.Read(ref _selectedAudioPair) * Channels;
        for (int frame32Index = 0; frame32Index < frameCount; frame32Index++)
        {
            int sourceIndex = frame32Index * CapturedChannels + pairOffset;
            destination[frame32Index * Channels] = source[sourceIndex] * 4.656613e-10f;
            destination[frame32Index * Channels + 1] = source[sourceIndex + 1] * 4.656613e-10f;
        }

        // A restart, a missing time, or a gap of more than 1 ms all begin a new generation.
        bool continuous = !_restartPending && packetStreamTimeNs.HasValue && _nextStreamTimeNs.HasValue
            && Math.Abs(packetStreamTimeNs.Value - _nextStreamTimeNs.Value) <= StreamContinuityToleranceNs;
        if (!continuous)
        {
            _generation++;
            _packetGeneration = _nextGeneration?.Invoke() ?? _generation;
            _restartPending = false;
        }
        // For 480 frames: 480 * 1,000,000,000 / 48,000 = 10,000,000 ns. Multiplying before
        // dividing avoids truncating the result.
        _nextStreamTimeNs = packetStreamTimeNs.HasValue
            ? packetStreamTimeNs.Value + frameCount * 1_000_000_000L / SampleRate
            : null;

        var (hostSampleNs, deviceClockOffsetNs, estimatedLatencyNs) = TimeOf(packetStreamTimeNs, in frame, in clock);
        var packet = new CameraAudioPacket(
            _sequence++,
            _packetGeneration,
            _devicePosition,
            frameCount,
            hostSampleNs,
            deviceClockOffsetNs,
            estimatedLatencyNs,
            !continuous,
            noInputSignal);
        // Keeps counting across discontinuities; only generation and the discontinuity flag mark a
        // break.
        _devicePosition += (ulong)frameCount;
        PacketsDelivered++;
        if (deviceClockOffsetNs.HasValue) HardwareTimedPackets++;
        handler?.Invoke(destination, ref packet);
        return true;
    }

    internal static (long HostSampleNs, long? DeviceClockOffsetNs, long EstimatedLatencyNs) TimeOf(long? packetStreamTimeNs, in DeckLinkFrameTimes frame, in DeckLinkClockRead clock)
    {
        // If the clock read is invalid or its bracket runs backwards, fall back to the current
        // host timestamp with no offset.
        if (!clock.IsValid || clock.StopwatchAfter < clock.StopwatchBefore)
        {
            return (Stopwatch.GetTimestamp(), null, 0);
        }
        // Approximate the frame handoff instant as the midpoint of the clock read.
        long stopwatchNow = clock.StopwatchBefore + (clock.StopwatchAfter - clock.StopwatchBefore) / 2;
        if (frame.HardwareTimeNs is not { } hardwareTimeNs ||
            frame.StreamTimeNs is not { } streamTimeNs ||
            packetStreamTimeNs is not { } captureStreamTimeNs)
        {
            return (stopwatchNow, null, 0);
        }
        // Store (packet_device - stopwatch), with packet_device = hardware_audio_time + stream_offset.
        long offset = hardwareTimeNs - frame.HardwareDurationNs - clock.HardwareNowNs
            + (captureStreamTimeNs - streamTimeNs);
        // Half the bracket width, in nanoseconds, is the uncertainty of the midpoint estimate.
        long latency = (long)(Stopwatch.GetElapsedTime(clock.StopwatchBefore, clock.StopwatchAfter).TotalNanoseconds / 2.0);
        return (stopwatchNow, offset, latency);
    }
}
