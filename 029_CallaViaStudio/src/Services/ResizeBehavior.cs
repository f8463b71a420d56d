namespace CallaVia.Studio.Services;

/// <summary>
/// Selects which geometry a resize preview tracks for a given element kind.
/// </summary>
public enum ResizeBehavior
{
    /// <summary>用 Width/Height 矩形预览（图像、矩形等）</summary>
    Bounds,

    /// <summary>直接用 HitTestPoints（直线、箭头）</summary>
    Points,

    /// <summary>StartPoint → EndPoint（双向端点；线段、曲线、箭头）</summary>
    Endpoints,

    /// <summary>Resized only with its aspect ratio kept.</summary>
    ProportionalOnly,

    /// <summary>Not resized.</summary>
    Locked,
}
