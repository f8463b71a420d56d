/*
 * Keeps the timing of each native-rate packet handed to the resampler and maps the resampled
 * output frames back onto those packets. Enqueue gives each packet the next contiguous range of
 * input frames, rescales both ends to the output rate and stores them in a fixed ring of entries.
 * MapOutput then takes output frames strictly in order and splits them at packet boundaries into
 * per-fragment descriptors. Read and write indices only grow and are reduced modulo the capacity,
 * so their difference is the number of queued packets. IsDrained and AssertDrained check that
 * every packet mapping to output frames has been fully emitted.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed class WasapiResampleTimingQueue
{
    private readonly int _inputSampleRate;
    private readonly int _outputSampleRate;
    private readonly Entry[] _entries;
    /// <summary>
    /// Running sum of all enqueued packet lengths, which is the input start frame of the next
    /// packet.
    /// </summary>
    private long _inputFramePosition;
    private long _writeIndex;
    private long _readIndex;

    internal WasapiResampleTimingQueue(int inputSampleRate, int outputSampleRate, int packetCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputSampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputSampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(packetCapacity);
        _inputSampleRate = inputSampleRate;
        _outputSampleRate = outputSampleRate;
        _entries = new Entry[packetCapacity];
    }

    internal bool IsDrained
    {
        get
        {
            SkipZeroLengthEntries();
            return _readIndex == _writeIndex;
        }
    }

    /// <summary>
    /// Accepts only whole packets at the queue's input rate, so input positions stay a plain
    /// running sum of packet lengths.
    /// </summary>
    internal long Enqueue(AudioPacketTiming timing)
    {
        if (timing.NativeSampleRate != _inputSampleRate)
        {
            throw new ArgumentException(
                $"Packet native rate is {timing.NativeSampleRate}; queue rate is {_inputSampleRate}.",
                nameof(timing));
        }

        if (timing.FrameCount <= 0 ||
            timing.NativePacketFrameCount != timing.FrameCount ||
            timing.FirstFrameOffset != 0 ||
            timing.PacketFrameOffset != 0)
        {
            throw new ArgumentException(
                "Resampler input must be one complete native packet.",
                nameof(timing));
        }

        // Write minus read is the count of queued packets, so a full ring throws instead of
        // overwriting an entry that has not yet been emitted.
        if (_writeIndex - _readIndex >= _entries.Length)
        {
            throw new InvalidOperationException(
                "Resampler timing queue capacity was exceeded before buffered audio could be emitted.");
        }

        long inputStart = _inputFramePosition;
        long inputEnd = checked(inputStart + timing.NativePacketFrameCount);
        // Adjacent packets share a rescaled boundary, so their output ranges abut with no gap or
        // overlap: with 100-frame packets from 48 kHz to 44.1 kHz, the first maps to 0..92 and the
        // second to 92..184.
        long outputStart = RescaleInputFrame(inputStart);
        long outputEnd = RescaleInputFrame(inputEnd);
        _entries[_writeIndex % _entries.Length] = new Entry(timing, outputStart, outputEnd);
        _writeIndex = checked(_writeIndex + 1);
        _inputFramePosition = inputEnd;
        // Returns the packet start in units of 1/(input rate × output rate) seconds; frame 480 at
        // 48 kHz in and 44.1 kHz out gives 21,168,000, which is 10 ms.
        return checked(inputStart * _outputSampleRate);
    }

    internal int MapOutput(
        long outputStartFrame,
        int outputFrameCount,
        Span<AudioPacketTiming> packetDestination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(outputStartFrame);
        ArgumentOutOfRangeException.ThrowIfNegative(outputFrameCount);
        if (outputFrameCount == 0) return 0;
        // One call yields at most one descriptor per queued packet, so the queued count bounds the
        // storage needed.
        if (packetDestination.Length < _writeIndex - _readIndex)
        {
            throw new ArgumentException(
                "Descriptor storage must cover every queued native packet boundary.",
                nameof(packetDestination));
        }

        long outputEnd = checked(outputStartFrame + outputFrameCount);
        long cursor = outputStartFrame;
        int descriptors = 0;
        while (cursor < outputEnd)
        {
            SkipZeroLengthEntries();
            if (_readIndex == _writeIndex)
            {
                throw new InvalidOperationException(
                    "libswresample emitted PCM without a corresponding native packet descriptor.");
            }

            ref Entry active = ref _entries[_readIndex % _entries.Length];
            long expectedStart = checked(active.OutputStartFrame + active.EmittedFrames);
            // Each call must continue exactly where the active packet's emitted frames stopped, so
            // output chunks must be mapped in order without skips or repeats.
            if (cursor != expectedStart)
            {
                throw new InvalidOperationException(
                    $"Resampler output timeline is discontinuous: expected frame {expectedStart}, received {cursor}.");
            }

            // A fragment stops at the end of the requested output or at the end of the active
            // packet, whichever comes first.
            long fragmentEnd = Math.Min(outputEnd, active.OutputEndFrame);
            int fragmentFrames = checked((int)(fragmentEnd - cursor));
            if (fragmentFrames <= 0)
            {
                throw new InvalidOperationException(
                    "Resampler packet mapping produced an empty or reversed output fragment.");
            }

            long? firstTimestamp = active.Timing.FirstSampleTimestampNs;
            // For example, 441 frames already emitted at 44.1 kHz add 10,000,000 ns. Integer
            // division truncates any fraction.
            if (firstTimestamp.HasValue && active.EmittedFrames != 0)
            {
                // Continuation fragments start after the frames already emitted
                // for this packet, so their timestamp is offset by that duration.
                firstTimestamp = checked(firstTimestamp.Value +
                                         (active.EmittedFrames * 1_000_000_000L) / _outputSampleRate);
            }

            // FirstFrameOffset is relative to this call's output chunk, PacketFrameOffset is
            // relative to the packet's own output, and OutputPacketFrameCount is the packet's full
            // rescaled length.
            packetDestination[descriptors++] = active.Timing with
            {
                FirstFrameOffset = checked((int)(cursor - outputStartFrame)),
                FrameCount = fragmentFrames,
                PacketFrameOffset = active.EmittedFrames,
                FirstSampleTimestampNs = firstTimestamp,
                OutputPacketFrameCount = checked(
                    (int)(active.OutputEndFrame - active.OutputStartFrame))
            };
            active.EmittedFrames = checked(active.EmittedFrames + fragmentFrames);
            cursor = fragmentEnd;
            // A packet is retired only once all its output frames are emitted, so a partly emitted
            // packet stays active for the next call.
            if (cursor == active.OutputEndFrame) _readIndex = checked(_readIndex + 1);
        }

        return descriptors;
    }

    internal void AssertDrained()
    {
        SkipZeroLengthEntries();
        if (_readIndex != _writeIndex)
        {
            ref Entry active = ref _entries[_readIndex % _entries.Length];
            throw new InvalidOperationException(
                $"Resampler stopped with packet {active.Timing.PacketSequence} metadata still awaiting output PCM.");
        }
    }

    /// <summary>
    /// Adds half the input rate before integer division to round to the nearest frame; 100 frames
    /// from 48 kHz to 44.1 kHz is 91.875, which becomes 92.
    /// </summary>
    private long RescaleInputFrame(long inputFrame)
    {
        // libswresample uses round-half-away-from-zero for positive in_ts.
        return checked((inputFrame * _outputSampleRate) + (_inputSampleRate / 2)) / _inputSampleRate;
    }

    /// <summary>
    /// A short packet can rescale to equal start and end frames, and such an entry would never
    /// receive output, so it is stepped over here.
    /// </summary>
    private void SkipZeroLengthEntries()
    {
        while (_readIndex < _writeIndex)
        {
            ref Entry active = ref _entries[_readIndex % _entries.Length];
            if (active.OutputStartFrame != active.OutputEndFrame) return;
            _readIndex = checked(_readIndex + 1);
        }
    }

    /// <summary>
    /// Held in the array and changed through ref locals, so updates to EmittedFrames persist in the
    /// ring slot.
    /// </summary>
    private struct Entry(AudioPacketTiming timing, long outputStartFrame, long outputEndFrame)
    {
        internal AudioPacketTiming Timing = timing;
        internal long OutputStartFrame = outputStartFrame;
        internal long OutputEndFrame = outputEndFrame;
        internal int EmittedFrames;
    }
}
