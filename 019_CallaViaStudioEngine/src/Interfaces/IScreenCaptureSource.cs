/*
 * Declares a capture source that pushes mapped BGRA frames through RawFrameAvailable and reports
 * IsCapturing; its GPU texture members default to doing nothing.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// スクリーンキャプチャソースのインターフェース
/// CpuFallback経由でBGRAフレームを出力する
/// </summary>
public interface IScreenCaptureSource : ICaptureRouteTelemetrySource
{
    /// <summary>VRAMベースCPUフォールバック経由のBGRAフレーム</summary>
    event Action<MappedBgraFrame>? RawFrameAvailable;

    /// <summary>GPUテクスチャ直接共有: ID3D11Texture2D ポインタが利用可能になったとき通知</summary>
    event Action<nint, int, int>? GpuFrameReady
    {
        // The default accessors drop handlers, so unless an implementation overrides them,
        // subscribers receive no GPU frames.
        add { }
        remove { }
    }

    /// <summary>GPUテクスチャ直接共有: 保持中の ID3D11Texture2D ポインタ（非所有）</summary>
    nint CaptureTexturePointer => nint.Zero;

    bool IsCapturing { get; }
}
