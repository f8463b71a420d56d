namespace CallaVia.Studio.Domain.Input;

/// <summary>Stateful one-failure significance rule for five on-screen calibration target samples.</summary>
public sealed class TouchCalibrationVerificationSampler
{
    private readonly List<CalibrationPoint> _retrySamples = [];
    private bool _awaitingRetry;

    /// <summary>True after one target failed and verification waits for exactly three replacements.</summary>
    public bool HasPendingSamples => _awaitingRetry;

    /// <summary>Evaluate one valid target touch, retaining its retry state until a decision or reset.</summary>
    public CalibrationVerificationSampleResult Add(ICalibrationTransform transform,
        CalibrationPoint expected, CalibrationPoint sample)
    {
        ArgumentNullException.ThrowIfNull(transform);
        double error = TouchCalibrationVerification.CalculateError(transform, expected, sample);
        // A failed touch starts a retry round. While samples are pending, every touch is added to
        // the round, even one that would pass on its own.
        if (!_awaitingRetry && error <= TouchCalibrationVerification.MaximumAcceptedErrorDip)
            return new CalibrationVerificationSampleResult(CalibrationVerificationSampleStatus.Accepted,
                sample, error);

        // The failing first touch only starts the round; three replacement touches follow.
        if (!_awaitingRetry)
        {
            _awaitingRetry = true;
            return new CalibrationVerificationSampleResult(CalibrationVerificationSampleStatus.AwaitingRetry,
                default, error);
        }
        _retrySamples.Add(sample);
        if (_retrySamples.Count < TouchCalibrationVerification.RetrySampleCount)
            return new CalibrationVerificationSampleResult(CalibrationVerificationSampleStatus.AwaitingRetry,
                default, error);

        var representative = TouchCalibrationVerification.MedianOfThree(_retrySamples);
        // Cleared before the final decision so the next target starts fresh, whether accepted or
        // rejected.
        _retrySamples.Clear();
        _awaitingRetry = false;
        error = TouchCalibrationVerification.CalculateError(transform, expected, representative);
        var status = error <= TouchCalibrationVerification.MaximumAcceptedErrorDip
            ? CalibrationVerificationSampleStatus.Accepted
            : CalibrationVerificationSampleStatus.Rejected;
        return new CalibrationVerificationSampleResult(status, representative, error);
    }

    /// <summary>Discard retry samples when the dialog abandons or restarts the measurement.</summary>
    public void Reset()
    {
        _retrySamples.Clear();
        _awaitingRetry = false;
    }
}

/// <summary>Whether a pending verification sample remains active, completed, or failed.</summary>
public enum CalibrationVerificationSampleStatus
{
    /// <summary>The measured target satisfies the 44 DIP acceptance limit.</summary>
    Accepted,
    /// <summary>A failed target is waiting for three replacement touches.</summary>
    AwaitingRetry,
    /// <summary>A retried target median still exceeds the 44 DIP acceptance limit.</summary>
    Rejected
}

/// <summary>Result of adding one on-screen target touch and its exact transform error.</summary>
/// <param name="Status">Pending, accepted, or rejected state for the target associated with this sample.</param>
/// <param name="Representative">The accepted single sample or the coordinate median of three retries.</param>
/// <param name="ErrorDip">Euclidean error of the representative sample before hiding the marker.</param>
public readonly record struct CalibrationVerificationSampleResult(
    CalibrationVerificationSampleStatus Status,
    CalibrationPoint Representative,
    double ErrorDip);
