using System.Text.Json.Serialization;

namespace CallaVia.Studio.Recording.VirtualCamera
{
    /// <summary>
    /// Settings for virtual camera integration
    /// </summary>
    public class VirtualCameraSettings
    {
        /// <summary>
        /// Enable virtual camera output
        /// </summary>
        public bool EnableVirtualCamera { get; set; } = true;
        
        /// <summary>
        /// Name of the primary virtual camera device
        /// </summary>
        public string PrimaryCameraName { get; set; } = "CallaVia Virtual Camera";
        
        /// <summary>
        /// Name of the mirrored virtual camera device
        /// </summary>
        public string MirroredCameraName { get; set; } = "CallaVia Virtual Camera (Mirrored)";
        
        /// <summary>
        /// Enable mirrored virtual camera
        /// </summary>
        public bool EnableMirroredCamera { get; set; } = false;
        
        /// <summary>
        /// Auto-register COM server for OBS DLL
        /// </summary>
        public bool AutoRegisterCOM { get; set; } = true;
        
        /// <summary>
        /// Frame buffer size for smooth delivery
        /// </summary>
        public int FrameBufferSize { get; set; } = 3;
        
        /// <summary>
        /// Connection timeout in milliseconds
        /// </summary>
        public int ConnectionTimeout { get; set; } = 5000;
        
        /// <summary>
        /// Application output quality level
        /// Low - Skip frames, optimal frame rate
        /// Medium - Balanced quality and stability  
        /// High - Full quality, no skipping
        /// </summary>
        public VirtualCameraQuality Quality { get; set; } = VirtualCameraQuality.Ultra;
        
        /// <summary>
        /// Override application render resolution (0 = auto from window size)
        /// </summary>
        public int OverrideWidth { get; set; } = 0;
        
        /// <summary>
        /// Override application render resolution (0 = auto from window size)
        /// </summary>
        public int OverrideHeight { get; set; } = 0;
        
        /// <summary>
        /// Target application frame rate (0 = auto by quality)
        /// </summary>
        public int TargetFrameRate { get; set; } = 0;
        
        /// <summary>
        /// Determines whether to disable frame skipping for high quality modes
        /// </summary>
        [JsonIgnore]
        public bool DisableFrameSkipping => Quality == VirtualCameraQuality.High || Quality == VirtualCameraQuality.Ultra;
        
        /// <summary>
        /// Gets the frame skipping threshold based on quality
        /// </summary>
        [JsonIgnore]
        public int FrameSkipThreshold => Quality switch
        {
            VirtualCameraQuality.Low => 3,     // Skip 2/3 of frames for optimal FPS
            VirtualCameraQuality.Medium => 2,  // Skip 1/2 of frames for balance
            VirtualCameraQuality.High => 0,    // No frame skipping for maximum quality
            VirtualCameraQuality.Ultra => 0,   // No frame skipping for ultra quality
            _ => 2  // Medium as default
        };
    }
}
