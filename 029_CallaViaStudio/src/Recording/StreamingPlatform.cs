using System.ComponentModel;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Target platform of a live stream.
/// </summary>
public enum StreamingPlatform
{
    /// <summary>
    /// Custom server.
    /// </summary>
    [Description("Пользовательская")]
    Custom,

    /// <summary>
    /// YouTube Live.
    /// </summary>
    [Description("YouTube Live")]
    YouTube,

    /// <summary>
    /// Twitch.
    /// </summary>
    [Description("Twitch")]
    Twitch,

    /// <summary>
    /// VK Video.
    /// </summary>
    [Description("ВК Видео")]
    VKVideo,

    /// <summary>
    /// Rutube.
    /// </summary>
    [Description("Рутуб")]
    Rutube
}
