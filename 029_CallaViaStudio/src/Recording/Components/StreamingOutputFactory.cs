using System;
using System.Runtime.InteropServices;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Factory for creating appropriate streaming output implementation based on platform
    /// </summary>
    public static class StreamingOutputFactory
    {
        /// <summary>
        /// Creates a streaming output instance suitable for the current platform
        /// </summary>
        public static IFrameOutput Create(StreamingSettings settings, int width, int height, int frameRate)
        {
            // Settings are checked on every platform, so null throws even where no output is
            // created.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Use Windows RTMP implementation on Windows
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new WindowsRTMPStreamOutput(settings, width, height, frameRate);
            }

            // No streaming output is available on other platforms
            return null!;
        }
    }
}
