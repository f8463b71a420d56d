namespace NetLibDirectshowCapture
{
    /// <summary>
    /// Defines all modes the library can use to play audio
    /// </summary>
    public enum AudioMode
    {
        /// <summary>
        /// Mode uses Windows Direct x framework to play sound
        /// </summary>
        Capture,
        /// <summary>
        /// Mode uses only Direct sound to play audio stream
        /// </summary>
        DirectSound,
        /// <summary>
        /// Mode uses only WaveOut to play audio stream. That can cause delay of playback
        /// </summary>
        WaveOut
    }

}
