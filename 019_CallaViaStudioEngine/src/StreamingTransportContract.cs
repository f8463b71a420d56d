/*
 * Describes a resolved streaming transport as its kind plus muxer name, and derives the RTMP or
 * HLS family, muxer-owned I/O for HLS, and TLS peer verification for the TLS kinds.
 */
namespace CallaVia.Studio.Engine;
internal readonly record struct StreamingTransportContract(
    StreamingTransportKind Kind,
    string MuxerName)
{
    internal bool IsRtmp => Kind is StreamingTransportKind.Rtmp or StreamingTransportKind.Rtmps;
    internal bool IsHls => Kind is StreamingTransportKind.Hls or StreamingTransportKind.HlsTls;
    internal bool UsesMuxerOwnedIo => IsHls;
    internal bool RequiresTlsPeerVerification =>
        Kind is StreamingTransportKind.Rtmps or StreamingTransportKind.HlsTls;
}
