/*
 * Immutable signaling message shapes: a typed envelope with an optional token around a payload
 * whose fields are all nullable.
 */
using System.Text.Json;

namespace CallaVia.Studio.WebRtc;

internal sealed record SignalEnvelope(string Type, SignalPayload Payload, string? Token);
internal sealed record SignalPayload(
    string? Type,
    string? Sdp,
    string? Candidate,
    string? SdpMid,
    int? SdpMLineIndex);
