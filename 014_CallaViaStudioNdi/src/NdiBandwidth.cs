namespace CallaVia.Studio.Ndi;

/// <summary>
/// Receive bandwidth: <see cref="Highest"/> = full remote quality; <see cref="Lowest"/> = the remote's
/// low-resolution proxy.
/// </summary>
public enum NdiBandwidth
{
    /// <summary>
    /// Values are fixed at 0 and 1.
    /// </summary>
    Highest = 0,
    Lowest = 1,
    LowestBandwidth = Lowest
}
