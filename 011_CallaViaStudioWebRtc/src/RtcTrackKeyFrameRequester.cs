/*
 * Reads the native libdatachannel track id from a private field of an RtcTrack and passes it to
 * native calls that set up an RTCP receiving session or request a keyframe. Each entry point
 * null-checks the track first and returns the native integer result unchanged.
 */
using System.Runtime.CompilerServices;
using DataChannelDotnet.Bindings;
using DataChannelDotnet.Impl;

namespace CallaVia.Studio.WebRtc;

internal static class RtcTrackKeyFrameRequester
{
    /// <summary>
    /// Bound by field name at runtime, so a missing field throws MissingFieldException.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_trackId")]
    private static extern ref int GetTrackIdReference(RtcTrack track);

    public static int ConfigureReceivingSession(RtcTrack track)
    {
        ArgumentNullException.ThrowIfNull(track);
        return Rtc.rtcChainRtcpReceivingSession(GetTrackId(track));
    }

    public static int Request(RtcTrack track)
    {
        ArgumentNullException.ThrowIfNull(track);
        return Rtc.rtcRequestKeyframe(GetTrackId(track));
    }

    internal static int GetIdForTest(RtcTrack track)
    {
        ArgumentNullException.ThrowIfNull(track);
        return GetTrackId(track);
    }

    private static int GetTrackId(RtcTrack track)
    {
        // DataChannelDotnet keeps the owned libdatachannel handle in a private field.
        return GetTrackIdReference(track);
    }
}
