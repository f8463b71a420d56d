namespace CallaVia.Studio.Ndi;

/// <summary>NDI runtime availability, shared by discovery and sender.</summary>
public interface INdiRuntime
{
    bool IsAvailable { get; }
    /// <summary>
    /// Used only in log text when IsAvailable is false.
    /// </summary>
    string UnavailableReason { get; }
}
