/*
 * Exposes one NDI receiver as a source of both video and audio by wrapping it in a frame provider
 * and an audio provider. The source takes ownership of the receiver: Dispose unbinds both
 * providers before disposing the receiver they read from.
 */
using System;

namespace CallaVia.Studio.Recording.MediaSources;

public sealed class NdiMediaSource : CallaVia.Studio.Engine.Interfaces.IMediaSource, IDisposable, CallaVia.Studio.Domain.Elements.IProvidersSource
{
    private readonly CallaVia.Studio.Ndi.NdiReceiver _receiver;
    private readonly CallaVia.Studio.Engine.Providers.NdiFrameProvider _provider;
    private readonly CallaVia.Studio.Engine.Providers.NdiAudioProvider _audioProvider;
    private volatile bool _disposed;
    public CallaVia.Studio.Engine.Interfaces.MediaCapabilities Capabilities { get { return CallaVia.Studio.Engine.Interfaces.MediaCapabilities.Video | CallaVia.Studio.Engine.Interfaces.MediaCapabilities.Audio; } }
    public CallaVia.Studio.Engine.SceneGraph.IFrameSource? VideoProvider { get { return _provider; } }
    public CallaVia.Studio.Audio.IAudioProvider? AudioProvider { get { return _audioProvider; } }
    public event Action? ProvidersChanged;
    public NdiMediaSource(CallaVia.Studio.Ndi.NdiReceiver receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        _receiver = receiver;
        _provider = new CallaVia.Studio.Engine.Providers.NdiFrameProvider(receiver);
        _audioProvider = new CallaVia.Studio.Engine.Providers.NdiAudioProvider(receiver);
    }
    public void Dispose()
    {
        // A repeated Dispose returns here, so the providers are unbound and the receiver disposed
        // only once.
        if (_disposed)
            return;
        _disposed = true;
        _provider.Unbind();
        _audioProvider.Unbind();
        _receiver.Dispose();
    }
}
