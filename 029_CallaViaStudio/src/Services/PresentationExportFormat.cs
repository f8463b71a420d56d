namespace CallaVia.Studio.Services;

/// <summary>
/// 项目无关的演示文稿导出格式。<c>.vlsp</c> 使用原有 CallaVia v4 ZIP 写入路径；
/// 兼容格式委托给对应的 Presentation 转换器，因此约束/媒体/运行状态校验保持一致。
/// </summary>
public enum PresentationExportFormat
{
    /// <summary>
    /// Vlsp uses the v4 ZIP writer; the other formats go through their presentation converters.
    /// </summary>
    Pptx,
    Vlsp,
    Jpres,
    Pdf
}
