namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// An element's box as fractions of the slide (0..1 on each axis), with its rotation in degrees.
/// </summary>
public sealed record ElementBounds(double X, double Y, double Width, double Height, double Rotation = 0);
