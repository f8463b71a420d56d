/*
 * Delegate shapes for decoded video, decoded audio and H.264 access units, plus connection and
 * route enums, where Relay shares LiveKit's value.
 */
namespace CallaVia.Studio.WebRtc;

internal delegate void DecodedVideoHandler(ReadOnlySpan<byte> pixels, int width, int height, int stride);
internal delegate void DecodedAudioHandler(ReadOnlySpan<float> samples);
internal delegate void H264AccessUnitHandler(ReadOnlySpan<byte> accessUnit, uint timestamp);
public enum WebRtcConnectionState { Disconnected, Connected, Failed }
public enum WebRtcTransportRoute { LiveKit, Direct, Relay = LiveKit }
