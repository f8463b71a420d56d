namespace CallaVia.Studio.Domain.Audio;

/// <summary>
/// The tap point decides whether the destination bus fader and mute affect the sent audio.
/// </summary>
public enum AudioSendTap
{
    /// <summary>
    /// Audio after the source's own automation but before the destination bus
    /// fader/mute. Useful for stems and isolated submixes.
    /// </summary>
    PreFader,

    /// <summary>
    /// Audio after route + fader + mute for a specific destination bus, before
    /// that bus inherits program fader or its own pan/width/master mute.
    /// Useful for auditioning a virtual output or track.
    /// </summary>
    PostFader,
}
