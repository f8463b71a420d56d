namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// One packet from the shared encoder. The AVPacket stays owned by the encoder and is valid only
/// during the callback; a consumer that keeps it must clone it.
/// </summary>
internal readonly record struct SharedEncodedVideoPacket(
    nint NativePacket,
    bool IsKeyFrame,
    long PresentationIdentity,
    long PresentationTimestampNs);
