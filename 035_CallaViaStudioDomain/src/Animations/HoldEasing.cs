namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Step interpolation: holds the value at 0 for the entire leg and flips
/// to the destination only at the leg end. Useful for discrete state changes (camera cut,
/// shape swap) where the "frame in between" must not blend.
/// </summary>
public sealed class HoldEasing : IEasing
{
    public static HoldEasing Instance { get; } = new();

    private HoldEasing() { }

    /// <summary>
    /// Only progress at or above 1 jumps to the destination, so the whole leg before it stays at 0.
    /// </summary>
    public float Ease(float progress) => progress >= 1f ? 1f : 0f;
}
