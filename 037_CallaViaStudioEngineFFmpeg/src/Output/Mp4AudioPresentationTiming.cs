/*
 * Normalises packet timestamps while remuxing into MP4 so each stream follows a gapless sample or
 * frame lattice. Each timing class keeps state for one stream and must receive its packets in
 * order through TryApply, which checks a packet against the position predicted from earlier
 * packets, rewrites pts, dts and duration in place, and returns false when the packet does not
 * fit. RemuxClock supplies the exact half-tick comparison and a timescale combiner, and
 * RecordingCodecTagPolicy picks an HEVC codec tag.
 */
using System.Buffers.Binary;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal sealed class Mp4AudioPresentationTiming
{
    /// <summary>
    /// Position of the next packet in 1/sample_rate units; null until a first packet is accepted.
    /// </summary>
    private long? _nextSample;
    /// <summary>
    /// Set once a packet carries an end trim; every later packet is refused.
    /// </summary>
    private bool _ended;

    /// <summary>
    /// Samples between the priming start and where the first packet actually sat, removed from the
    /// rewritten timestamps; zero when within one step.
    /// </summary>
    internal long DelaySamples { get; private set; }

    internal unsafe bool TryApply(AVPacket* packet, AVStream* input, AVStream* output)
    {
        int sampleRate = (*input->codecpar).sample_rate;
        if ((*packet).size <= 0 || (*packet).data == null ||
            (input->codecpar->codec_id == AVCodecID.AV_CODEC_ID_ALAC &&
             (input->codecpar->extradata == null || input->codecpar->extradata_size < 36)))
            return false;
        // ALAC frames are counted from the packet bytes, other codecs by FFmpeg from the packet
        // size.
        int duration = input->codecpar->codec_id == AVCodecID.AV_CODEC_ID_ALAC
            ? GetAlacSampleCount(new ReadOnlySpan<byte>(input->codecpar->extradata, input->codecpar->extradata_size),
                new ReadOnlySpan<byte>((*packet).data, (*packet).size))
            : ffmpeg.av_get_audio_frame_duration2(input->codecpar, (*packet).size);
        if (sampleRate <= 0 || duration <= 0 || (*packet).pts == ffmpeg.AV_NOPTS_VALUE ||
            (*packet).pts != (*packet).dts || _ended)
            return false;
        uint discard = 0;
        bool discardSeen = false;
        if ((*packet).side_data_elems < 0 || ((*packet).side_data_elems > 0 && (*packet).side_data == null)) return false;
        for (int i = 0; i < (*packet).side_data_elems; ++i)
        {
            var side = (*packet).side_data[i];
            if (side.type != AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES) continue;
            if (discardSeen || side.data == null || side.size < 10) return false;
            discardSeen = true;
            // A nonzero front trim (bytes 0-3) is allowed only on the first packet and must equal
            // initial_padding; bytes 4-7, the end trim, go into discard.
            uint front = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(side.data, 4));
            if (front > 0) if (_nextSample.HasValue ||
                front != (ulong)input->codecpar->initial_padding) return false;
            discard = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(side.data + 4, 4));
        }
        // An end trim covering the whole frame would leave no samples.
        if (discard >= duration) return false;
        var codecTimeBase = new AVRational { num = 1, den = sampleRate };
        // The incoming pts is rescaled from the output stream's time base into samples; stepOne,
        // at least 1, is one input tick in samples rounded up and serves as the tolerance.
        long outputSample = ffmpeg.av_rescale_q((*packet).pts, (*output).time_base, codecTimeBase);
        long stepOne = Math.Max(1, ffmpeg.av_rescale_q_rnd(1, (*input).time_base,
            codecTimeBase, AVRounding.AV_ROUND_UP));
        // With priming the first packet is placed at -initial_padding; without it, at its own
        // position, which must not be negative.
        long current = _nextSample ?? (input->codecpar->initial_padding > 0 ? -input->codecpar->initial_padding : outputSample);
        if (!_nextSample.HasValue && input->codecpar->initial_padding > 0)
        {
            // E.g. initial_padding 1024 and a first pts of 47000 samples: current is -1024,
            // unbounded 48024, so DelaySamples is 48024 and later packets must sit near current +
            // 48024.
            long unbounded = checked(outputSample - current);
            if (unbounded < -stepOne) return false;
            DelaySamples = unbounded > stepOne ? unbounded : 0;
        }
        if (Math.Abs(checked(outputSample - current - DelaySamples)) > stepOne ||
            (!_nextSample.HasValue && input->codecpar->initial_padding == 0 && current < 0)) return false;
        (*packet).pts = (*packet).dts = ffmpeg.av_rescale_q(current, codecTimeBase, (*output).time_base);
        (*packet).duration = ffmpeg.av_rescale_q(duration - discard, codecTimeBase, (*output).time_base);
        _nextSample = checked(current + duration);
        _ended = discard != 0;
        return (*packet).duration > 0;
    }

    /// <summary>
    /// Returns the sample count of one ALAC packet, or 0 when it cannot be read. The frame length
    /// at offset 12 of the configuration is the default and upper bound; when bit 4 of the third
    /// packet byte is set, an explicit count runs from that byte's lowest bit through the next four
    /// bytes.
    /// </summary>
    internal static int GetAlacSampleCount(ReadOnlySpan<byte> configuration, ReadOnlySpan<byte> packet)
    {
        if (configuration.Length < 36 || packet.Length < 3 || ((packet[0] >> 5) is 2 or > 3)) return 0;
        uint configured = BinaryPrimitives.ReadUInt32BigEndian(configuration[12..]);
        if (configured > 16_777_216 || configured == 0) return 0;
        uint count = configured;
        if ((packet[2] & 0b0001_0000) != 0)
        {
            if (packet.Length < 7) return 0;
            count = ((packet[2] & 1u) << 31) | (BinaryPrimitives.ReadUInt32BigEndian(packet[3..]) >> 1);
        }
        return count is > 0 and <= int.MaxValue && count <= configured ? (int)count : 0;
    }
}

