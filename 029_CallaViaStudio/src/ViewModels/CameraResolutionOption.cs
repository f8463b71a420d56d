namespace CallaVia.Studio.ViewModels;

/// <summary>One selectable camera frame description.</summary>
public sealed record CameraResolutionOption(int Width, int Height, uint? FieldDominance)
{
    /// <summary>Displays the resolution without translated noun text.</summary>
    public override string ToString()
    {
        // Any field dominance not listed here, including null, gives no suffix, so the label reads
        // as plain width × height.
        string suffix = FieldDominance switch
        {
            1819244402u or 1970303090u => "i",
            1886547815u => "p",
            1886610976u => "PsF",
            _ => string.Empty,
        };
        return $"{Width} × {Height}{suffix}";
    }
}
