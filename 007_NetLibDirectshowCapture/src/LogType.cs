using NetLibDirectshowCapture;

namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Defines all types that a entry of a log can have
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Indicate a critcal error
        /// </summary>
        Error,
        /// <summary>
        /// Indicate a warning
        /// </summary>
        Warning,
        /// <summary>
        /// Indicate a info
        /// </summary>
        Info,
        /// <summary>
        /// Indicate debug information
        /// </summary>
        Debug
    }
}
