using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// User-facing per-camera preset for the project-level VirtualCamera panel.
/// Lives next to
/// <see cref="VirtualCameraSettings"/> in <c>settings.json</c>.
///
/// New optional fields always default to the pre-option runtime behavior.
/// </summary>
public sealed class VirtualCameraEntry
{
    /// <summary>DirectShow device path that ties this entry to a specific channel instance.
    /// Always store through this property so a null from disk deserialization is coerced to
    /// <see cref="string.Empty"/>.</summary>
    public string DevicePath
    {
        // This keeps the getter from ever returning null, even when deserialization assigns a
        // null.
        get => _devicePath;
        set => _devicePath = value ?? string.Empty;
    }
    private string _devicePath = string.Empty;

    /// <summary>Convenience name shown in the panel header / combo box for this channel. Defaults
    /// to "CallaVia Virtual Camera".</summary>
    public string Name { get; set; } = "CallaVia Virtual Camera";

    /// <summary>True when the channel is currently running. Saved with the file so re-opening a
    /// project restores the same camera topology without the user re-clicking Start.</summary>
    public bool Enabled { get; set; }

    /// <summary>Which content source the channel runs.</summary>
    public VCamContentSource ContentSource { get; set; }

    /// <summary>Normalized crop X (0–1) into the content source. Defaults to 0 (no offset).</summary>
    public double CropX { get; set; }

    /// <summary>Normalized crop Y (0–1) into the content source. Defaults to 0 (no offset).</summary>
    public double CropY { get; set; }

    /// <summary>Normalized crop width (0–1) of the content source. Defaults to 1 (full width).</summary>
    public double CropWidth { get; set; } = 1.0;

    /// <summary>Normalized crop height (0–1) of the content source. Defaults to 1 (full height).</summary>
    public double CropHeight { get; set; } = 1.0;

    /// <summary>Horizontal mirror flag. When true the chosen
    /// channel renders a left-right mirror of its content source.</summary>
    public bool FlipHorizontal { get; set; }

    /// <summary>Optional filter chain to apply between content source and output sinks. Empty list
    /// means passthrough. A missing entry deserializes as an empty list, so older
    /// <c>settings.json</c> files load unchanged.</summary>
    public List<FilterConfig> Filters { get; set; } = new();

    /// <summary>
    /// The parameterless constructor is kept for deserialization, and the field initializers give
    /// each missing value its default.
    /// </summary>
    public VirtualCameraEntry()
    {
    }
}
