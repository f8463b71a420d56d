using System.Drawing;

namespace CallaVia.Studio.Camera
{
    /// <summary>
    /// monitor devices
    /// </summary>
    public sealed class Monitor
    {
        /// <summary>
        /// name
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// friendly name
        /// </summary>
        public string FriendlyName { get; set; } = "";

        /// <summary>
        /// path
        /// </summary>
        public string Path { get; set; } = "";

        /// <summary>
        /// rect
        /// </summary>
        public Rectangle Rect { get; set; }

        /// <summary>
        /// primary
        /// </summary>
        public bool Primary { get; set; }
    }
}
