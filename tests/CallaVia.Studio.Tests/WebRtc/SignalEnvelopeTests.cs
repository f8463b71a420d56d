/*
 * Checks the JSON shape of signalling envelopes produced by the source-generated context. Property
 * names are camel-cased, null payload fields are left out, and a serialized candidate deserializes
 * back to an equal record. An offer that lacks the candidate fields and the token deserializes
 * with those members set to null.
 */
using System.Text.Json;
using CallaVia.Studio.WebRtc;
using Xunit;

namespace CallaVia.Studio.Tests.WebRtc;

public class SignalEnvelopeTests
{
    [Fact]
    public void Envelopes_round_trip_through_the_json_context_in_camel_case_without_nulls()
    {
        // The payload's type and sdp are null, so the expected JSON below has no type or sdp keys
        // inside the payload.
        var candidate = new SignalEnvelope("candidate",
            new SignalPayload(null, null, "candidate:1 1 UDP 2122252543 192.0.2.1 5000 typ host", "0", 0), "t-1");

        var json = JsonSerializer.Serialize(candidate, SignalJsonContext.Default.SignalEnvelope);

        Assert.Equal("{\"type\":\"candidate\",\"payload\":{\"candidate\":\"candidate:1 1 UDP 2122252543 192.0.2.1 5000 typ host\"," +
                     "\"sdpMid\":\"0\",\"sdpMLineIndex\":0},\"token\":\"t-1\"}", json);
        // Equality here is value equality of the records, which also covers the nested payload.
        Assert.Equal(candidate, JsonSerializer.Deserialize(json, SignalJsonContext.Default.SignalEnvelope));

        var offer = JsonSerializer.Deserialize("{\"type\":\"offer\",\"payload\":{\"type\":\"offer\",\"sdp\":\"v=0\"}}",
            SignalJsonContext.Default.SignalEnvelope);
        Assert.Equal(new SignalEnvelope("offer", new SignalPayload("offer", "v=0", null, null, null), null), offer);
    }
}
