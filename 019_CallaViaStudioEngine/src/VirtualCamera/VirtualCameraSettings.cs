using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Virtual Camera settings — backs the virtual camera panel.
/// Persisted in <c>settings.json</c>.
/// </summary>
public class VirtualCameraSettings
{
    /// <summary>Output width. 0 = match canvas (engine session, current default).</summary>
    public int OverrideWidth { get; set; } = 0;

    /// <summary>Output height. 0 = match canvas (engine session, current default).</summary>
    public int OverrideHeight { get; set; } = 0;

    /// <summary>Target frame rate. 0 = match engine session (default).</summary>
    public int TargetFrameRate { get; set; } = 0;

    /// <summary>True when frame skipping is disabled, i.e. when <see cref="Quality"/> is
    /// <see cref="VirtualCameraQuality.High"/> or <see cref="VirtualCameraQuality.Ultra"/>.</summary>
    [JsonIgnore]
    public bool DisableFrameSkipping => Quality is VirtualCameraQuality.High or VirtualCameraQuality.Ultra;

    /// <summary>Frame skip threshold for outer sync error (number of frames).</summary>
    [JsonIgnore]
    public int FrameSkipThreshold => Quality switch
    {
        VirtualCameraQuality.Low => 3,
        VirtualCameraQuality.Medium => 2,
        VirtualCameraQuality.High => 0,
        VirtualCameraQuality.Ultra => 0,
        _ => 2
    };

    /// <summary>List of virtual camera instances. Empty list = no cameras configured.</summary>
    public List<VirtualCameraEntry> Cameras { get; set; } = new()
    {
        new VirtualCameraEntry { Name = "CallaVia Virtual Camera" }
    };

    /// <summary>True when the engine registers the virtual camera automatically.</summary>
    public bool AutoRegisterCOM { get; set; } = true;

    /// <summary>Size of the frame buffer ring (number of frames preloaded per device).</summary>
    public int FrameBufferSize { get; set; } = 3;

    /// <summary>
    /// Connection timeout in milliseconds. Default 5000ms (5 seconds).
    /// </summary>
    public int ConnectionTimeout { get; set; } = 5000;

    /// <summary>Quality preset for virtual camera (Low / Medium / High / Ultra).
    /// Ultra disables all frame skipping for recording use cases.</summary>
    public VirtualCameraQuality Quality { get; set; } = VirtualCameraQuality.Ultra;
}
