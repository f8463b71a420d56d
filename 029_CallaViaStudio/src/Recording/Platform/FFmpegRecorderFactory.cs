using Avalonia;
using CallaVia.Studio.Recording.Base;

namespace CallaVia.Studio.Recording.Platform;

/// <summary>
/// Фабрика для создания движка записи с гарантированной мультиплатформенностью
/// FFmpeg поддерживается на Windows, macOS и Linux
/// </summary>
static class FFmpegRecorderFactory
{
    /// <summary>
    /// Создает универсальный движок записи, который работает на любой платформе
    /// </summary>
    public static MediaCaptureEngine Create(Visual target, int w, int h, RecorderSettings settings, StreamingSettings streamingSettings = null)
    {
        // No platform check is made here; the same engine type is returned on every OS.
        return new UniversalMediaCaptureEngine(target, w, h, settings, streamingSettings);
    }
}