/// <summary>
/// Accepts audio only when the output time base is exactly 1/sample_rate, so one tick is one
/// sample, and snaps pts and dts to a counter starting at -initial_padding; e.g. padding 312 with
/// 960-sample frames gives -312, 648, 1608. The front trim must equal the padding on the first
/// packet and be 0 afterwards; a nonzero end trim ends the stream.
/// </summary>
internal sealed class Mp4ExactAudioTiming
{
    private long? _nextSample;
    private bool _ended;

    internal unsafe bool TryApply(AVPacket* packet, AVStream* input, AVStream* output)
    {
        int sampleRate = (*input->codecpar).sample_rate;
        int duration = ffmpeg.av_get_audio_frame_duration2(input->codecpar, (*packet).size);
        if (_ended || (*packet).data == null || (*packet).size <= 0 || duration <= 0 || sampleRate <= 0 ||
            input->codecpar->initial_padding < 0 ||
            (*packet).pts != (*packet).dts || output->time_base.num != 1 ||
            output->time_base.den != sampleRate) return false;
        long expected = _nextSample ?? -(long)input->codecpar->initial_padding;
        // +/-(1 / (2 * sample_rate)) seconds compensates only for independent
        // rounding of the same sample lattice into integer container ticks.
        if (!RemuxClock.WithinHalfTicks((*packet).pts, (*input).time_base,
                expected, (*output).time_base) ||
            !RemuxClock.WithinHalfTicks((*packet).dts, (*input).time_base,
                expected, (*output).time_base) ||
            (*packet).duration < 0 ||
            ((*packet).duration > 0 && !RemuxClock.WithinHalfTicks((*packet).duration,
                (*input).time_base, duration, (*output).time_base))) return false;
        uint discard = 0, repeat = 0;
        bool discardSeen = false;
        if ((*packet).side_data_elems < 0 || ((*packet).side_data_elems > 0 && (*packet).side_data == null)) return false;
        for (int i = 0; i < (*packet).side_data_elems; ++i)
        {
            var side = (*packet).side_data[i];
            if (side.type != AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES) continue;
            if (discardSeen || side.data == null || side.size < 10) return false;
            discardSeen = true;
            // FFmpeg Opus get_packet() stores front at bytes 0-3, tail at 4-7.
            ReadOnlySpan<byte> bytes = new(side.data, 10);
            discard = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            repeat = BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]);
        }
        // Both trims together may not exceed the frame, and the end trim alone must leave at least
        // one sample.
        if (discard > duration || repeat >= duration ||
            discard + repeat > (ulong)duration || (_nextSample.HasValue ? 0u :
                (uint)input->codecpar->initial_padding) != discard) return false;
        long next;
        try { next = checked(expected + duration); }
        catch (OverflowException) { return false; }
        (*packet).pts = (*packet).dts = expected;
        (*packet).duration = duration;
        _nextSample = next;
        _ended = repeat != 0;
        return true;
    }
}

