/*
 * Wraps media producers as recording media sources. VideoMediaSource takes each frame from a
 * NewMediaPlayerControl and hands it to a VideoFrameProvider by the first path the frame supports:
 * D3D11 texture, shared decoded surface, NV12 bytes, then bitmap. It also republishes the player's
 * audio provider through VideoAudioProviderPublication. WebRtcMediaSource pairs a receiver with
 * frame and audio providers and guards an optional program-preview handle against disposal running
 * at the same time. WebRtcPlaceholderMediaSource copies a checked BGRA frame into a static bitmap
 * provider. Each Dispose claims a state flag first, so repeated calls return early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Controls;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine;
using SkiaSharp;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Interfaces;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Recording.MediaSources
{
public sealed class VideoMediaSource : IMediaSource, IMediaControllable, IMediaPlaybackSnapshotProvider
{
    private readonly NewMediaPlayerControl _player;
    private readonly VideoFrameProvider? _videoProvider;
    private readonly bool _audioOnly;
    private readonly VideoAudioProviderPublication _audioProviderPublication;
    /// <summary>
    /// Registration with the player that calls OnD3D11FrameEpochInvalidating when a D3D11 frame
    /// epoch is retired; disposing it ends those calls.
    /// </summary>
    private IDisposable? _frameEpochOwnerRegistration;
    /// <summary>
    /// CPU preview lease taken from the player by the provider's acquire callback and released by
    /// its release callback.
    /// </summary>
    private IDisposable? _playerPreviewLease;
    /// <summary>
    /// Detach delegate returned by WireVideoFrames; invoking it removes the FrameAvailable handler.
    /// </summary>
    private Action? _unwireFrames;
    /// <summary>
    /// 0 while live, 1 once Dispose has claimed the source; it goes back to 0 if cleanup throws.
    /// </summary>
    private int _disposeState;

    public event Action? ProvidersChanged;

    public VideoMediaSource(NewMediaPlayerControl player, Action? onFrameReceived = null, bool audioOnly = false)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        _audioOnly = audioOnly;

        try
        {
            if (!audioOnly)
            {
                // The release callback swaps the lease out with Interlocked.Exchange, so a second
                // or concurrent release finds null and disposes nothing.
                _videoProvider = new VideoFrameProvider(
                    () => _playerPreviewLease = _player.AcquireCpuPreviewLease(),
                    () => Interlocked.Exchange(ref _playerPreviewLease, null)?.Dispose());
                _frameEpochOwnerRegistration = _player.RegisterD3D11FrameEpochOwner(OnD3D11FrameEpochInvalidating);
                _unwireFrames = WireVideoFrames(player, _videoProvider, onFrameReceived);
            }

            _audioProviderPublication =
                new VideoAudioProviderPublication(_player);
            _audioProviderPublication.Changed += OnAudioProviderChanged;
            _player.TransportStateChanged += OnTransportStateChanged;
        }
        catch
        {
            _unwireFrames?.Invoke();
            _unwireFrames = null;
            _frameEpochOwnerRegistration?.Dispose();
            _frameEpochOwnerRegistration = null;
            if (_audioProviderPublication is not null)
            {
                _audioProviderPublication.Changed -= OnAudioProviderChanged;
                _audioProviderPublication.Dispose();
            }

            _player.TransportStateChanged -= OnTransportStateChanged;
            _videoProvider?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Audio-only sources report only Audio, matching the null VideoProvider they expose.
    /// </summary>
    public MediaCapabilities Capabilities =>
        _audioOnly
            ? MediaCapabilities.Audio
            : MediaCapabilities.Video | MediaCapabilities.Audio;
    public IFrameSource? VideoProvider => _videoProvider;
    /// <summary>
    /// Becomes null once the publication is disposed, because disposal clears its cached provider.
    /// </summary>
    public IAudioProvider? AudioProvider => _audioProviderPublication?.Current;
    internal MediaDeviceEpochTelemetrySnapshot? DeviceEpochTelemetry => _player.Engine?.DeviceEpochTelemetry;

    public void Play() => _player.Play();
    public void Pause() => _player.Pause();
    public void Stop() => _player.Stop();
    public bool IsPlaying => _player.IsPlaying;
    public MediaPlaybackSnapshot PlaybackSnapshot
    {
        get
        {
            var snapshot = _player.PlaybackSnapshot;
            // Dispose may release provider-backed transport state before queued
            // package work finishes, so publish only the terminal zero snapshot.
            return Volatile.Read(ref _disposeState) != 0 ? default : snapshot;
        }
    }
    public TimeSpan Position => _player.Position;
    public TimeSpan Duration => _player.Duration;
    public Task SeekAsync(TimeSpan position) => _player.SeekAsync(position);
    public event Action? TransportStateChanged;
    private void OnTransportStateChanged() => TransportStateChanged?.Invoke();

    /// <summary>
    /// Subscribes a local handler to the source and returns the matching unsubscribe delegate. The
    /// handler captures the provider and callback, so the caller must invoke the delegate to stop
    /// delivery.
    /// </summary>
    internal static Action WireVideoFrames(
        IVideoPlayerSource source,
        VideoFrameProvider provider,
        Action? onFrameReceived)
    {
        source.FrameAvailable += OnFrameAvailable;
        return () => source.FrameAvailable -= OnFrameAvailable;

        // Paths are tried in order, and the first that succeeds invokes onFrameReceived and
        // returns. If every path fails, no callback fires for that frame.
        void OnFrameAvailable(IVideoFrame frame)
        {
            // Colour flags are set before any path is chosen, so every publish path sees the range
            // and matrix of this frame.
            provider.IsFullRange = frame.IsFullRange;
            provider.IsBt709 = frame.IsBt709;

            // Prefer D3D11 GPU texture (fast path: zero-copy GPU compose)
            if (frame.TryGetD3D11Texture(out var nativeTexture, out var arrayIndex))
            {
                // A clone keeps the texture owned beyond this callback; when Clone returns null
                // the frame falls through to the other paths.
                var gpuFrame = frame.Clone();
                if (gpuFrame is not null)
                {
                    // Dropping the decoded frame first leaves the D3D11 frame as the only one the
                    // provider holds.
                    provider.ClearDecodedFrame();
                    // PresentationTime is multiplied by 1_000_000_000 and truncated to long, e.g.
                    // 0.5 becomes 500_000_000; the NV12 and BGRA paths use the same scaling.
                    var deviceTime100Ns = (long)(frame.PresentationTime * 1_000_000_000);
                    provider.SetD3D11Frame(gpuFrame, nativeTexture, arrayIndex,
                        frame.Width, frame.Height, deviceTime100Ns);

                    // D3D11 CPU readbacks are only published while a CPU readback
                    // lease is active. Never retain a BGRA copy merely because
                    // playback saw a frame.
                    if (provider.ActiveCpuReadbackLeaseCount > 0)
                    {
                        // The result is ignored: the GPU frame is already published, and the
                        // readback copy is extra.
                        TryPublishBitmapFrame(provider, frame);
                    }

                    onFrameReceived?.Invoke();
                    return;
                }
            }

            // Direct sharing for IOSurface, dma-buf, CUDA and CPU bi-planar frames.
            // Falls through to NV12 readback when the provider does not accept the frame.
            if (frame is IIosurfaceVideoFrame or IDmaBufVideoFrame or ICudaVideoFrame
                or ICpuBiPlanarVideoFrame)
            {
                // If the provider rejects the clone, control falls through to the NV12 and bitmap
                // paths.
                var decodedFrame = frame.Clone();
                if (decodedFrame is not null && provider.SetDecodedFrame(decodedFrame))
                {
                    onFrameReceived?.Invoke();
                    return;
                }
            }

            // Both GPU-side slots are cleared before the CPU paths, so a stale texture or shared
            // surface is not kept next to a CPU frame.
            provider.ClearDecodedFrame();
            provider.ClearD3D11Frame();

            if (frame.TryGetNv12Bytes(out byte[]? nv12Bytes, out int width, out int height) && nv12Bytes != null)
            {
                provider.SetNv12Frame(nv12Bytes, width, height, (long)(frame.PresentationTime * 1_000_000_000), frame.SurfaceDescriptor);
                onFrameReceived?.Invoke();
                return;
            }

            // Last resort; when no bitmap can be published the frame is dropped without invoking
            // onFrameReceived.
            if (TryPublishBitmapFrame(provider, frame))
            {
                onFrameReceived?.Invoke();
            }
        }
    }

    /// <summary>
    /// Returns false when the frame has no bitmap or a null pixel pointer. Otherwise it prefers a
    /// retained bitmap clone, which it hands over to the provider. When CloneBitmap returns null it
    /// passes the live bitmap's pixels through SetBgraFrame instead.
    /// </summary>
    private static bool TryPublishBitmapFrame(VideoFrameProvider provider, IVideoFrame frame)
    {
        if (!frame.TryGetBitmap(out var frameBitmap) || frameBitmap is null || frameBitmap.GetPixels() == 0)
            return false;

        var retainedFrame = frame.CloneBitmap();
        if (retainedFrame is not null)
        {
            try
            {
                // The clone must carry the same SKBitmap instance and timestamp; any mismatch
                // throws, and the finally block disposes the clone.
                if (retainedFrame.PresentationTime != frame.PresentationTime
                    || !retainedFrame.TryGetBitmap(out var retainedBitmap)
                    || !ReferenceEquals(frameBitmap, retainedBitmap))
                {
                    throw new InvalidOperationException("The bitmap clone must retain the exact presented pixels and timestamp.");
                }

                // Nulling the local hands ownership to the provider, so the finally block no
                // longer disposes the clone.
                var owned = retainedFrame;
                retainedFrame = null;
                return provider.SetBitmapFrame(owned);
            }
            finally
            {
                ((IDisposable?)retainedFrame)?.Dispose();
            }
        }

        // Passes the pixel pointer, size and RowBytes of the live bitmap, with the same timestamp
        // scaling as the other paths.
        provider.SetBgraFrame(
            frameBitmap.GetPixels(), frameBitmap.Width, frameBitmap.Height,
            frameBitmap.RowBytes, (long)(frame.PresentationTime * 1_000_000_000),
            DescribeBitmap(frameBitmap));
        return true;
    }

    /// <summary>
    /// Accepts only Bgra8888 bitmaps whose colour space is sRGB or absent; a null ColorSpace makes
    /// the comparison false, so it passes. The exceptions propagate out of the frame handler.
    /// </summary>
    private static VideoSurfaceDescriptor DescribeBitmap(SKBitmap bitmap)
    {
        var info = bitmap.Info;
        if (info.ColorType != SKColorType.Bgra8888
            || info.ColorSpace?.IsSrgb == false)
        {
            throw new NotSupportedException("The decoder bitmap fallback requires BGRA sRGB pixels.");
        }
        // Maps Skia alpha types one to one: Opaque, Unpremul to Straight, Premul to Premultiplied.
        // Any other type throws.
        var alpha = info.AlphaType switch
        {
            SKAlphaType.Opaque => VideoAlphaMode.Opaque,
            SKAlphaType.Unpremul => VideoAlphaMode.Straight,
            SKAlphaType.Premul => VideoAlphaMode.Premultiplied,
            _ => throw new NotSupportedException("The decoder bitmap alpha interpretation is unknown.")
        };
        return VideoSurfaceDescriptor.Create(
            VideoPixelFormat.Bgra8, VideoColorDescriptor.SrgbFull, alpha);
    }

    /// <summary>
    /// Forwards each audio provider change as ProvidersChanged, labelled with a name for the
    /// dispatcher.
    /// </summary>
    private void OnAudioProviderChanged()
        => SynchronousLifecycleEventDispatcher.InvokeAll(
            ProvidersChanged, nameof(VideoMediaSource) + "." + nameof(ProvidersChanged));

    /// <summary>
    /// Drops the GPU and shared decoded frames so the provider keeps no texture from the retired
    /// epoch.
    /// </summary>
    private void OnD3D11FrameEpochInvalidating(long retiredEpoch)
    {
        _videoProvider?.ClearD3D11Frame();
        _videoProvider?.ClearDecodedFrame();
    }

    /// <summary>
    /// Cleanup detaches frames, ends the epoch registration and disposes the publication before
    /// releasing the video provider.
    /// </summary>
    public void Dispose()
    {
        // Dispose may be reached from ProvidersChanged. Claim the state before
        // detaching concurrently replaceable provider publications.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        try
        {
            _unwireFrames?.Invoke();
            _unwireFrames = null;
            _frameEpochOwnerRegistration?.Dispose();
            _frameEpochOwnerRegistration = null;
            if (_audioProviderPublication is not null)
            {
                // Disposing before unsubscribing lets the publication's terminal Changed, with
                // Current already null, still reach ProvidersChanged.
                _audioProviderPublication.Dispose();
                _audioProviderPublication.Changed -= OnAudioProviderChanged;
            }

            _player.TransportStateChanged -= OnTransportStateChanged;
            _videoProvider?.Dispose();
        }
        catch
        {
            // A failed cleanup leaves the source disposable for one retry; a
            // successful cleanup is terminal even across overlapping calls.
            Volatile.Write(ref _disposeState, 0);
            throw;
        }
    }
}

/// <summary>
/// Caches the audio provider of a player, refreshes it on AudioProviderChanged and raises Changed.
/// Dispose publishes a terminal null and, if a Changed handler throws, restores the subscription
/// and cache before rethrowing.
/// </summary>
internal sealed class VideoAudioProviderPublication : IDisposable
{
    private readonly IVideoPlayerSource _source;
    /// <summary>
    /// Optional hooks invoked before any lock is taken, on the provider-change path and on the
    /// Dispose path.
    /// </summary>
    private readonly Action? _providerChangeSerializationEnteredHandler;
    private readonly Action? _disposeSerializationEnteredHandler;
    /// <summary>
    /// Guards the source subscription together with _current and _disposed, so the cache and the
    /// disposed flag change as one step.
    /// </summary>
    private readonly Lock _publicationLock = new();
    // Publication and terminal notification have their own lock. A queued
    // provider callback which is admitted while no terminal transition is in
    // progress must finish its stale notification before Dispose can claim.
    private readonly Lock _notificationLock = new();
    private IAudioProvider? _current;
    private int _disposed;
    /// <summary>
    /// Set for the whole terminal notification and its rollback. A Dispose reached from a Changed
    /// handler then returns, even while rollback has reset _disposed to 0.
    /// </summary>
    private int _terminalNotificationInProgress;

    internal VideoAudioProviderPublication(
        IVideoPlayerSource source,
        Action? providerChangeSerializationEnteredHandler = null,
        Action? disposeSerializationEnteredHandler = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _providerChangeSerializationEnteredHandler = providerChangeSerializationEnteredHandler;
        _disposeSerializationEnteredHandler = disposeSerializationEnteredHandler;
        // Subscribing before the first read means a change that lands between the two is still
        // delivered. If the read throws, the handler is removed again.
        lock (_publicationLock)
        {
            _source.AudioProviderChanged += OnAudioProviderChanged;
            try
            {
                Volatile.Write(ref _current, _source.AudioProvider);
            }
            catch
            {
                _source.AudioProviderChanged -= OnAudioProviderChanged;
                throw;
            }
        }
    }

    internal event Action? Changed;
    internal IAudioProvider? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Takes the notification lock and then the publication lock, the same order Dispose uses, so
    /// the two paths never wait on each other in reverse.
    /// </summary>
    private void OnAudioProviderChanged()
    {
        _providerChangeSerializationEnteredHandler?.Invoke();
        lock (_notificationLock)
        {
            lock (_publicationLock)
            {
                // A callback admitted after disposal leaves the cleared cache untouched and raises
                // nothing.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                Volatile.Write(ref _current, _source.AudioProvider);
            }

            // Changed is raised outside the publication lock but inside the notification lock, so
            // each notification finishes before Dispose can claim.
            SynchronousLifecycleEventDispatcher.InvokeAll(
                Changed, nameof(VideoAudioProviderPublication) + "." + nameof(Changed));
        }
    }

    public void Dispose()
    {
        _disposeSerializationEnteredHandler?.Invoke();
        lock (_notificationLock)
        {
            lock (_publicationLock)
            {
                // Returns early when already disposed or when called again from its own terminal
                // notification.
                if (Volatile.Read(ref _terminalNotificationInProgress) != 0 ||
                    Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                // Flags, unsubscription and the null cache are set under one lock, so no callback
                // can see a half-disposed state.
                Volatile.Write(ref _disposed, 1);
                Volatile.Write(ref _terminalNotificationInProgress, 1);
                _source.AudioProviderChanged -= OnAudioProviderChanged;
                Volatile.Write(ref _current, null);
            }

            try
            {
                SynchronousLifecycleEventDispatcher.InvokeAll(
                    Changed, nameof(VideoAudioProviderPublication) + "." + nameof(Changed));
            }
            catch (Exception terminalException)
            {
                // Rollback re-subscribes and re-reads the provider before clearing _disposed, then
                // announces the restored state. A later Dispose can then retry from scratch.
                Exception? rollbackException = null;
                try
                {
                    // Restore producer and cache together so replayed creation
                    // and current state remain linearizable after failure.
                    lock (_publicationLock)
                    {
                        _source.AudioProviderChanged += OnAudioProviderChanged;
                        try
                        {
                            Volatile.Write(ref _current, _source.AudioProvider);
                            Volatile.Write(ref _disposed, 0);
                        }
                        catch
                        {
                            _source.AudioProviderChanged -= OnAudioProviderChanged;
                            throw;
                        }
                    }

                    SynchronousLifecycleEventDispatcher.InvokeAll(
                        Changed, nameof(VideoAudioProviderPublication) + ".Changed.Rollback");
                }
                catch (Exception ex)
                {
                    rollbackException = ex;
                }

                // When both the terminal notification and the rollback fail, both exceptions are
                // reported together.
                if (rollbackException is not null)
                {
                    throw new AggregateException("Terminal audio-provider publication and rollback both failed.",
                        terminalException, rollbackException);
                }

                // Rethrows the handler's exception with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminalException).Throw();
            }
            finally
            {
                // Cleared on every exit, so a later Dispose is not blocked after a rolled-back
                // failure.
                Volatile.Write(ref _terminalNotificationInProgress, 0);
            }
        }
    }
}

public sealed class WebRtcMediaSource : IMediaSource, IProvidersSource
{
    private readonly WebRtcReceiver _receiver;
    private readonly WebRtcFrameProvider _video;
    private readonly WebRtcAudioProvider _audio;
    private IDisposable? _programPreviewRegistration;
    /// <summary>
    /// Set while the acquire delegate runs, so a reentrant registration on the same thread returns
    /// false instead of acquiring twice.
    /// </summary>
    private bool _registeringProgramPreview;
    /// <summary>
    /// 0 while live, 1 while disposing or after a failed cleanup, 2 once cleanup has completed.
    /// </summary>
    private int _disposeState;
    /// <summary>
    /// Thread currently inside Dispose, so a Dispose reached again from its own cleanup returns at
    /// once.
    /// </summary>
    private int _disposeOwnerThread;
    private readonly System.Threading.Lock _disposeGate = new();
    public event Action? ProvidersChanged;

    public WebRtcMediaSource(CallaVia.Studio.WebRtc.WebRtcReceiver receiver)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _video = new WebRtcFrameProvider(receiver);
        _audio = new WebRtcAudioProvider(receiver);
    }

    public MediaCapabilities Capabilities => MediaCapabilities.Video | MediaCapabilities.Audio;
    internal CallaVia.Studio.WebRtc.WebRtcReceiver Receiver => _receiver;
    public IFrameSource? VideoProvider => _video;
    public IAudioProvider? AudioProvider => _audio;

    /// <summary>
    /// Returns true when a registration exists or was just made. Returns false when disposal has
    /// started, the session has ended, or a registration is already in progress.
    /// </summary>
    internal bool TryRegisterProgramPreview(Func<CallaVia.Studio.WebRtc.WebRtcReceiver, IDisposable> acquire)
    {
        ArgumentNullException.ThrowIfNull(acquire);
        lock (_disposeGate)
        {
            if (Volatile.Read(ref _disposeState) != 0 || _receiver.IsSessionEnded ||
                _registeringProgramPreview)
            {
                return false;
            }
            if (_programPreviewRegistration is not null)
            {
                return true;
            }

            _registeringProgramPreview = true;
            try
            {
                _programPreviewRegistration = acquire(_receiver) ??
                    throw new InvalidOperationException("Program-preview registration returned no ownership handle.");
                // Checked again because acquire may end the session or start disposal; the new
                // handle is then released at once.
                if (Volatile.Read(ref _disposeState) != 0 || _receiver.IsSessionEnded)
                {
                    try { _programPreviewRegistration.Dispose(); }
                    catch { Volatile.Write(ref _disposeState, 1); throw; }
                    _programPreviewRegistration = null;
                    return false;
                }
                return true;
            }
            finally
            {
                _registeringProgramPreview = false;
            }
        }
    }

    public void Connect(Uri url, string token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        _receiver.Connect(url, token);
    }

    public Task ConnectHybridAsync(Uri liveKitUrl, Uri signalUrl, string token,
        CancellationToken cancellationToken = default,
        CallaVia.Studio.WebRtc.WebRtcSessionDeadline? sessionDeadline = null,
        Func<CancellationToken, Task<string>>? refreshSignalingToken = null)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
        return _receiver.ConnectHybridAsync(liveKitUrl, signalUrl, token,
            cancellationToken, sessionDeadline, refreshSignalingToken);
    }

    /// <summary>
    /// If any cleanup step throws, the state stays at 1: Connect keeps refusing, and a later
    /// Dispose from another call runs the whole cleanup again.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeGate)
        {
            if (Volatile.Read(ref _disposeState) == 2 || _disposeOwnerThread == Environment.CurrentManagedThreadId)
            {
                return;
            }

            Volatile.Write(ref _disposeState, 1);
            _disposeOwnerThread = Environment.CurrentManagedThreadId;
            try
            {
                // Providers are unbound and the preview handle is released before the receiver
                // itself is disposed.
                _video.Unbind();
                _audio.Unbind();
                _programPreviewRegistration?.Dispose();
                _programPreviewRegistration = null;
                _receiver.Dispose();
                Volatile.Write(ref _disposeState, 2);
            }
            finally
            {
                _disposeOwnerThread = 0;
            }
        }
    }
}

/// <summary>
/// Media source that shows a host-prepared BGRA placeholder frame.
/// </summary>
internal sealed class WebRtcPlaceholderMediaSource : IMediaSource, IProvidersSource
{
    private readonly StaticBitmapFrameProvider _video;
    private int _disposed;

    public event Action? ProvidersChanged;

    public WebRtcPlaceholderMediaSource(CallaVia.Studio.WebRtc.WebRtcPlaceholderFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Requires tightly packed four-byte pixels: width 640 needs stride 2560, and Pixels must
        // hold 2560 times Height bytes. The checked products throw on overflow.
        if (frame.Width <= 0 || frame.Height <= 0
            || frame.Stride != checked(frame.Width * 4)
            || frame.Pixels.Length != checked(frame.Stride * frame.Height))
        {
            throw new ArgumentException("WebRTC placeholder must contain tightly packed BGRA pixels.", nameof(frame));
        }
        // The local bitmap is disposed when the constructor exits; the provider is built from it
        // before that.
        using var bitmap = new SKBitmap(new SKImageInfo(
            frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var pixels = bitmap.GetPixels();
        if (pixels == IntPtr.Zero)
        {
            throw new InvalidOperationException("Could not allocate WebRTC placeholder bitmap.");
        }
        // Copies the placeholder bytes as they are into the Premul BGRA bitmap.
        System.Runtime.InteropServices.Marshal.Copy(frame.Pixels, 0, pixels, frame.Pixels.Length);
        _video = new StaticBitmapFrameProvider(bitmap);
    }

    public MediaCapabilities Capabilities => MediaCapabilities.Video;
    public IFrameSource? VideoProvider => _video;
    public IAudioProvider? AudioProvider => null;

    public void Dispose()
    {
        // Only the first call gets past the exchange, so the provider is disposed once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _video.Dispose();
    }
}
}
