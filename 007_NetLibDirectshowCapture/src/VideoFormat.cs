namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Defines all Formats a Video can have
    /// </summary>
    public enum VideoFormat
    {
        Any,
        Unknown,
        /// <summary>
        /// RGB formats; RGB and XRGB name the 32-bit ones with and without alpha
        /// </summary>
        ARGB32 = 100,
        RGB32,
        RGB24,
        RGB = ARGB32,
        XRGB = RGB32,
        /// <summary>
        /// Planar YUV formats
        /// </summary>
        I420 = 200,
        NV12,
        YV12,
        Y800,
        /// <summary>
        /// Packed YUV formats
        /// </summary>
        YVYU = 300,
        YUY2,
        UYVY,
        HDYC,
        /// <summary>
        /// Encoded formats
        /// </summary>
        MJPG = 400,
        H264
    }
}
