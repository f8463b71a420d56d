namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// 摄像机采集侧的效果提供者工厂。
/// 与渲染侧 <c>IClipEffectProcessor</c> 独立命名空间，避免相互污染。
/// </summary>
public interface ICameraEffectProvider
{
    string Name { get; }
    string Id { get; }
    int Priority { get; }

    CameraEffectCapabilities Capabilities { get; }

    /// <summary>Provider 实际支持的输入 surface 能力面——与 <see cref="ICameraEffectStage.AcceptedInputs"/> 对齐。</summary>
    FrameSurfaceCapabilities AcceptedInputs { get; }

    /// <summary>
    /// Probing is kept apart from registration; the returned status and detail explain why a
    /// provider cannot be used.
    /// </summary>
    CameraEffectStatus ProbeAvailability(out string detail);

    /// <summary>
    /// Each call yields a stage that the caller owns and must dispose asynchronously.
    /// </summary>
    ICameraEffectStage CreateStage();
}
