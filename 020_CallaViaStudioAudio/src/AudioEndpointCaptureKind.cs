namespace CallaVia.Studio.Audio;

/// <summary>
/// The operating-system capture path of an endpoint. Names that describe the same path share
/// one value, so an identity made by the mixer is understood by every capture backend.
/// </summary>
public enum AudioEndpointCaptureKind
{
    /// <summary>Capture from an input endpoint (microphone).</summary>
    Input,
    Microphone = Input,
    AmbientCapture = Input,

    /// <summary>Loopback of one render endpoint (desktop audio).</summary>
    Loopback,
    ActiveLoopback = Loopback,
    SystemOutput = Loopback,

    /// <summary>The whole system mix without this program's own process tree.</summary>
    SystemExcludingSelf,
    SystemLoopback = SystemExcludingSelf,
    ProcessExclude = SystemExcludingSelf,

    /// <summary>Process loopback of one executable.</summary>
    Application,
    ProcessLoopback = Application,

    ProcessTree,
    Composite,
    FeedbackAwareInterProcessCapture,
}
