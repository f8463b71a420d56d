namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// GPU 预览与 dual encode 相机源后端选择的 Filter/RGBA 处理路线。
/// </summary>
public enum CameraGpuFilterRoute
{
    /// <summary>解码输出 D3D11 纹理直接绘制（零拷贝最快路径）。</summary>
    DirectDecoderTexture,

    /// <summary>单 GPU 中间纹理。最多一次内部 blit，且不经 CPU 像素。</summary>
    OneGpuIntermediate,

    /// <summary>只能发布为软件 BGRA（显式梯子终点）。</summary>
    SoftwareBgraFallback
}

/// <summary>
/// 相机 effect、通用 filter 与 GPU AI 处理器的路线归约：
/// 全都没有时直接使用解码纹理，否则走单 GPU 中间纹理。
/// </summary>
public static class CameraGpuFilterRoutePolicy
{
    /// <summary>
    /// Any single effect, filter or AI processor forces the intermediate texture; only all three
    /// absent allows direct drawing.
    /// </summary>
    public static CameraGpuFilterRoute Classify(
        bool hasCameraEffects,
        bool hasGenericFilters,
        bool hasGpuAiProcessor)
        => (hasCameraEffects, hasGenericFilters, hasGpuAiProcessor) switch
        {
            (false, false, false) => CameraGpuFilterRoute.DirectDecoderTexture,
            _ => CameraGpuFilterRoute.OneGpuIntermediate
        };
}
