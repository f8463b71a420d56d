// Stand-in for DataChannelDotnet's libdatachannel bindings: the native library is not part of this build, so no track exists and every call returns an error code.
namespace DataChannelDotnet.Bindings;

public static class Rtc
{
    public const int RTC_ERR_INVALID = -1;

    public static int rtcChainRtcpReceivingSession(int tr) => RTC_ERR_INVALID;

    public static int rtcRequestKeyframe(int tr) => RTC_ERR_INVALID;
}
