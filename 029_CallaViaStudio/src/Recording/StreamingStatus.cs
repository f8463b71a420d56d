using System.ComponentModel;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Current status of a live stream.
/// </summary>
public enum StreamingStatus
{
    /// <summary>
    /// Stream is stopped.
    /// </summary>
    [Description("Остановлена")]
    Stopped,

    /// <summary>
    /// Connecting to the server.
    /// </summary>
    [Description("Подключение...")]
    Connecting,

    /// <summary>
    /// Stream is live.
    /// </summary>
    [Description("В эфире")]
    Streaming,

    /// <summary>
    /// Stream encountered an error.
    /// </summary>
    [Description("Ошибка")]
    Error,

    /// <summary>
    /// Reconnecting to the server.
    /// </summary>
    [Description("Переподключение...")]
    Reconnecting
}
