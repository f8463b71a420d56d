namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Audio capture device wrapper; SamplesReady delivers a sample buffer together with an int count.
/// </summary>
public interface IAudioCaptureSource : IDisposable
{
    event Action<float[], int> SamplesReady;

    bool IsCapturing { get; }

    /// <summary>
    /// Monotonic identity for the owning source's current device-start generation.
    /// Each equality-to-activation transition advances it; every transition back
    /// to equality does the same, so equality with a baseline proves no accepted
    /// activation occurred and any other equal or missing pair is invalidated.
    /// </summary>
    long Generation { get; }

    /// <summary>
    /// Terminal source/device publication failure under <see cref="Generation"/>.
    /// <see cref="IsCapturing"/> remains the immediate inactive observation; after
    /// the first observed inactive transition, this exact pair cannot expose
    /// <see cref="IsCapturing"/>=true, even if stopping activation wins a race.
    /// </summary>
    Exception Failure { get; }

    /// <summary>
    /// Gain applied to captured samples before they are raised through SamplesReady.
    /// </summary>
    double Volume { get; set; }

    void Start();

    void Stop();
}
