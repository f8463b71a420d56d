namespace CallaVia.Studio.ViewModels;

/// <summary>A user-selectable clockwise capture rotation.</summary>
public sealed class CameraRotationOption
{
    /// <summary>Creates an option from an atomically representable clockwise angle.</summary>
    /// <param name="degrees">0, 90, 180, or 270 degrees clockwise.</param>
    public CameraRotationOption(int degrees)
    {
        // Only the four quarter turns are accepted, so every instance maps to an exact rotation
        // and anything else fails at construction rather than at capture time.
        if (degrees is not (0 or 90 or 180 or 270)) throw new ArgumentOutOfRangeException(nameof(degrees));

        Degrees = degrees;
    }

    /// <summary>Clockwise rotation in degrees.</summary>
    public int Degrees { get; }

    /// <summary>Language-neutral angle label.</summary>
    public string DisplayName => $"{Degrees}°";
}
