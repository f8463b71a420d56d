namespace CallaVia.Studio.Domain;

/// <summary>How image content is scaled into its element bounds.</summary>
public enum ImageStretch
{
    /// <summary>
    /// Members are stored by ordinal, so append new stretch modes rather than reorder these.
    /// </summary>
    None,
    Fill,
    Uniform,
    UniformToFill,
}
