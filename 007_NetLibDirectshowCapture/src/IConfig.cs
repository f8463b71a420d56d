using NetLibDirectshowCapture;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Interface of a device configuration
    /// </summary>
    public interface IConfig : IDeviceId
    {
        /// <summary>
        /// Defines if the default configuration of the device is used
        /// </summary>
        bool UseDefaultConfig
        {
            // Marshalled as a single byte so the value matches a one-byte native bool; the default
            // four-byte bool marshalling would not.
            [return: MarshalAs(UnmanagedType.U1)]
            get;
            // The setter takes the same one-byte form, so reads and writes agree.
            [param: MarshalAs(UnmanagedType.U1)]
            set;
        }
    }
}
