/*
 * Builds a comparable key from a resolved video encoder descriptor. It first rejects any
 * descriptor that is incomplete, internally inconsistent or carries undefined enum values, then
 * rewrites it into one canonical form. Create is the only way in: ValidateDescriptor runs the
 * checks, handing the rate-control rules to ValidateRateControl and the surface colour rules to
 * OutputColorPlan. NormalizeRational then reduces frame rate and time base by their greatest
 * common divisor, and the backend name is trimmed. As a result, descriptors that differ only in
 * unreduced fractions or in backend whitespace end up with identical field values inside the key.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Identifies encoders that can safely share CPU frame copies. The descriptor is
/// the complete encoder session identity, so unknown fields fail closed.
/// </summary>
public readonly record struct EncoderShareKey
{
    /// <summary>
    /// Private, so every key passes through the validation and normalization in Create.
    /// </summary>
    private EncoderShareKey(ResolvedVideoEncoderDescriptor descriptor)
    {
        Descriptor = descriptor;
    }

    public ResolvedVideoEncoderDescriptor Descriptor { get; }

    public static EncoderShareKey Create(ResolvedVideoEncoderDescriptor descriptor)
    {
        // Runs on the raw descriptor before any normalization; a failure throws and no key is
        // produced.
        ValidateDescriptor(descriptor);

        // Both parts must be positive, and reducing them means 60000/1000 and 60/1 are stored as
        // the same 60/1.
        var (frameRateNumerator, frameRateDenominator) = NormalizeRational(
            descriptor.FrameRateNumerator,
            descriptor.FrameRateDenominator,
            nameof(descriptor.FrameRateNumerator),
            nameof(descriptor.FrameRateDenominator));
        var (timeBaseNumerator, timeBaseDenominator) = NormalizeRational(
            descriptor.TimeBaseNumerator,
            descriptor.TimeBaseDenominator,
            nameof(descriptor.TimeBaseNumerator),
            nameof(descriptor.TimeBaseDenominator));

        // The with copy replaces only the backend and the four rational fields; every other
        // descriptor field enters the key as given. Trim cannot meet null here because
        // ValidateDescriptor already rejected null or blank backends.
        var normalized = descriptor with
        {
            Backend = descriptor.Backend.Trim(),
            FrameRateNumerator = frameRateNumerator,
            FrameRateDenominator = frameRateDenominator,
            TimeBaseNumerator = timeBaseNumerator,
            TimeBaseDenominator = timeBaseDenominator,
        };

        return new EncoderShareKey(normalized);
    }

    private static void ValidateDescriptor(ResolvedVideoEncoderDescriptor descriptor)
    {
        // IsNullOrWhiteSpace also rejects null, which keeps the later Trim calls valid.
        if (string.IsNullOrWhiteSpace(descriptor.Backend))
        {
            throw new ArgumentException("Encoder backend must be fully resolved.", nameof(descriptor));
        }

        // Enum.IsDefined rejects integers cast to the enum that match no named member, so only
        // named values reach the key.
        if (!Enum.IsDefined(descriptor.InputMode))
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor), "Unknown encoder input mode.");
        }

        if (!Enum.IsDefined(descriptor.Codec))
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor), "Unknown video codec.");
        }

        if (!Enum.IsDefined(descriptor.ScaleFilter))
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor), "Unknown output scale filter.");
        }

        if (!Enum.IsDefined(descriptor.PtsDomain))
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor), "Unknown encoder PTS domain.");
        }

        if (!Enum.IsDefined(descriptor.RateControl))
        {
            throw new ArgumentOutOfRangeException(nameof(descriptor), "Unknown rate-control mode.");
        }

        if (descriptor.Width <= 0 || descriptor.Height <= 0)
        {
            throw new ArgumentException("Encoder dimensions must be positive.", nameof(descriptor));
        }

        // Each dimension is tested with & 1 and must be even, matching the 4:2:0 rule in the
        // message; for example 1920x1081 fails here.
        if ((descriptor.Width & 1) != 0 || (descriptor.Height & 1) != 0)
        {
            throw new ArgumentException("4:2:0 encoder dimensions must be even.", nameof(descriptor));
        }

        if (!descriptor.Surface.IsSpecified)
        {
            throw new ArgumentException("Encoder sharing requires a fully specified video surface.", nameof(descriptor));
        }

        if (!descriptor.Surface.IsYuv)
        {
            throw new ArgumentException("The encoder input surface must be YUV.", nameof(descriptor));
        }

        // Together with the next check: CPU NV12 input must carry a zero adapter LUID and every
        // other input mode a nonzero one.
        if (descriptor.InputMode == EncoderInputMode.CpuNv12 && descriptor.AdapterLuid != 0)
        {
            throw new ArgumentException("CPU encoder input cannot declare a GPU adapter LUID.", nameof(descriptor));
        }

        if (descriptor.InputMode != EncoderInputMode.CpuNv12 && descriptor.AdapterLuid == 0)
        {
            throw new ArgumentException("GPU encoder input requires the owning adapter LUID.", nameof(descriptor));
        }

        // Receives the HDR10 policy even when it is null, so the surface is checked against the
        // actual output policy.
        OutputColorPlan.ValidateEncoderSurface(
            descriptor.Surface,
            descriptor.Hdr10Output);
        // With an HDR10 policy, the codec field, the profile string and the codec derived from the
        // trimmed backend name must all agree on HEVC Main10, and the static metadata must equal
        // the policy's metadata. Without a policy, no static metadata may be present.
        if (descriptor.Hdr10Output is not null)
        {
            if (descriptor.Codec != VideoCodec.Hevc
                || descriptor.Profile != "main10"
                || HardwareEncoderChoiceMap.CodecFromEncoderName(descriptor.Backend.Trim()) != VideoCodec.Hevc)
            {
                throw new ArgumentException(
                    "HDR10 encoder identity requires HEVC Main10.",
                    nameof(descriptor));
            }

            if (descriptor.HdrStaticMetadata != descriptor.Hdr10Output.Metadata)
            {
                throw new ArgumentException(
                    "Encoder static metadata must match the HDR10 output policy.",
                    nameof(descriptor));
            }
        }
        else if (descriptor.HdrStaticMetadata is not null)
        {
            throw new ArgumentException(
                "HDR static metadata requires an explicit HDR10 output policy.",
                nameof(descriptor));
        }

        ValidateRateControl(descriptor);

        if (descriptor.GopFrames < 0)
        {
            throw new ArgumentException("GOP frame count cannot be negative.", nameof(descriptor));
        }

        if (descriptor.MaxBFrames < 0)
        {
            throw new ArgumentException("B-frame count cannot be negative.", nameof(descriptor));
        }

        // Only null fails for profile, preset and options; an empty value passes.
        if (descriptor.Profile is null)
        {
            throw new ArgumentException("Encoder profile must be explicitly resolved.", nameof(descriptor));
        }

        if (descriptor.Preset is null)
        {
            throw new ArgumentException("Encoder preset must be explicitly resolved.", nameof(descriptor));
        }

        if (descriptor.EncoderOptions is null)
        {
            throw new ArgumentException("Encoder options must be explicitly resolved.", nameof(descriptor));
        }
    }

    /// <summary>
    /// Bitrate and quality exclude each other: CBR and VBR need BitrateKbps above 0 with Quality 0,
    /// while CQP needs BitrateKbps 0 with Quality at least 0, so CQP with quality 0 is accepted.
    /// Any other mode throws.
    /// </summary>
    private static void ValidateRateControl(ResolvedVideoEncoderDescriptor descriptor)
    {
        switch (descriptor.RateControl)
        {
            case StreamingRateControl.CBR:
            case StreamingRateControl.VBR:
                if (descriptor.BitrateKbps <= 0 || descriptor.Quality != 0)
                {
                    throw new ArgumentException("CBR and VBR require a positive bitrate and zero quality.", nameof(descriptor));
                }
                break;
            case StreamingRateControl.CQP:
                if (descriptor.BitrateKbps != 0 || descriptor.Quality < 0)
                {
                    throw new ArgumentException("CQP requires zero bitrate and non-negative quality.", nameof(descriptor));
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(descriptor), descriptor.RateControl, "Unknown rate-control mode.");
        }
    }

    /// <summary>
    /// Requiring both parts to be positive also guarantees a nonzero divisor below. The exception
    /// carries the property name, such as FrameRateNumerator, as its parameter name.
    /// </summary>
    private static (int Numerator, int Denominator) NormalizeRational(
        int numerator,
        int denominator,
        string numeratorName,
        string denominatorName)
    {
        if (numerator <= 0)
        {
            throw new ArgumentException("Rational numerator must be positive.", numeratorName);
        }

        if (denominator <= 0)
        {
            throw new ArgumentException("Rational denominator must be positive.", denominatorName);
        }

        var divisor = GreatestCommonDivisor(numerator, denominator);
        return (numerator / divisor, denominator / divisor);
    }

    /// <summary>
    /// Euclid's algorithm: for 48 and 18 the pairs run (18,12), (12,6), (6,0), returning 6.
    /// Positive inputs give a result of at least 1.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        while (right != 0)
        {
            (left, right) = (right, left % right);
        }

        return left;
    }
}
