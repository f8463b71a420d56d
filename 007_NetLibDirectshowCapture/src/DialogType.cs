namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Defines all dialogs that can be shown to the user to provide an easy way for configuration
    /// </summary>
    public enum DialogType
    {
        /// <summary>
        /// Dialog to configure video settings 
        /// </summary>
        ConfigVideo,
        /// <summary>
        /// Dialog to configure audio settings
        /// </summary>
        ConfigAudio,
        /// <summary>
        /// Dialog to configure crossbar settings
        /// </summary>
        ConfigCrossbar,
        /// <summary>
        /// Second dialog to configure crossbar settings
        /// </summary>
        ConfigCrossbar2,
    }
}
