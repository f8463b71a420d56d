/*
 * Measures programme loudness and peaks from interleaved float audio. AddFrames cuts the input at
 * 10 ms sub-step boundaries. For each chunk it updates the per-channel sample peaks, passes the
 * chunk to the true-peak interpolator when there is one, and K-weights and sums it into the
 * current sub-step energy. CompleteSubStep moves that energy into a 300-slot ring and updates the
 * momentary and short-term maxima. On each 100 ms step it also bins block energies into fixed 0.01
 * LU histograms. The loudness properties recompute integrated level, threshold and range from
 * those histograms on every access, and Read bundles everything into a LoudnessReading.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Output;

/// <summary>ITU-R BS.1770 / EBU R128 loudness meter.</summary>
/// <remarks>
/// Integrated loudness and loudness range are gated from 100 ms steps made of
/// 10 ms sub-steps, with 75% overlap between momentary blocks. Momentary and
/// short-term maxima are retained for diagnostics but are not the programme level.
/// True peak uses a 49-tap polyphase interpolator below 192 kHz.
/// </remarks>
public sealed partial class LoudnessMeter
{
    /// <summary>
    /// Lower edge of both histograms: block energies below this level are never counted, and that
    /// is what applies the absolute gate.
    /// </summary>
    public const double AbsoluteGateLufs = -70.0;

    private const double RelativeGateLu = -10.0;
    private const double LoudnessRangeGateLu = -20.0;
    /// <summary>
    /// Loudness = 10·log10(energy) − 0.691; the histogram tables use the inverse of this.
    /// </summary>
    private const double LoudnessOffsetDb = -0.691;
    private const int MaxChannels = 64;
    private const int MinSampleRate = 16;
    private const int MaxSampleRate = 2_822_400;
    private const int StepsPerMomentary = 4;
    private const int StepsPerShortTerm = 30;
    private const int StepsBetweenRangeBlocks = 10;  // 1 s / 100 ms.
    private const int SubStepsPerStep = 10;
    private const int SubStepsPerMomentary = StepsPerMomentary * SubStepsPerStep;
    private const int SubStepsPerShortTerm = StepsPerShortTerm * SubStepsPerStep;
    private const int HistogramBinsPerLu = 100;
    private const int HistogramRangeLu = 100;
    /// <summary>
    /// 10,000 bins of 0.01 LU spanning −70 to +30 LUFS, so gated results are quantised to bin
    /// centres.
    /// </summary>
    private const int HistogramBins = HistogramRangeLu * HistogramBinsPerLu;
    private const double SurroundWeight = 1.41;      // +1.5 dB, ITU-R BS.1770-5.
    /// <summary>
    /// Smallest positive normal double; filter states below it are flushed to zero.
    /// </summary>
    private const double SmallestNormal = 2.2250738585072014E-308;
    private const int InterpolatorTaps = 49;

    /// <summary>
    /// Energy at each bin centre, used both to total histogram contents and as the level reported
    /// for range percentiles.
    /// </summary>
    private static readonly double[] s_histogramEnergies = CreateHistogramEnergies();
    /// <summary>
    /// 10,001 edges as energies; edge i is the lower bound of bin i and edge 10,000 is the top of
    /// the last bin.
    /// </summary>
    private static readonly double[] s_histogramBoundaries = CreateHistogramBoundaries();
    /// <summary>
    /// 10^(−10/10) = 0.1, so scaling a mean energy by it lowers its level by 10 LU; the range
    /// factor is 0.01, which is −20 LU.
    /// </summary>
    private static readonly double s_relativeGateFactor = Math.Pow(10.0, RelativeGateLu / 10.0);
    private static readonly double s_loudnessRangeGateFactor = Math.Pow(10.0, LoudnessRangeGateLu / 10.0);

    private readonly int _channels;
    private readonly int _framesPerStep;
    private readonly double[] _channelWeights;
    /// <summary>
    /// Five slots per channel at offset channel × 5; the filter reads and writes slots 1 to 4 only.
    /// </summary>
    private readonly double[] _filterState;
    /// <summary>
    /// Linear per-channel peaks written by the interpolator; they stay zero when there is no
    /// interpolator.
    /// </summary>
    private readonly double[] _truePeaks;
    private readonly double[] _samplePeaks;
    private readonly TruePeakInterpolator? _interpolator;

    private readonly double[] _b = new double[5];
    private readonly double[] _a = new double[5];
    /// <summary>
    /// Frame count of each of the ten sub-steps in a step; together they add up to _framesPerStep.
    /// </summary>
    private readonly int[] _subStepFrames = new int[SubStepsPerStep];
    /// <summary>
    /// Ring of the last 300 sub-step energies (3 s). _subStepWriteIndex is the next slot to
    /// overwrite.
    /// </summary>
    private readonly double[] _subStepEnergies = new double[SubStepsPerShortTerm];
    /// <summary>
    /// Counts of momentary blocks per bin, fed once per 100 ms step.
    /// </summary>
    private readonly long[] _gatingHistogram = new long[HistogramBins];
    /// <summary>
    /// Counts of short-term blocks per bin, fed once per second.
    /// </summary>
    private readonly long[] _rangeHistogram = new long[HistogramBins];

    /// <summary>
    /// Weighted sum of squares for the sub-step in progress; it enters the ring only in
    /// CompleteSubStep.
    /// </summary>
    private double _currentSubStepEnergy;
    private int _currentSubStepFrames;
    private int _subStepWriteIndex;
    /// <summary>
    /// Total sub-steps finished; taken modulo 10, it selects the planned length of the current
    /// sub-step.
    /// </summary>
    private long _completedSubSteps;
    private long _completedSteps;
    private long _measuredFrames;
    private double _maxMomentaryEnergy;
    private double _maxShortTermEnergy;

    public LoudnessMeter(int sampleRate, int channels)
    {
        // Both limits are checked before any buffer is allocated.
        if (channels is < 1 or > MaxChannels)
        {
            throw new ArgumentOutOfRangeException(nameof(channels), channels, $"Channels must be 1..{MaxChannels}.");
        }

        if (sampleRate is < MinSampleRate or > MaxSampleRate)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, $"Sample rate must be {MinSampleRate}..{MaxSampleRate} Hz.");
        }

        SampleRate = sampleRate;
        _channels = channels;
        // Rounds the 100 ms step to whole frames: 48000 Hz gives (48000 + 5) / 10 = 4800 and 44100
        // Hz gives 4410.
        _framesPerStep = (sampleRate + SubStepsPerStep / 2) / SubStepsPerStep;
        for (var subStep = 0; subStep < SubStepsPerStep; subStep++)
        {
            // Integer boundaries spread the rounding remainder across sub-steps. At 22050 Hz the
            // 2205-frame step splits into 220, 221, 220, 221 and so on. At 16 Hz the step is 2
            // frames, and eight of the ten sub-steps are empty.
            _subStepFrames[subStep] =
                (int)((long)(subStep + 1) * _framesPerStep / SubStepsPerStep) -
                (int)((long)subStep * _framesPerStep / SubStepsPerStep);
        }

        _channelWeights = CreateChannelWeights(channels);
        _filterState = new double[channels * 5];
        _truePeaks = new double[channels];
        _samplePeaks = new double[channels];
        // Fills _b and _a with fourth-order K-weighting coefficients for this rate; the filter
        // never reads _a[0].
        InitializeKWeighting(sampleRate, _b, _a);
        if (sampleRate < 96_000)
        {
            // Interpolation factor: 4x below 96 kHz.
            _interpolator = new TruePeakInterpolator(InterpolatorTaps, 4, channels);
        }
        else if (sampleRate < 192_000)
        {
            // 2x for 96-191 kHz.
            _interpolator = new TruePeakInterpolator(InterpolatorTaps, 2, channels);
        }
        // 192+ kHz continuous waves are measured at their native sample crests.
    }

    public int SampleRate { get; }
    public int Channels => _channels;
    public long CompletedSteps => _completedSteps;
    /// <summary>
    /// Windows are summed from the ring on each access. Before 400 ms have been measured, missing
    /// sub-steps count as zero energy against the full window length.
    /// </summary>
    public double MomentaryLufs => EnergyToLoudnessOrSilence(MomentaryEnergy());
    public double ShortTermLufs => EnergyToLoudnessOrSilence(ShortTermEnergy());
    /// <summary>
    /// Maxima cover windows ending at every 10 ms sub-step, not only those ending on step
    /// boundaries.
    /// </summary>
    public double MaxMomentaryLufs => EnergyToLoudnessOrSilence(_maxMomentaryEnergy);
    public double MaxShortTermLufs => EnergyToLoudnessOrSilence(_maxShortTermEnergy);

    public double IntegratedLufs
    {
        get
        {
            // BS.1770 integrated loudness: absolute gate, then relative gate = ungated average - 10 LU.
            var absoluteSum = SumHistogram(_gatingHistogram, startIndex: 0, out var absoluteBlocks);
            // No momentary block has reached −70 LUFS yet.
            if (absoluteBlocks == 0)
            {
                return double.NegativeInfinity;
            }

            // The mean energy of all absolute-gated blocks, times 0.1, is the relative threshold.
            // Integration then averages bin-centre energies from the first bin whose centre
            // reaches that threshold; it does not average loudness values.
            var relativeGateIndex = FirstBinAtOrAbove(absoluteSum / absoluteBlocks * s_relativeGateFactor);
            var relativeSum = SumHistogram(_gatingHistogram, relativeGateIndex, out var relativeBlocks);
            return relativeBlocks == 0 ? double.NegativeInfinity : EnergyToLoudness(relativeSum / relativeBlocks);
        }
    }

    public double RelativeThresholdLufs
    {
        get
        {
            var absoluteSum = SumHistogram(_gatingHistogram, startIndex: 0, out var absoluteBlocks);
            // Reports the absolute gate, −70 LUFS, until at least one block has been gated.
            return absoluteBlocks == 0 ? AbsoluteGateLufs : EnergyToLoudness(absoluteSum / absoluteBlocks * s_relativeGateFactor);
        }
    }

    public double LoudnessRangeLu
    {
        get
        {
            // EBU Tech 3342 gates block energies at -20 dB below the ungated
            // average, then compares percentile levels: L_RA = L95 - L10.
            var absoluteSum = SumHistogram(_rangeHistogram, startIndex: 0, out var absoluteBlocks);
            if (absoluteBlocks == 0)
            {
                // Returns 0 before the first 3 s block, or while every block is below −70 LUFS.
                return 0.0;
            }

            var gateIndex = FirstBinAtOrAbove(s_loudnessRangeGateFactor * (absoluteSum / absoluteBlocks));
            SumHistogram(_rangeHistogram, gateIndex, out var gatedBlocks);
            if (gatedBlocks == 0)
            {
                return 0.0;
            }

            // EBU's empirical-CDF index, not interpolation across the whole block list.
            var tenthPercentileIndex = (long)((gatedBlocks - 1) * 0.10 + 0.5);
            var ninetyFifthPercentileIndex = (long)((gatedBlocks - 1) * 0.95 + 0.5);
            var cumulative = 0L;
            var binIndex = gateIndex;
            // Walks up the bins until the running count passes the position, so bin binIndex − 1
            // holds the block at that position. With one block per bin and position 1, the count
            // reaches 2 after two bins, so the second bin is chosen.
            for (; cumulative <= tenthPercentileIndex; binIndex++)
            {
                cumulative += _rangeHistogram[binIndex];
            }

            var lowEnergy = s_histogramEnergies[binIndex - 1];
            // Continues from the same bin and count, which works because the 95th-percentile
            // position is never below the 10th.
            for (; cumulative <= ninetyFifthPercentileIndex; binIndex++)
            {
                cumulative += _rangeHistogram[binIndex];
            }

            var highEnergy = s_histogramEnergies[binIndex - 1];
            // Both levels are bin centres, so the range is a whole multiple of 0.01 LU.
            return EnergyToLoudness(highEnergy) - EnergyToLoudness(lowEnergy);
        }
    }

    public double TruePeak
    {
        get
        {
            var crest = 0.0;
            for (var channel = 0; channel < _channels; channel++)
            {
                // Including sample peaks lets rates without an interpolator still report a peak.
                // The value is linear; Read converts it to dB.
                crest = Math.Max(crest, Math.Max(_truePeaks[channel], _samplePeaks[channel]));
            }

            return crest;
        }
    }

    /// <summary>Strongest absolute sample value across all channels.</summary>
    public double SamplePeak
    {
        get
        {
            var peak = 0.0;
            for (var channel = 0; channel < _channels; channel++)
            {
                peak = Math.Max(peak, _samplePeaks[channel]);
            }

            return peak;
        }
    }

    /// <summary>
    /// Each call rescans both histograms to get integrated level and range.
    /// </summary>
    public LoudnessReading Read()
    {
        return new LoudnessReading(
            MomentaryLufs,
            ShortTermLufs,
            IntegratedLufs,
            LoudnessRangeLu,
            ToDecibels(TruePeak),
            ToDecibels(SamplePeak),
            _measuredFrames / (double)SampleRate)
        {
            MaxMomentaryLufs = MaxMomentaryLufs,
            MaxShortTermLufs = MaxShortTermLufs,
        };
    }

    public static double ToDecibels(double linear)
    {
        // Zero or negative amplitude maps to −inf; for example, 0.5 gives about −6.02 dB.
        return linear > 0.0 ? 20.0 * Math.Log10(linear) : double.NegativeInfinity;
    }

    /// <summary>
    /// Returns the meter to its freshly constructed state. Weights, coefficients and sub-step
    /// lengths depend only on rate and channels, so they are kept.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_filterState);
        Array.Clear(_subStepEnergies);
        Array.Clear(_gatingHistogram);
        Array.Clear(_rangeHistogram);
        Array.Clear(_truePeaks);
        Array.Clear(_samplePeaks);
        _interpolator?.Reset();
        _currentSubStepEnergy = 0.0;
        _currentSubStepFrames = 0;
        _subStepWriteIndex = 0;
        _completedSubSteps = 0;
        _completedSteps = 0;
        _measuredFrames = 0;
        _maxMomentaryEnergy = 0.0;
        _maxShortTermEnergy = 0.0;
    }

    /// <summary>Measure finite interleaved float samples at the meter's native rate.</summary>
    public void AddFrames(ReadOnlySpan<float> interleaved)
    {
        // Partial frames are rejected before anything is measured, so the call fails without
        // changing any state.
        if (interleaved.Length % _channels != 0)
        {
            throw new ArgumentException($"Interleaved length {interleaved.Length} is not a multiple of {_channels} channels.", nameof(interleaved));
        }

        var frameCount = interleaved.Length / _channels;
        var frameOffset = 0;
        while (frameCount > 0)
        {
            // Frames still needed to finish the current sub-step. An empty sub-step gives 0 here
            // and completes at once without consuming input, but only while this call still has
            // frames left.
            var planned = _subStepFrames[_completedSubSteps % SubStepsPerStep] - _currentSubStepFrames;
            var chunk = Math.Min(planned, frameCount);
            // Each chunk lies inside a single sub-step, so no sub-step energy straddles a
            // boundary.
            var samples = interleaved.Slice(frameOffset * _channels, chunk * _channels);
            UpdateSamplePeaks(samples);
            _interpolator?.Process(samples, _truePeaks);
            FilterAndAccumulate(samples);
            _currentSubStepFrames += chunk;
            frameOffset += chunk;
            frameCount -= chunk;
            // A chunk shorter than planned means the input ran out; the partial sub-step resumes
            // on the next call.
            if (chunk == planned)
            {
                CompleteSubStep();
            }
        }
    }

    private void CompleteSubStep()
    {
        _measuredFrames += _currentSubStepFrames;
        // The ring is written before the windows are summed, so the sub-step that just finished is
        // included in them.
        _subStepEnergies[_subStepWriteIndex] = _currentSubStepEnergy;
        _subStepWriteIndex = (_subStepWriteIndex + 1) % SubStepsPerShortTerm;
        _currentSubStepEnergy = 0.0;
        _currentSubStepFrames = 0;
        _completedSubSteps++;
        var momentaryEnergy = MomentaryEnergy();
        var shortTermEnergy = ShortTermEnergy();
        if (momentaryEnergy > _maxMomentaryEnergy)
        {
            _maxMomentaryEnergy = momentaryEnergy;
        }

        if (shortTermEnergy > _maxShortTermEnergy)
        {
            _maxShortTermEnergy = shortTermEnergy;
        }

        // The histograms advance only on 100 ms step boundaries, that is, on every tenth sub-step.
        if (_completedSubSteps % SubStepsPerStep != 0)
        {
            return;
        }

        _completedSteps++;
        // A 400 ms momentary block exists from step 4 onward, and consecutive blocks overlap by
        // 300 ms. Energies below the −70 LUFS edge are dropped here, which applies the absolute
        // gate.
        if (_completedSteps >= StepsPerMomentary && momentaryEnergy >= s_histogramBoundaries[0])
        {
            _gatingHistogram[FindHistogramIndex(momentaryEnergy)]++;
        }

        // Short-term blocks are binned at steps 30, 40, 50 and so on, giving one 3 s block per
        // second.
        if (_completedSteps >= StepsPerShortTerm &&
            (_completedSteps - StepsPerShortTerm) % StepsBetweenRangeBlocks == 0 &&
            shortTermEnergy >= s_histogramBoundaries[0])
        {
            _rangeHistogram[FindHistogramIndex(shortTermEnergy)]++;
        }
    }

    /// <summary>
    /// Divides by the nominal frame count, 4 × _framesPerStep, to give the mean weighted square per
    /// frame.
    /// </summary>
    private double MomentaryEnergy() => SumLastSubSteps(SubStepsPerMomentary) / (StepsPerMomentary * _framesPerStep);

    private double ShortTermEnergy() => SumLastSubSteps(SubStepsPerShortTerm) / (StepsPerShortTerm * _framesPerStep);

    /// <summary>
    /// Walks backwards from the slot before the write index and wraps at 300, so count must not
    /// exceed 300.
    /// </summary>
    private double SumLastSubSteps(int count)
    {
        var sum = 0.0;
        var index = _subStepWriteIndex;
        for (var i = 0; i < count; i++)
        {
            index = index == 0 ? SubStepsPerShortTerm - 1 : index - 1;
            sum += _subStepEnergies[index];
        }

        return sum;
    }

    private void UpdateSamplePeaks(ReadOnlySpan<float> interleaved)
    {
        for (var channel = 0; channel < _channels; channel++)
        {
            var peak = _samplePeaks[channel];
            for (var i = channel; i < interleaved.Length; i += _channels)
            {
                // A NaN sample never compares greater, so it leaves the peak unchanged.
                var magnitude = Math.Abs((double)interleaved[i]);
                if (magnitude > peak)
                {
                    peak = magnitude;
                }
            }

            _samplePeaks[channel] = peak;
        }
    }

    private void FilterAndAccumulate(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        var chunkEnergy = _currentSubStepEnergy;
        for (var channel = 0; channel < _channels; channel++)
        {
            var weight = _channelWeights[channel];
            // Zero-weight channels are skipped entirely, and their filter state does not advance.
            if (weight == 0.0)
            {
                continue;
            }

            var offset = channel * 5;
            var state1 = _filterState[offset + 1];
            var state2 = _filterState[offset + 2];
            var state3 = _filterState[offset + 3];
            var state4 = _filterState[offset + 4];
            var channelEnergy = 0.0;
            for (var frame = 0; frame < frames; frame++)
            {
                var raw = interleaved[frame * _channels + channel];
                // Direct form II: state1 to state4 hold the previous four intermediate values, so
                // no separate input history is kept.
                var feedback = raw - _a[1] * state1 - _a[2] * state2 - _a[3] * state3 - _a[4] * state4;
                var filtered = _b[0] * feedback + _b[1] * state1 + _b[2] * state2 + _b[3] * state3 + _b[4] * state4;
                state4 = state3;
                state3 = state2;
                state2 = state1;
                state1 = feedback;
                channelEnergy += filtered * filtered;
            }

            // Flushes subnormal states to zero as the signal decays toward silence.
            _filterState[offset + 1] = Math.Abs(state1) < SmallestNormal ? 0.0 : state1;
            _filterState[offset + 2] = Math.Abs(state2) < SmallestNormal ? 0.0 : state2;
            _filterState[offset + 3] = Math.Abs(state3) < SmallestNormal ? 0.0 : state3;
            _filterState[offset + 4] = Math.Abs(state4) < SmallestNormal ? 0.0 : state4;

            // The weight scales energy, so the 1.41 surround weight raises that channel by about
            // 1.5 dB.
            chunkEnergy += channelEnergy * weight;
        }

        _currentSubStepEnergy = chunkEnergy;
    }

    private static double SumHistogram(long[] histogram, int startIndex, out long blocks)
    {
        var sum = 0.0;
        blocks = 0;
        for (var index = startIndex; index < HistogramBins; index++)
        {
            // Each count is weighted by its bin-centre energy, so the sum approximates the total
            // block energy.
            sum += histogram[index] * s_histogramEnergies[index];
            blocks += histogram[index];
        }

        return sum;
    }

    /// <summary>
    /// Binary search returning the largest i below 10,000 with energy ≥ edge i. Energies above +30
    /// LUFS land in the last bin, and callers check the lower edge first.
    /// </summary>
    private static int FindHistogramIndex(double energy)
    {
        var low = 0;
        var high = HistogramBins;
        while (high - low != 1)
        {
            var middle = (low + high) / 2;
            if (energy >= s_histogramBoundaries[middle])
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    private static int FirstBinAtOrAbove(double energy)
    {
        // A threshold below −70 LUFS includes every bin.
        if (energy < s_histogramBoundaries[0])
        {
            return 0;
        }

        var index = FindHistogramIndex(energy);
        // A threshold above the centre of its own bin skips that bin and starts at the next one.
        if (energy > s_histogramEnergies[index])
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Zero energy gives −inf because Log10(0) is −infinity.
    /// </summary>
    private static double EnergyToLoudness(double energy) => 10.0 * Math.Log10(energy) + LoudnessOffsetDb;

    private static double EnergyToLoudnessOrSilence(double energy) =>
        energy <= 0.0 ? double.NegativeInfinity : EnergyToLoudness(energy);

    private static double[] CreateHistogramEnergies()
    {
        var energies = new double[HistogramBins];
        for (var index = 0; index < HistogramBins; index++)
        {
            // Bin i covers −70 + i/100 up to −70 + (i + 1)/100 LUFS, and its centre sits 0.005 LU
            // above the lower edge; bin 0 is centred on −69.995 LUFS.
            var loudness = AbsoluteGateLufs + (index + 0.5) / HistogramBinsPerLu;
            // Inverts EnergyToLoudness: energy = 10^((L + 0.691) / 10).
            energies[index] = Math.Pow(10.0, (loudness - LoudnessOffsetDb) / 10.0);
        }

        return energies;
    }

    private static double[] CreateHistogramBoundaries()
    {
        var boundaries = new double[HistogramBins + 1];
        for (var boundary = 0; boundary <= HistogramBins; boundary++)
        {
            var loudness = AbsoluteGateLufs + boundary / (double)HistogramBinsPerLu;
            boundaries[boundary] = Math.Pow(10.0, (loudness - LoudnessOffsetDb) / 10.0);
        }

        return boundaries;
    }

    private static double[] CreateChannelWeights(int channels)
    {
        var weights = new double[channels];
        // Four channels: the first two at unit weight and the last two at the surround weight.
        if (channels == 4)
        {
            weights[0] = 1.0;
            weights[1] = 1.0;
            weights[2] = SurroundWeight;
            weights[3] = SurroundWeight;
            return weights;
        }

        if (channels == 5)
        {
            weights[0] = 1.0;
            weights[1] = 1.0;
            weights[2] = 1.0;
            weights[3] = SurroundWeight;
            weights[4] = SurroundWeight;
            return weights;
        }

        // Other channel counts give channels 0 to 2 unit weight, channels 4 and 5 the surround
        // weight, and the rest zero; six channels give 1, 1, 1, 0, 1.41, 1.41.
        for (var channel = 0; channel < channels; channel++)
        {
            weights[channel] = channel switch
            {
                0 or 1 or 2 => 1.0,
                4 or 5 => SurroundWeight,
                _ => 0.0,   // LFE and unallocated channels are omitted.
            };
        }

        return weights;
    }
}

/// <summary>Immutable snapshot of programme loudness and peak readings.</summary>
public readonly record struct LoudnessReading(
    double MomentaryLufs,
    double ShortTermLufs,
    double IntegratedLufs,
    double LoudnessRangeLu,
    double TruePeakDbtp,
    double SamplePeakDbfs,
    double MeasuredSeconds)
{
    /// <summary>
    /// Matches a meter that has measured nothing, with range and duration at 0.
    /// </summary>
    public static LoudnessReading None { get; } = new(
        double.NegativeInfinity,
        double.NegativeInfinity,
        double.NegativeInfinity,
        0.0,
        double.NegativeInfinity,
        double.NegativeInfinity,
        0.0);

    /// <summary>
    /// These sit outside the positional constructor, so Read sets them through an initializer.
    /// </summary>
    public double MaxMomentaryLufs { get; init; } = double.NegativeInfinity;
    public double MaxShortTermLufs { get; init; } = double.NegativeInfinity;

    public string DescribeProgramme()
    {
        // Invariant culture keeps the decimal separator fixed whatever the thread culture is.
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        return
            $"integrated {Format(IntegratedLufs)} LUFS, range {LoudnessRangeLu.ToString("F1", invariant)} LU, " +
            $"true peak {Format(TruePeakDbtp)} dBTP, sample peak {Format(SamplePeakDbfs)} dBFS, " +
            $"max momentary {Format(MaxMomentaryLufs)} LUFS, max short-term {Format(MaxShortTermLufs)} LUFS, " +
            $"measured {MeasuredSeconds.ToString("F1", invariant)} s";
    }

    /// <summary>
    /// Any non-finite value, silence included, is printed as -inf.
    /// </summary>
    private static string Format(double value) =>
        double.IsFinite(value) ? value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "-inf";
}
