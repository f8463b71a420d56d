namespace CallaVia.Studio.ScreenCapture;

/// <summary>Presentation-neutral source of captured-window pointer authority state.</summary>
public interface ICapturedWindowInputTargetSource
{
    /// <summary>Raised after the public pointer target becomes unavailable, active, or inactive.</summary>
    event Action<CapturedWindowInputTargetSnapshot>? CapturedWindowInputTargetChanged;

    /// <summary>Gets the current pointer authority state without changing it.</summary>
    CapturedWindowInputTargetSnapshot GetCapturedWindowInputTargetSnapshot();
}
