namespace CallaVia.Studio.Engine.Projection;

/// <summary>指针工具作用区域：中心、半径，以及是否为删除（×）标记。</summary>
internal readonly record struct ProjectionToolAreaIndicator(
    int PointerId,
    float X,
    float Y,
    float RadiusX,
    float RadiusY,
    bool IsDeletion);
