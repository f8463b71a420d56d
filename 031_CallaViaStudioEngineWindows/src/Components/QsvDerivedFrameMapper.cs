/*
 * Maps FFmpeg D3D11VA GPU frames into a QSV frame context for encoding. SetupDerived must run
 * first: it derives a QSV device from the given D3D11VA device, derives a QSV frame context over
 * the given D3D11VA frame pool, and allocates one reusable map frame. Map then maps each incoming
 * frame into that single frame and reports failures as admission results rather than exceptions.
 * Dispose releases the frame and both contexts.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using static FFmpeg.AutoGen.ffmpeg;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Maps FFmpeg D3D11VA GPU frames to QSV GPU frames via a derived device — zero CPU copies.
///
/// Direction:   d3d11va GPU frame (AV_PIX_FMT_D3D11 + slice index) → QSV GPU frame (AV_PIX_FMT_QSV)
/// Management:  native derived handles — ABORT on error
/// </summary>
internal sealed unsafe class QsvDerivedFrameMapper : IDisposable
{
    private unsafe AVBufferRef* _qsvDeviceCtx;
    private unsafe AVBufferRef* _qsvFramesCtx;
    private unsafe AVFrame* _qsvMapFrame;
    private int _width, _height;
    private readonly string _logTag;

    /// <summary>
    /// Formats an FFmpeg error code as "code (message)", with av_strerror writing into a 256-byte
    /// stack buffer.
    /// </summary>
    private static unsafe string Err(int ret)
    {
        var buf = stackalloc byte[256];
        av_strerror(ret, buf, 256);
        return $"{ret} ({Marshal.PtrToStringAnsi((nint)buf)})";
    }

    public QsvDerivedFrameMapper(string logTag) { _logTag = logTag; }

    /// <summary>
    /// Null until SetupDerived succeeds, and null again after Dispose.
    /// </summary>
    public unsafe AVBufferRef* QsvFramesCtx => _qsvFramesCtx;

    /// <summary>Derives the QSV device from the uploader's D3D11VA device and creates a
    /// QSV frame context sharing the uploader's pool (zero-copy path).
    /// Throws if either derivation fails.</summary>
    public unsafe void SetupDerived(AVBufferRef* d3d11DeviceCtx, AVBufferRef* d3d11FramesCtx, int width, int height)
    {
        // These dimensions are stamped on every frame that Map prepares.
        _width = width; _height = height;

        AVBufferRef* qsvDev = null;
        var ret = av_hwdevice_ctx_create_derived(&qsvDev, AVHWDeviceType.AV_HWDEVICE_TYPE_QSV, d3d11DeviceCtx, 0);
        if (ret < 0)
            throw new GpuOutputNativeFailureException(
                "av_hwdevice_ctx_create_derived(QSV)",
                $"FFmpeg could not derive the QSV device: {Err(ret)}.",
                ffmpegErrorCode: ret);
        _qsvDeviceCtx = qsvDev;

        AVBufferRef* qsvFrames = null;
        // Because the derived context sits on the D3D11VA pool, mapped QSV surfaces refer to the
        // same GPU textures.
        ret = av_hwframe_ctx_create_derived(&qsvFrames, AVPixelFormat.AV_PIX_FMT_QSV, _qsvDeviceCtx, d3d11FramesCtx,
            AvHwframeMapDirect);
        if (ret < 0)
            throw new GpuOutputNativeFailureException(
                "av_hwframe_ctx_create_derived(QSV frames)",
                $"FFmpeg could not derive the QSV frame context: {Err(ret)}.",
                ffmpegErrorCode: ret);
        _qsvFramesCtx = qsvFrames;

        // Allocated once here and reused by every Map call.
        _qsvMapFrame = av_frame_alloc();
        if (_qsvMapFrame == null) throw new InvalidOperationException("av_frame_alloc(_qsvMapFrame) failed");

        DiagnosticsLogger.Log(_logTag, "QSV zero-copy ACTIVE: derived QSV device+frames from D3D11VA");
    }

    // AV_HWFRAME_MAP_READ | AV_HWFRAME_MAP_DIRECT — zero-copy mapping from D3D11VA GPU frame to QSV
    const int AvHwframeMapRead = 1;
    const int AvHwframeMapDirect = 8;

    internal EncoderFrameAdmissionResult Map(AVFrame* d3d11Frame, long pts, out AVFrame* mappedFrame)
    {
        mappedFrame = null;
        // Before SetupDerived or after Dispose, this returns a terminal encoder-state result
        // instead of dereferencing null.
        if (_qsvFramesCtx == null || _qsvMapFrame == null)
            return EncoderFrameAdmissionResult.TerminalInvariant(EncoderFailureOperation.EncoderState);

        // This clears whatever the previous Map left, so a frame handed out earlier is invalid
        // after the next call; callers must be finished with it first.
        av_frame_unref(_qsvMapFrame);
        _qsvMapFrame->format = (int)AVPixelFormat.AV_PIX_FMT_QSV;
        _qsvMapFrame->width = _width;
        _qsvMapFrame->height = _height;
        // The map target holds its own reference to the QSV frames context, which is released by
        // the unref on failure or on the next call.
        _qsvMapFrame->hw_frames_ctx = av_buffer_ref(_qsvFramesCtx);

        int ret = av_hwframe_map(_qsvMapFrame, d3d11Frame, AvHwframeMapRead | AvHwframeMapDirect);
        if (ret < 0)
        {
            // Drops the added context reference, so a failed map leaves the frame empty.
            av_frame_unref(_qsvMapFrame);
            return EncoderFrameAdmissionResult.TerminalFfmpeg(EncoderFailureOperation.MapQsvFrame, ret, 0);
        }
        // Set after the map, which copies the source frame's properties, so the caller's pts is
        // the one that sticks.
        _qsvMapFrame->pts = pts;
        // The frame stays owned by this mapper; the caller must not free it.
        mappedFrame = _qsvMapFrame;
        return EncoderFrameAdmissionResult.Accepted();
    }

    public void Dispose()
    {
        // Freed in reverse order of creation, with each pointer nulled so a second Dispose does
        // nothing.
        if (_qsvMapFrame != null) { var p = _qsvMapFrame; av_frame_free(&p); _qsvMapFrame = null; }
        if (_qsvFramesCtx != null) { var p = _qsvFramesCtx; av_buffer_unref(&p); _qsvFramesCtx = null; }
        if (_qsvDeviceCtx != null) { var p = _qsvDeviceCtx; av_buffer_unref(&p); _qsvDeviceCtx = null; }
    }
}
