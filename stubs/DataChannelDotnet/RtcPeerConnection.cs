// Stand-in for DataChannelDotnet's peer connection: the libdatachannel native library is not part of this build, so creating a connection fails as a missing library does.
using DataChannelDotnet.Data;

namespace DataChannelDotnet.Impl;

public delegate void RtcTrackMessageHandler(RtcTrack track, ReadOnlySpan<byte> data);

public sealed class RtcPeerConnection : IDisposable
{
    /// <summary>
    /// After the null check this always throws, so no connection exists and its events never fire;
    /// DataChannelDotnet creates a native libdatachannel peer connection here.
    /// </summary>
    public RtcPeerConnection(RtcPeerConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        throw new DllNotFoundException("The libdatachannel native library is not available in this build.");
    }

    public event Action<RtcPeerConnection, RtcDescription>? OnLocalDescription;
    public event Action<RtcPeerConnection, RtcCandidate>? OnLocalCandidate;
    public event Action<RtcPeerConnection, RtcTrack>? OnTrack;
    public event Action<RtcPeerConnection, RtcPeerConnectionState>? OnStateChange;

    public void SetRemoteDescription(RtcDescription description) => throw NotInitialised();

    public void AddRemoteCandidate(RtcCandidate candidate) => throw NotInitialised();

    public void Dispose()
    {
    }

    private static InvalidOperationException NotInitialised() => new("The peer connection is not initialised.");
}

public sealed class RtcTrack : IDisposable
{
    private int _trackId = -1;

    private RtcTrack()
    {
    }

    public event Action<RtcTrack>? OnOpen;
    public event Action<RtcTrack>? OnClose;
    public event RtcTrackMessageHandler? OnMessage;

    public void Dispose() => _trackId = -1;
}
