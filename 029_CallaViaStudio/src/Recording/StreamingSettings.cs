using System;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Настройки стриминга для записи
/// </summary>
public class StreamingSettings
{
    /// <summary>
    /// Включена/выключена стрим-запись
    /// </summary>
    public bool IsEnabled { get; set; } = false;
    
    /// <summary>
    /// RTMP URL сервера (например: rtmp://a.rtmp.youtube.com/live2)
    /// </summary>
    public string RtmpUrl { get; set; } = "";
    
    /// <summary>
    /// Ключ потока (например: your_stream_key)
    /// </summary>
    public string StreamKey { get; set; } = "";
    
    /// <summary>
    /// Битрейт стрима в кбит/с (для трансляции может быть выше чем для записи)
    /// </summary>
    public int StreamingBitrate { get; set; } = 2500;
    
    /// <summary>
    /// Включена ли аудиоконвертация для стрима
    /// </summary>
    public bool EnableAudio { get; set; } = true;
    
    /// <summary>
    /// Аудиоустройство для стрима (использует ту же логику что и запись)
    /// </summary>
    public AudioDevice? AudioDevice { get; set; }
    
    /// <summary>
    /// Устройство десктоп звука для стрима
    /// </summary>
    public AudioDevice? DesktopAudioDevice { get; set; }
    
    /// <summary>
    /// Включен ли десктоп звук в стриме
    /// </summary>
    public bool EnableDesktopAudio { get; set; }
    
    /// <summary>
    /// Включен ли второй микрофон в стриме
    /// </summary>
    public bool EnableSecondMicrophone { get; set; }
    
    /// <summary>
    /// Устройство второго микрофона для стрима
    /// </summary>
    public AudioDevice? SecondMicrophoneDevice { get; set; }
    
    /// <summary>
    /// Платформа стриминга
    /// </summary>
    public StreamingPlatform Platform { get; set; }
    
    /// <summary>
    /// Громкость микрофона в стриме (0.0 - 1.0)
    /// </summary>
    public double MicrophoneVolume { get; set; } = 1.0;
    
    /// <summary>
    /// Громкость десктоп звука в стриме (0.0 - 1.0)
    /// </summary>
    public double DesktopAudioVolume { get; set; } = 1.0;
    
    /// <summary>
    /// 🆕 ВТОРОЙ МИКРОФОН: Громкость второго микрофона в стриме (0.0 - 1.0)
    /// </summary>
    public double SecondMicrophoneVolume { get; set; } = 1.0;

    /// <summary>
    /// Битрейт аудио в кбит/с
    /// </summary>
    public int AudioBitrate { get; set; } = 128;
    
    /// <summary>
    /// Разрешение стрима (обычно ниже чем записи для экономии трафика)
    /// </summary>
    public int StreamingWidth { get; set; } = 1280;
    /// <summary>
    /// Pairs with StreamingWidth under the resolution summary above, giving a default of 1280x720.
    /// </summary>
    public int StreamingHeight { get; set; } = 720;
    
    /// <summary>
    /// Частота кадров стрима (обычно ниже чем записи для стабильности)
    /// </summary>
    public int StreamingFrameRate { get; set; } = 30;
    
    /// <summary>
    /// Preset кодирования для стрима
    /// </summary>
    public string StreamingPreset { get; set; } = "veryfast";
    
    /// <summary>
    /// Тайм-аут подключения в секундах
    /// </summary>
    public int ConnectionTimeout { get; set; } = 30;
    
    /// <summary>
    /// Размер буфера в секундах
    /// </summary>
    public int BufferSize { get; set; } = 2;
    
    /// <summary>
    /// Включить автоматическое переподключение при потере соединения
    /// </summary>
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Получить полный RTMP URL с ключом
    /// </summary>
    public string GetFullRtmpUrl()
    {
        // Both parts are required; if either is null or empty the result is an empty string rather
        // than a URL missing its key.
        if (string.IsNullOrEmpty(RtmpUrl) || string.IsNullOrEmpty(StreamKey))
            return "";
            
        return RtmpUrl.TrimEnd('/') + "/" + StreamKey;
    }
    
    /// <summary>
    /// Создать настройки с предустановленными параметрами для платформы
    /// </summary>
    public static StreamingSettings GetPlatformPreset(StreamingPlatform platform)
    {
        // None of the presets sets StreamKey, so GetFullRtmpUrl returns an empty string until a
        // key is assigned. Audio, timeout and buffer settings keep the class defaults. Any
        // platform without its own arm gets a plain instance whose Platform stays at the enum's
        // default value, not the value passed in.
        return platform switch
        {
            StreamingPlatform.YouTube => new StreamingSettings
            {
                RtmpUrl = "rtmp://a.rtmp.youtube.com/live2",
                StreamingBitrate = 2500,
                StreamingWidth = 1280,
                StreamingHeight = 720,
                StreamingFrameRate = 30,
                StreamingPreset = "veryfast",
                Platform = StreamingPlatform.YouTube
            },
            StreamingPlatform.Twitch => new StreamingSettings
            {
                RtmpUrl = "rtmp://live.twitch.tv/app",
                StreamingBitrate = 3000,
                StreamingWidth = 1920,
                StreamingHeight = 1080,
                StreamingFrameRate = 30,
                StreamingPreset = "veryfast",
                Platform = StreamingPlatform.Twitch
            },
            StreamingPlatform.VKVideo => new StreamingSettings
            {
                RtmpUrl = "rtmp://rtmp.vkuservideo.net/live",
                StreamingBitrate = 2000,
                StreamingWidth = 1280,
                StreamingHeight = 720,
                StreamingFrameRate = 30,
                StreamingPreset = "veryfast",
                Platform = StreamingPlatform.VKVideo
            },
            _ => new StreamingSettings() // Custom - default values
        };
    }
}
