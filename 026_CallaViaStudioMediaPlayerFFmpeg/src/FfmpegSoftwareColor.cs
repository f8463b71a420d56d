/*
 * Converts HDR video colour to SDR in software. SoftwareHdrToneMap does the per-pixel math: it
 * decodes PQ or HLG to nits, compresses highlights toward a 300-nit target on a PQ-space spline,
 * maps BT.2020 primaries to BT.709 and applies a 1/2.4 power. FfmpegSoftwareHdrConverter holds an
 * FFmpeg scaler context, a frame and plane-pointer and stride arrays, turns floats into bytes with
 * Quantize, and frees its native objects in Dispose.
 */
using System.Numerics;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed unsafe class FfmpegSoftwareHdrConverter : IDisposable
{
    private SwsContext* _context;
    private AVFrame* _pixels;
    private ConversionKey _key;
    private SoftwareHdrToneMap _toneMap = null!;
    private bool _reportedMissingPeak;
    /// <summary>
    /// Eight source slots match the eight data pointers an AVFrame carries; the destination side
    /// has four.
    /// </summary>
    private readonly byte*[] _sourceData = new byte*[8];
    private readonly int[] _sourceStrides = new int[8];
    private readonly byte*[] _destinationData = new byte*[4];
    private readonly int[] _destinationStrides = new int[4];

    /// <summary>
    /// Record struct equality compares every field, so keys are equal only when size, format,
    /// range, chroma location, destination size and alpha all match.
    /// </summary>
    private readonly record struct ConversionKey(
        int Width,
        int Height,
        AVPixelFormat Format,
        AVColorRange Range,
        AVChromaLocation Chroma,
        int DestinationWidth,
        int DestinationHeight,
        bool Alpha);

    internal FfmpegSoftwareHdrConverter()
    {
    }

    private static void SetOption(SwsContext* context, string name, long value)
    {
        if (ffmpeg.av_opt_set_int(context, name, value, 0) < 0)
            throw new SoftwareVideoConversionException(
                SoftwareVideoRejectionReason.NativeConversionFailed,
                $"Cannot set HDR scaler option {name}.");
    }

    /// <summary>
    /// Scales, rounds, then clamps: 0.5 gives 127.5, which rounds to even 128; 1.2 gives 306 and
    /// clamps to 255; negatives become 0.
    /// </summary>
    private static byte Quantize(float value) =>
        (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    public void Dispose()
    {
        ffmpeg.sws_freeContext(_context);
        _context = null;

        // Copied to a local because av_frame_free needs a pointer's address, and nulled first so a
        // second Dispose passes null, which both FFmpeg free functions ignore.
        AVFrame* pixels = _pixels;
        _pixels = null;
        ffmpeg.av_frame_free(&pixels);
    }
}

internal sealed class SoftwareHdrToneMap
{
    internal const float HlgReferenceDisplayPeakNits = 1000f;
    /// <summary>
    /// SMPTE ST 2084 (PQ) curve constants shared by EncodePq and DecodePq.
    /// </summary>
    private const float M1 = 2610f / 16384f;
    private const float M2 = 2523f / 32f;
    private const float C1 = 3424f / 4096f;
    private const float C2 = 2413f / 128f;
    private const float C3 = 2392f / 128f;
    private readonly float _inputPeakPq;
    private readonly float _outputPeakPq;
    private readonly float _hlgExponent;

    internal float MappingPeakNits { get; }

    internal bool IsHlg { get; }

    private SoftwareHdrToneMap(float mappingPeakNits, bool isHlg)
    {
        // Only peaks in (0, 10000] nits are accepted; NaN, infinities, zero and negatives throw,
        // including metadata peaks passed through CreatePq.
        if (!float.IsFinite(mappingPeakNits) || mappingPeakNits <= 0f || mappingPeakNits > 10_000f)
            throw new ArgumentOutOfRangeException(nameof(mappingPeakNits));
        MappingPeakNits = mappingPeakNits;
        IsHlg = isHlg;
        _inputPeakPq = EncodePq(mappingPeakNits);
        _outputPeakPq = EncodePq(300f);
        // At the 1000-nit reference peak Log10(1) is 0, so the exponent is 0.2.
        _hlgExponent = 0.2f + .42f * MathF.Log10(mappingPeakNits / HlgReferenceDisplayPeakNits);
    }

    internal static SoftwareHdrToneMap CreatePq(float metadataPeakNits) =>
        new(metadataPeakNits, false);

    internal static SoftwareHdrToneMap CreateHlgReferenceDisplay() =>
        new(HlgReferenceDisplayPeakNits, true);

    internal Vector3 Convert(Vector3 encoded)
    {
        encoded = Vector3.Clamp(encoded, Vector3.Zero, Vector3.One);
        Vector3 linear;
        if (IsHlg)
        {
            linear = new(
                DecodeHlg(encoded.X),
                DecodeHlg(encoded.Y),
                DecodeHlg(encoded.Z));
            float signalLevel = Vector3.Dot(linear, new(.2627f, .678f, .0593f));
            if (signalLevel <= 0f)
                return Vector3.Zero;
            linear *= MathF.Pow(signalLevel, _hlgExponent) * MappingPeakNits;
        }
        else
            linear = new(
                DecodePq(encoded.X),
                DecodePq(encoded.Y),
                DecodePq(encoded.Z));

        // Division by 300 puts 300 nits at 1.0; compression runs only above it, so a PQ peak at or
        // below 300 is not compressed.
        float sdrWhite = 300f;
        if (MappingPeakNits > sdrWhite)
        {
            float max = MathF.Max(linear.X, MathF.Max(linear.Y, linear.Z));
            float maxPq = Math.Clamp(EncodePq(max) / _inputPeakPq, 0f, 1f);
            float ratio = _outputPeakPq / _inputPeakPq;
            // Below the knee the PQ value is left unchanged.
            float knee = 1.5f * ratio - .5f;
            if (maxPq > knee)
            {
                // Hermite spline: at t = 0 it returns knee with slope 1, joining the untouched
                // range smoothly; at t = 1 it returns ratio, so the input peak lands on the
                // 300-nit output.
                float t = (maxPq - knee) / (1f - knee);
                float t2 = t * t;
                float t3 = t2 * t;
                maxPq = (2f * t3 - 3f * t2 + 1f) * knee +
                    (t3 - 2f * t2 + t) * (1f - knee) +
                    (-2f * t3 + 3f * t2) * ratio;
            }
            // One factor scales all channels, keeping their ratios; a constant floor on the
            // divisor avoids dividing by zero.
            linear *= DecodePq(maxPq * _inputPeakPq) / MathF.Max(.610352f, max);
        }
        linear /= sdrWhite;
        Vector3 rec709 = new(
            Vector3.Dot(linear, new(1.6604910f, -.5876411f, -.07284986f)),
            Vector3.Dot(linear, new(-.12455048f, 1.1328999f, -.008349422f)),
            Vector3.Dot(linear, new(-.018150764f, -.1005789f, 1.1187297f)));
        rec709 = Vector3.Clamp(rec709, Vector3.Zero, Vector3.One);
        return new(
            MathF.Pow(rec709.X, 1f / 2.4f),
            MathF.Pow(rec709.Y, 1f / 2.4f),
            MathF.Pow(rec709.Z, 1f / 2.4f));
    }

    private static float DecodePq(float code)
    {
        // Codes whose power falls below C1 decode to 0 nits instead of NaN.
        float power = MathF.Pow(code, 1f / M2);
        return 10_000f * MathF.Pow(
            MathF.Max(power - C1, 0f) / (C2 - C3 * power),
            1f / M1);
    }

    private static float EncodePq(float nits)
    {
        float scaled = MathF.Pow(Math.Clamp(nits / 10_000f, 0f, 1f), M1);
        return MathF.Pow((C1 + C2 * scaled) / (1f + C3 * scaled), M2);
    }

    private static float DecodeHlg(float value)
    {
        const float a = .17883277f;
        const float b = .28466892f;
        const float c = .5599107f;
        // BT.2100 HLG inverse: square law up to 0.5 (giving 1/12), exponential above, reaching 1
        // at input 1.
        return value <= .5f
            ? value * value / 3f
            : (MathF.Exp((value - c) / a) + b) / 12f;
    }
}