/// <summary>
/// Requires a constant frame duration that is a whole number of output ticks, e.g. 30000/1001 fps
/// in a 1/30000 time base gives 1001; a remainder refuses the packet. The first packet keeps its
/// rescaled position, and each later one must fall within half a tick of the previous plus one
/// duration and is snapped to it.
/// </summary>
internal sealed class Mp4ExactVideoTiming
{
    private long? _nextTimestamp;

    internal unsafe bool TryApply(AVPacket* packet, AVStream* input, AVStream* output)
    {
        AVRational rate = output->avg_frame_rate;
        if (input->codecpar->video_delay != 0 || (*packet).pts != (*packet).dts ||
            rate.num <= 0 || rate.den <= 0 ||
            output->time_base.num <= 0 || output->time_base.den <= 0) return false;
        long resolution = (long)rate.den * output->time_base.den;
        long numerator = (long)rate.num * output->time_base.num;
        if (resolution % numerator != 0) return false;
        long duration = resolution / numerator;
        if (duration <= 0) return false;
        long expected = _nextTimestamp ?? ffmpeg.av_rescale_q((*packet).pts,
            input->time_base, output->time_base);
        if (!RemuxClock.WithinHalfTicks((*packet).pts, (*input).time_base,
                expected, (*output).time_base) ||
            !RemuxClock.WithinHalfTicks((*packet).dts, (*input).time_base,
                expected, (*output).time_base) ||
            (*packet).duration < 0 ||
            ((*packet).duration > 0 && !RemuxClock.WithinHalfTicks((*packet).duration,
                (*input).time_base, duration, (*output).time_base))) return false;
        long next;
        try { next = checked(expected + duration); }
        catch (OverflowException) { return false; }
        (*packet).pts = (*packet).dts = expected;
        (*packet).duration = duration;
        _nextTimestamp = next;
        return true;
    }
}

internal static class RecordingCodecTagPolicy
{
    /// <summary>
    /// Returns the fixed HEVC tag only when the output format's tag table maps it back to HEVC; 0
    /// leaves the choice to the muxer.
    /// </summary>
    internal static unsafe uint Select(AVOutputFormat* outputFormat, AVCodecID codecId)
    {
        if (outputFormat == null) throw new ArgumentNullException(nameof(outputFormat));
        const uint hevcTag = 0x31637668u;
        return codecId == AVCodecID.AV_CODEC_ID_HEVC &&
               (*outputFormat).codec_tag != null &&
               ffmpeg.av_codec_get_id((*outputFormat).codec_tag, hevcTag) == AVCodecID.AV_CODEC_ID_HEVC
            ? hevcTag
            : 0u;
    }
}

internal static class RemuxClock
{
    /// <summary>
    /// Tests whether source and target lie within half a tick of each base of each other:
    /// multiplying by both denominators turns |s·sb − t·tb| ≤ (sb + tb)/2 into exact Int128
    /// integers. E.g. 1875 at 1/90000 and 1000 at 1/48000 are both 1/48 s and match; overflow or an
    /// unset timestamp gives false.
    /// </summary>
    internal static bool WithinHalfTicks(long source, AVRational sourceBase,
        long target, AVRational targetBase)
    {
        if (source == ffmpeg.AV_NOPTS_VALUE || target == ffmpeg.AV_NOPTS_VALUE ||
            sourceBase.num <= 0 || sourceBase.den <= 0 ||
            targetBase.num <= 0 || targetBase.den <= 0) return false;
        try
        {
            Int128 sourceScale = checked((Int128)sourceBase.num * targetBase.den);
            Int128 targetScale = checked((Int128)targetBase.num * sourceBase.den);
            return checked(Int128.Abs((Int128)source * sourceScale -
                (Int128)target * targetScale) * 2 <= sourceScale + targetScale);
        }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Returns the least common multiple through Euclid's gcd, e.g. 90000 and 44100 have gcd 900,
    /// giving 100 × 44100 = 4410000; false when a rate is not positive or the result exceeds
    /// int.MaxValue.
    /// </summary>
    internal static bool TryCombineTimescale(int current, int sampleRate, out int result)
    {
        result = 0;
        if (current <= 0 || sampleRate <= 0) return false;
        int left = current, right = sampleRate;
        while (right != 0) (left, right) = (right, left % right);
        long value = (long)(current / left) * sampleRate;
        if (value > int.MaxValue) return false;
        result = (int)value;
        return true;
    }
}
