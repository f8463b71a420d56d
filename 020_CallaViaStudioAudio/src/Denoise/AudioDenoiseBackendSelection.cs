/*
 * Turns a denoise setting into a ready backend. Create maps the kind to a Maxine or RNNoise
 * factory, and Prepare builds the backend, checks its latency, configures it for two channels and
 * disposes it if any step fails. When that disposal also throws, the resulting exception carries
 * the still-live backend so a caller can retire it later.
 */
namespace CallaVia.Studio.Audio.Denoise;

/// <summary>An active backend survived preparation, but safe retirement did not complete.</summary>
public sealed class AudioDenoiseBackendRetirementException : AggregateException
{
    /// <summary>
    /// The backend whose Dispose threw; it may still hold native resources and needs another
    /// retirement attempt.
    /// </summary>
    public IAudioDenoiseBackend RetirementOwner { get; }

    public AudioDenoiseBackendRetirementException(
        string message,
        Exception operationFailure,
        Exception retirementFailure,
        IAudioDenoiseBackend retirementOwner)
        : base(message, operationFailure, retirementFailure) =>
        RetirementOwner = retirementOwner;
}

/// <summary>Prepares, configures, and falls back to denoise backends through one path.</summary>
public static class AudioDenoiseBackendSelection
{
    public static IAudioDenoiseBackend Create(
        DenoiseBackendKind kind,
        Func<DenoiseBackendKind, IAudioDenoiseBackend> createMaxine,
        Func<IAudioDenoiseBackend> createRnnoise,
        Action<string> reportFallback)
    {
        if (kind == DenoiseBackendKind.Off)
            return new PassThroughDenoiseBackend();

        if (kind is DenoiseBackendKind.Maxine or DenoiseBackendKind.MaxineMic or DenoiseBackendKind.MaxineDereverb
            or DenoiseBackendKind.MaxineDenoise or DenoiseBackendKind.MaxineDenoiseDereverb
            or DenoiseBackendKind.MaxineQuality or DenoiseBackendKind.MaxineSuperQuality)
            return Prepare(() => createMaxine(kind));

        if (kind == DenoiseBackendKind.Rnnoise)
            return Prepare(createRnnoise);

        if (kind != DenoiseBackendKind.Auto)
            throw new ArgumentOutOfRangeException(nameof(kind));

        // Auto tries the generic Maxine kind first and falls back to RNNoise on any ordinary
        // failure.
        try
        {
            return Prepare(() => createMaxine(DenoiseBackendKind.Maxine));
        }
        catch (AudioDenoiseBackendRetirementException)
        {
            // A failed retirement means a live Maxine instance is still outstanding, so it
            // propagates instead of being masked by a fallback.
            throw;
        }
        catch (Exception maxineFailure)
        {
            reportFallback($"Maxine AFX unavailable: {maxineFailure.Message}; trying RNNoise.");
            try
            {
                return Prepare(createRnnoise);
            }
            catch (Exception rnnoiseFailure)
            {
                // Both messages are kept, and the RNNoise failure becomes the inner exception, so
                // a retirement exception from that attempt stays reachable through InnerException.
                throw new InvalidOperationException(
                    $"Maxine AFX: {maxineFailure.Message}\nRNNoise: {rnnoiseFailure.Message}",
                    rnnoiseFailure);
            }
        }
    }

    private static IAudioDenoiseBackend Prepare(Func<IAudioDenoiseBackend> factory)
    {
        // A throwing factory propagates directly, because there is no instance yet to dispose.
        var backend = factory();
        try
        {
            // The reported latency must lie between 0 and 3360 frames inclusive.
            if (backend.AlgorithmicLatencyFrames is < 0 or > 10 * 336)
                throw new NotSupportedException(
                    $"Denoise backend {backend.Name} latency {backend.AlgorithmicLatencyFrames} is unsupported");
            backend.Configure(2);
            return backend;
        }
        catch (Exception failure)
        {
            try
            {
                backend.Dispose();
            }
            catch (Exception retirementFailure)
            {
                throw new AudioDenoiseBackendRetirementException(
                    "Denoise backend preparation and retirement failed",
                    failure, retirementFailure, backend);
            }

            // Disposal succeeded, so the original preparation failure is rethrown unchanged.
            throw;
        }
    }
}
