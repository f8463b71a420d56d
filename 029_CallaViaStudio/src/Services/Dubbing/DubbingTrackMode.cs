namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Output audio track mode of the dubbing pipeline:
/// AddSecondaryTrack (default) keeps the original audio and appends the dubbing as a second
/// AAC track; ReplaceOriginalTrack drops the original audio entirely. The local choice lives on
/// Scene.DubbingTrackMode and survives restarts.
/// </summary>
public enum DubbingTrackMode
{
    /// <summary>
    /// AddSecondaryTrack is the default and keeps the original audio.
    /// </summary>
    AddSecondaryTrack,
    ReplaceOriginalTrack,
}
