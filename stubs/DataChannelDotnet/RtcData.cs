// Stand-in for DataChannelDotnet's configuration and description types, holding only the values the code passes.
namespace DataChannelDotnet.Data;

public sealed class RtcPeerConfiguration
{
    public List<string> IceServers { get; set; } = [];
    public bool ForceMediaTransport { get; set; }
}

public sealed record RtcDescription(string Sdp, string Type);

public sealed record RtcCandidate(string Candidate, string? Mid);

public enum RtcPeerConnectionState { New, Connecting, Connected, Disconnected, Failed, Closed }
