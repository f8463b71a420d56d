/*
 * An explicit zero offset on both axes cannot be told apart from Auto, because Auto is the default
 * value.
 */
namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 单侧贝塞尔控制点相对关键帧的偏移量（delta_time, delta_value）。
/// 两个分量均为零时表示自动句柄。
/// </summary>
public readonly record struct BezierTangent(float DeltaTime, float DeltaValue)
{
    public static BezierTangent Auto => default;

    public static BezierTangent Linear(float halfDt) => new(halfDt, 0f);

    public bool IsAuto => DeltaTime == 0 && DeltaValue == 0;
}
