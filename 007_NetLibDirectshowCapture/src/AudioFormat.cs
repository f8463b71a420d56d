namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Defines all Formats a Audio can have
    /// </summary>
    public enum AudioFormat
    {
        /// <summary>
        /// Any format
        /// </summary>
        Any,
        /// <summary>
        /// Fallback if format was not detected
        /// </summary>
        Unknown,
        /// <summary>
        /// 16 Bit per sample AudioFormat. 
        /// </summary>
        Wave16bit = 100,
        /// <summary>
        /// 32 Bit per sample AudioFormat. 
        /// </summary>
        WaveFloat,
        /// <summary>
        /// AAC AudioFormat
        /// </summary>
        AAC = 200,
        /// <summary>
        /// AC3 AudioFormat
        /// </summary>
        AC3,
        /// <summary>
        /// MPGA AudioFormat
        /// </summary>
        MPGA
    }
}
