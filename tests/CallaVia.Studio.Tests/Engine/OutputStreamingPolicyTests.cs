/*
 * Checks streaming output policies. Platform presets build transport URLs whose published form
 * hides the key, and the redactor masks credentials. A preset with a fixed profile rejects changed
 * settings. Reconnect attempts are counted and delayed with growing backoff, dynamic bitrate falls
 * and recovers, and packets are classified and admitted under queue pressure. Each policy is
 * called directly with fixed numbers, so the expected values can be traced by hand.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Output.Streaming;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class OutputStreamingPolicyTests
{
    [Fact]
    public void PlatformPresetBuildsTransportUrlAndPublishesOnlyARedactedEndpoint()
    {
        // The preset's ingest URL plus "/" and the stream key form the transport URL. The public
        // endpoint keeps the URL prefix but drops the key.
        var settings = StreamingSettings.GetPlatformPreset(StreamingPlatform.YouTube);
        settings.StreamKey = "abcd-efgh-1234";

        Assert.Equal("rtmp://a.rtmp.youtube.com/live2/abcd-efgh-1234", settings.GetTransportUrl());
        Assert.True(settings.CanBuildTransportUrl());
        var published = settings.GetPublicEndpoint();
        Assert.DoesNotContain("abcd-efgh-1234", published);
        Assert.StartsWith("rtmp://a.rtmp.youtube.com/live2", published);
    }

    [Fact]
    public void RedactionMasksUserInfoAndSensitiveQueryValuesButKeepsTransportOptions()
    {
        // User info is removed entirely. Sensitive query values such as passphrase and streamid
        // are masked with ***, while latency is kept.
        var redacted = StreamingEndpointRedactor.Redact(
            "srt://user:pw@ingest.example:9000?latency=200&passphrase=s3cret&streamid=key1");

        Assert.DoesNotContain("user", redacted);
        Assert.DoesNotContain("pw@", redacted);
        Assert.DoesNotContain("s3cret", redacted);
        Assert.DoesNotContain("key1", redacted);
        Assert.Contains("latency=200", redacted);
        Assert.Contains("passphrase=***", redacted);
        // Text that is no absolute URI still has its query masked.
        Assert.Equal("not a url?token=***", StreamingEndpointRedactor.Redact("not a url?token=abc"));
    }

    [Fact]
    public void MtsLinkPresetRejectsSettingsOutsideItsFixedProfile()
    {
        // A custom URL and key are accepted, and the transport URL is built from them as URL/key.
        var settings = StreamingSettings.GetPlatformPreset(StreamingPlatform.MtsLink);
        settings.RtmpUrl = "rtmp://stream.mts.example/live";
        settings.StreamKey = "k";
        Assert.Equal("rtmp://stream.mts.example/live/k", settings.GetTransportUrl());

        // A changed bitrate breaks the fixed profile. GetTransportUrl throws, while
        // CanBuildTransportUrl reports false instead of throwing.
        settings.StreamingBitrate = 4000;
        Assert.Throws<ArgumentException>(() => settings.GetTransportUrl());
        Assert.False(settings.CanBuildTransportUrl());
    }

    [Fact]
    public void ReconnectAllowsExactlyMaxRetriesWithGrowingDelayClampedToFifteenMinutes()
    {
        // Attempts are counted from 1, so attempt 0 is out of range, and attempt max (3 of 3) is
        // the last one allowed.
        Assert.True(StreamingReconnectPolicy.ShouldAttempt(3, 3));
        Assert.False(StreamingReconnectPolicy.ShouldAttempt(4, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => StreamingReconnectPolicy.ShouldAttempt(0, 3));

        // The zero-jitter values fit a 2 s base multiplied by 1.5 for each attempt after the
        // first: attempt 3 gives 2000 × 1.5² = 4500. A jitter of −1 lowers this to 4205.
        Assert.Equal(2000, StreamingReconnectPolicy.GetDelayMilliseconds(2, 1, 0));
        Assert.Equal(4500, StreamingReconnectPolicy.GetDelayMilliseconds(2, 3, 0));
        Assert.Equal(4205, StreamingReconnectPolicy.GetDelayMilliseconds(2, 3, -1));
        // Ten seconds of base over 40 attempts would be far larger, so the delay is clamped to
        // MaxDelayMilliseconds.
        Assert.Equal(StreamingReconnectPolicy.MaxDelayMilliseconds,
            StreamingReconnectPolicy.GetDelayMilliseconds(10, 40, 1));
        // Jitter must lie within −1..1, so 1.5 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => StreamingReconnectPolicy.GetDelayMilliseconds(2, 1, 1.5));
    }

    [Fact]
    public void DynamicBitrateDropsToTheMeasuredRateOnCongestionAndRecoversInTenthSteps()
    {
        const long second = 1_000_000_000L;
        // 500,000 bytes × 8 = 4,000,000 bits over 2 s gives 2000 kbps. Subtracting 128 kbps of
        // audio leaves 1872 kbps of video.
        var policy = new StreamingDynamicBitratePolicy(6000, 6000, 128, 0);
        // 500,000 bytes over two seconds: 2000 kbps sent, 1872 kbps of it video.
        policy.ObserveSuccessfulSend(500_000, 0, 2 * second);

        // A value of 150 at 2 s brings no change, while 250 counts as congestion and sets a 1800
        // kbps target below the measured 1872.
        Assert.Equal(default, policy.Evaluate(150, 2 * second));
        var decrease = policy.Evaluate(250, 2 * second);
        Assert.Equal(StreamingDynamicBitrateDecisionKind.Decrease, decrease.Kind);
        Assert.Equal(1800, decrease.TargetVideoBitrateKbps);

        // No recovery comes at 5 s. At 6 s the target rises by 600, a tenth of 6000, from 1800 to
        // 2400.
        Assert.Equal(default, policy.Evaluate(0, 5 * second));
        var increase = policy.Evaluate(0, 6 * second);
        Assert.Equal(StreamingDynamicBitrateDecisionKind.Increase, increase.Kind);
        Assert.Equal(2400, increase.TargetVideoBitrateKbps);
        // Congestion right after a step up falls back to the level before it.
        var fallback = policy.Evaluate(300, 6 * second);
        Assert.Equal(StreamingDynamicBitrateDecisionKind.Decrease, fallback.Kind);
        Assert.Equal(1800, fallback.TargetVideoBitrateKbps);
    }

    [Fact]
    public void CongestionShedsOnlyNonKeyVideoAndTreatsReferenceAndDisposableAsNonKey()
    {
        // With these arguments, stream index 0 is video and index 1 is audio. A reference frame
        // and a disposable frame both count as non-key video.
        var reference = StreamingAdmissionPolicy.Classify(0, false, false, 1, 0, out _);
        var disposable = StreamingAdmissionPolicy.Classify(0, false, true, 1, 0, out _);
        var keyframe = StreamingAdmissionPolicy.Classify(0, true, false, 1, 0, out _);
        Assert.Equal(StreamingAdmissionPolicy.PacketClass.Audio,
            StreamingAdmissionPolicy.Classify(1, false, false, 1, 0, out _));

        Assert.True(new StreamingPacketQueueItem(1, reference, 0).IsNonKeyVideo);
        Assert.True(new StreamingPacketQueueItem(1, disposable, 0).IsNonKeyVideo);
        Assert.False(new StreamingPacketQueueItem(1, keyframe, 0).IsNonKeyVideo);

        // At the soft cap, non-key video is dropped for congestion while a keyframe is still
        // admitted. At the hard cap, even a keyframe fails terminally.
        var softCap = StreamingAdmissionPolicy.VideoSoftCapPackets;
        Assert.Equal(StreamingAdmissionPolicy.Admission.DropCongestion,
            StreamingAdmissionPolicy.Decide(reference, softCap, 0));
        Assert.Equal(StreamingAdmissionPolicy.Admission.Admit,
            StreamingAdmissionPolicy.Decide(keyframe, softCap, 0));
        Assert.Equal(StreamingAdmissionPolicy.Admission.FailTerminal,
            StreamingAdmissionPolicy.Decide(keyframe, StreamingAdmissionPolicy.VideoHardCapPackets, 0));
    }
}
