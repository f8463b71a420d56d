using System.Diagnostics.CodeAnalysis;
using FFmpeg.AutoGen;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Engine.FFmpeg.Streaming;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Output;

/// <summary>
/// Windows streaming output on the portable FFmpeg streaming base: hardware H.264 encoders in
/// priority order (NVENC, Quick Sync, AMF, Media Foundation), constant bitrate only.
/// </summary>
public unsafe class AvcodecStreamingOutput : StreamingOutputBase
{
    private int _videoAdmissionFrozen;

    protected override string[] GetEncoderCandidates() => ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf"];

    protected override void ConfigureEncoder(string encoderName)
    {
        if (_settings is null) throw new InvalidOperationException("Streaming settings must be initialized.");
        if (_settings.RateControl != StreamingRateControl.Cbr)
            throw new NotSupportedException($"Windows encoder '{encoderName}' implements only CBR streaming, not '{_settings.RateControl}'.");
        StreamingEncoderOptions.ValidateUncustomized(_settings);
        // _videoBitrate is in kbit/s.
        _videoCodecCtx->bit_rate = _videoBitrate * 1000L;
        _videoCodecCtx->rc_max_rate = _videoCodecCtx->bit_rate;
        switch (encoderName)
        {
            case "h264_nvenc":
                SetOption("rc", "cbr");
                SetOption("zerolatency", "1");
                break;
            case "h264_amf":
                SetOption("rc", "cbr");
                break;
            case "h264_mf":
                SetOption("rate_control", "cbr");
                SetOption("scenario", "live_streaming");
                break;
        }
        if (_videoCodecCtx->codec_id == AVCodecID.AV_CODEC_ID_H264 && encoderName != "h264_mf")
            SetOption("profile", "high");
    }

    /// <summary>Runs the final capability check, then starts the output.</summary>
    internal Task StartProvisionalAsync(StreamingSettings settings, int width, int height, Action finalCapabilityGate)
    {
        ArgumentNullException.ThrowIfNull(finalCapabilityGate);
        finalCapabilityGate();
        return StartAsync(settings, width, height);
    }

    /// <summary>Publishes the owner as running only once the stream is live.</summary>
    internal void CommitRunning(Action publishOwnerRunning)
    {
        ArgumentNullException.ThrowIfNull(publishOwnerRunning);
        if (!IsActive)
            throw new InvalidOperationException("Streaming output is not running.");
        publishOwnerRunning();
    }

    internal void RequestTerminalStopBeforeJoin() => RequestStartCancellation();

    /// <summary>Terminal admission: no video frame is accepted after this call.</summary>
    internal void FreezeVideoAdmission() => Volatile.Write(ref _videoAdmissionFrozen, 1);

    internal bool TryWriteBgraFrame(ReadOnlySpan<byte> data, long ptsNs)
    {
        if (Volatile.Read(ref _videoAdmissionFrozen) != 0 || !IsActive) return false;
        WriteFrameAsync(data, false, ptsNs);
        return true;
    }

    public override bool TryWriteNv12Frame(ReadOnlySpan<byte> data, long ptsNs) =>
        Volatile.Read(ref _videoAdmissionFrozen) == 0 && base.TryWriteNv12Frame(data, ptsNs);

    // The streaming base encodes CPU frames only: it opens no D3D11 hardware-frame lane and no
    // shared encoder session, so the GPU entry points report that and callers take the CPU path.
    private SharedVideoEncoderSessionRegistry? _sharedEncoderRegistry;

    public bool IsUsingHwFrames => false;

    public bool UseZeroCopy => false;

    public bool UsesSharedVideoEncoder => false;

    /// <summary>No hardware-frame lane opens, so <see cref="IsUsingHwFrames"/> stays false and the CPU path is taken.</summary>
    internal void EnableHwFrames() { }

    /// <summary>No GPU preparation runs on this output, so the scope is not kept.</summary>
    internal void SetGpuPreparationScope(Action<Action> scope) => ArgumentNullException.ThrowIfNull(scope);

    internal void ActivateSharedGpuOutput()
        => throw new NotSupportedException("Windows streaming output has no shared encoder session.");

    /// <summary>Never raised: no shared surface pool is bound to this output.</summary>
    public event Func<bool>? ReconnectNeedsSharedSurfacePool { add { } remove { } }

    internal void ConfigureSharedVideoEncoder(
        SharedVideoEncoderSessionRegistry registry, long adapterLuid, OutputVideoTransform videoTransform)
    {
        ArgumentNullException.ThrowIfNull(registry);
        if (Interlocked.CompareExchange(ref _sharedEncoderRegistry, registry, null) != null)
            throw new InvalidOperationException("Streaming shared encoder registry is already configured.");
    }

    internal bool TryGetSharedGpuSink([NotNullWhen(true)] out D3D11SharedVideoEncoderGpuSink? sink)
    {
        sink = null;
        return false;
    }

    /// <summary>No shared encoder reservation exists to observe.</summary>
    internal void ObserveSharedGpuSubmission(SharedGpuFrameSubmissionResult result) { }

    public void SetupSharedTextures(IReadOnlyList<IntPtr> sharedNv12Handles)
        => throw new NotSupportedException("Windows streaming output has no hardware-frame lane.");

    internal GpuFrameSubmissionResult TryReserveGpuFrame(
        long captureTimestampNs, out GpuFrameReservation reservation, CameraProgramTimingStamp cameraTiming = default)
    {
        reservation = default;
        return GpuFrameSubmissionResult.SurfaceUnavailable();
    }

    internal bool TryWriteTimedNv12Frame(ReadOnlySpan<byte> data, in Nv12FrameMetadata metadata) =>
        TryWriteNv12Frame(data, metadata.TimestampNs);
}
