/*
 * Holds the compositor's output settings: an optional init-only scene size, frame dimensions and
 * rate, audio layout, drop policy and thread priority. Defaults are 1920x1080 at 30 fps, with 48
 * kHz stereo on one track.
 */
namespace CallaVia.Studio.Engine.Output;

using CallaVia.Studio.Domain;

public sealed class CompositorConfig
{
    public Size2D? SceneSize { get; init; }

    private int _width = 1920;
    /// <summary>
    /// Width, Height and Fps throw ArgumentOutOfRangeException on zero or negative values, and the
    /// previous value stays in place.
    /// </summary>
    public int Width
    {
        get => _width;
        set => _width = value <= 0 ? throw new ArgumentOutOfRangeException(nameof(Width), "Width must be positive") : value;
    }

    private int _height = 1080;
    public int Height
    {
        get => _height;
        set => _height = value <= 0 ? throw new ArgumentOutOfRangeException(nameof(Height), "Height must be positive") : value;
    }

    private int _fps = 30;
    public int Fps
    {
        get => _fps;
        set => _fps = value <= 0 ? throw new ArgumentOutOfRangeException(nameof(Fps), "Fps must be positive") : value;
    }
    public int SampleRate { get; set; } = 48000;
    public int AudioChannels { get; set; } = 2;
    public int AudioTrackCount { get; set; } = 1;

    public DropPolicy DropPolicy { get; set; }
    public ThreadPriority CompositorThreadPriority { get; set; } = ThreadPriority.AboveNormal;
}
