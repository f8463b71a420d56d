/*
 * Exposes an animated GIF scene element as a video-only media source by delegating frames and
 * transport commands to a GIF frame provider. Transport calls throw once the source is disposed,
 * and the provider's playback-state changes are re-raised to observers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Recording.MediaSources;

public sealed class GifMediaSource : CallaVia.Studio.Engine.Interfaces.IMediaSource, IDisposable, CallaVia.Studio.Domain.Elements.IProvidersSource, CallaVia.Studio.Interfaces.IMediaTransport, CallaVia.Studio.Interfaces.IMediaControllable
{
    private readonly CallaVia.Studio.Engine.Providers.GifFrameProvider _provider;
    /// <summary>
    /// Zero while live and one after Dispose; it is an int so that Interlocked.Exchange can flip it
    /// exactly once.
    /// </summary>
    private int _disposed;
    public CallaVia.Studio.Engine.Interfaces.MediaCapabilities Capabilities { get { return CallaVia.Studio.Engine.Interfaces.MediaCapabilities.Video; } }
    public CallaVia.Studio.Engine.SceneGraph.IFrameSource? VideoProvider { get { return _provider; } }
    public CallaVia.Studio.Audio.IAudioProvider? AudioProvider { get { return null; } }
    public bool IsPlaying { get { return _provider.IsPlaying; } }
    public bool IsLooping { get { return _provider.IsLooping; } }
    public TimeSpan Position { get { return _provider.Position; } }
    public TimeSpan Duration { get { return _provider.Duration; } }
    public event Action? ProvidersChanged;
    public event Action? TransportStateChanged;
    public GifMediaSource(CallaVia.Studio.Domain.Elements.SceneElement element, Action? onFrameReceived = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        _provider = new CallaVia.Studio.Engine.Providers.GifFrameProvider(element, onFrameReceived);
        _provider.PlaybackStateChanged += OnPlaybackStateChanged;
    }
    /// <summary>
    /// Each transport call checks the flag first, so use after Dispose raises
    /// ObjectDisposedException and never reaches the disposed provider.
    /// </summary>
    public void Play() { ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this); _provider.Play(); }
    public void Pause() { ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this); _provider.Pause(); }
    public void Stop() { ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this); _provider.Stop(); }
    public Task SeekAsync(TimeSpan position) { ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this); return _provider.SeekAsync(position); }

    private void OnPlaybackStateChanged()
    {
        Action? observers = TransportStateChanged;
        if (observers is null)
        {
            return;
        }

        // Each observer is invoked separately so that one failing handler is logged and the
        // remaining handlers still run.
        foreach (Delegate invocation in observers.GetInvocationList())
        {
            try { ((Action)invocation)(); }
            catch (Exception exception) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("GifMediaSource", $"TransportStateChanged observer failed: {exception}"); }
        }
    }
    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call, even among concurrent ones,
        // unsubscribes and disposes the provider.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _provider.PlaybackStateChanged -= OnPlaybackStateChanged;
        _provider.Dispose();
    }
}
