/*
 * Pairs the incoming and outgoing tangents of one key frame. The With and Without helpers return
 * copies that switch one side on or off and keep the stored tangent.
 */
namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 单关键帧的贝塞尔进出句柄对，UseIn/UseOut 表示对应一侧是否启用。
/// </summary>
public readonly record struct BezierHandles(
    BezierTangent In,
    BezierTangent Out,
    bool UseIn = true,
    bool UseOut = true)
{
    public static BezierHandles Auto => new(BezierTangent.Auto, BezierTangent.Auto, true, true);

    /// <summary>
    /// In points back by dt and out points forward by dt, both with no value change.
    /// </summary>
    public static BezierHandles Linear(float dt) => new(BezierTangent.Linear(-dt), BezierTangent.Linear(dt));

    public BezierHandles WithIn(BezierTangent v) => new(v, Out, UseIn: true, UseOut);

    public BezierHandles WithOut(BezierTangent v) => new(In, v, UseIn, UseOut: true);

    public BezierHandles WithoutIn() => new(In, Out, UseIn: false, UseOut);

    public BezierHandles WithoutOut() => new(In, Out, UseIn, UseOut: false);
}
