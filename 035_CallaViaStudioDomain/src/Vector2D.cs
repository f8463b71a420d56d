namespace CallaVia.Studio.Domain;

/// <summary>
/// Double-precision 2D vector (offsets, deltas, scene points).
/// </summary>
public readonly record struct Vector2D(double X, double Y);
