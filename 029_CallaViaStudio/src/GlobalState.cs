namespace CallaVia.Studio;

/// <summary>Process-wide editor settings shared by the canvas controls.</summary>
public sealed class GlobalState
{
    public static GlobalState Instance { get; } = new();

    /// <summary>Throttle window in milliseconds for the canvas's move and scale change notifications.</summary>
    public double SmoothnessInterval { get; set; } = 100;
}
