using NetLibDirectshowCapture;

namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Interface of all devices to identifi themselfs
    /// </summary>
    public interface IDeviceId
    {/// <summary>
     /// Name of device
     /// </summary>
        string Name
        {
            // The name alone may not be unique across devices; Path identifies the device itself.
            get;
            set;
        }
        /// <summary>
        /// Path of device
        /// </summary>
        string Path
        {
            // Path identifies the device, so two devices may share a Name but still differ here.
            get;
            set;
        }

    }
}
