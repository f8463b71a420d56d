using System;

namespace CallaVia.Studio.Audio
{
    /// <summary>
    /// Helper class for desktop audio capture
    /// </summary>
    public static class DesktopAudioHelper
    {
        /// <summary>
        /// Detect a suitable desktop audio capture device
        /// </summary>
        public static AudioDevice DetectDesktopAudioDevice()
        {
            try
            {
                var inputDevices = PureFFmpegAudioDeviceManager.GetInputAudioDevices();
                
                // First, look for virtual audio capturer on Windows
                var virtualCapturer = inputDevices.FirstOrDefault(d => 
                    d.Name.Contains("virtual-audio-capturer", StringComparison.OrdinalIgnoreCase));
                
                if (virtualCapturer != null)
                    return virtualCapturer;
                
                // Look for Stereo Mix and other loopback devices
                var alternativeDevices = new[] { "stereo mix", "wave out mix", "what u hear", "loopback", "vb-audio virtual cable", "voicemeeter" };
                // Array order sets priority: an earlier name in the list is chosen over a later
                // one even if both devices exist.
                foreach (var alternative in alternativeDevices)
                {
                    var device = inputDevices.FirstOrDefault(d => 
                        d.Name.Contains(alternative, StringComparison.OrdinalIgnoreCase));
                    if (device != null)
                        return device;
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Check if desktop audio capture is available
        /// </summary>
        public static bool IsDesktopAudioAvailable()
        {
            // Each call enumerates devices again rather than reusing a cached result.
            return DetectDesktopAudioDevice() != null;
        }
    }
}
