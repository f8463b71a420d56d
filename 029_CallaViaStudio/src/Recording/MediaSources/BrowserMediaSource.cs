/*
 * Wraps a browser source as a media source with one video and one audio provider, and passes
 * mouse, touch, key and focus input straight to the browser. The constructor builds a frame
 * provider, adds a DMA-BUF wrapper when the browser exposes a native frame source, and subscribes
 * to frame, route and audio events. If any subscription throws, everything built so far is undone
 * before rethrowing. WireFrames returns an unwiring closure that Dispose runs once. A dispose
 * flag, read with Volatile, gates callbacks that can still arrive after disposal begins.
 */
using System;
using System.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Providers;
using CallaVia.Studio.Engine.SceneGraph;
namespace CallaVia.Studio.Recording.MediaSources;
public sealed class BrowserMediaSource : IMediaSource, IProvidersSource, IBrowserInteractive
{
    private readonly IBrowserSource _browser;
    private readonly BrowserFrameProvider _provider;
    private readonly DmaBufFrameProvider? _dmaBufProvider;
    private readonly BrowserAudioProvider _audio;
    /// <summary>
    /// _disposeState is 0 while live and becomes 1 once Dispose wins the Interlocked.Exchange.
    /// </summary>
    private Action? _unwireFrames; private int _disposeState;
    public event Action? ProvidersChanged;
    /// <summary>
    /// The catch block removes the audio handlers even if they were never added; removing a
    /// delegate that was never subscribed does nothing.
    /// </summary>
    public BrowserMediaSource(IBrowserSource browser, Action? onFrameReceived = null)
    { _browser = browser ?? throw new ArgumentNullException(nameof(browser)); _provider = new BrowserFrameProvider(); var native = (browser as IDmaBufFrameSourceProvider)?.DmaBufFrameSource; _dmaBufProvider = native is null ? null : new DmaBufFrameProvider(_provider, native); _audio = new BrowserAudioProvider(2.0); try { _unwireFrames = WireFrames(browser, _provider, native, onFrameReceived); browser.AudioPacketReady += OnAudioPacket; browser.AudioStreamBoundary += OnAudioStreamBoundary; } catch { browser.AudioPacketReady -= OnAudioPacket; browser.AudioStreamBoundary -= OnAudioStreamBoundary; _unwireFrames?.Invoke(); _unwireFrames = null; _dmaBufProvider?.Dispose(); _provider.Dispose(); _audio.Dispose(); throw; } }
    /// <summary>
    /// Packets are dropped unless they are stereo at 48000 Hz. The span covers frames × channels
    /// interleaved floats, so 480 frames give 960 samples.
    /// </summary>
    private unsafe void OnAudioPacket(nint ptr, int frames, int channels, int sampleRate, long ptsMilliseconds) { if (Volatile.Read(ref _disposeState) != 0 || ptr == 0 || frames <= 0 || channels != 2 || sampleRate != 48000) return; _audio.Write(new ReadOnlySpan<float>((void*)ptr, frames * channels), ptsMilliseconds); }
    /// <summary>
    /// A stream boundary makes the audio provider start a new stream generation.
    /// </summary>
    private void OnAudioStreamBoundary() { if (Volatile.Read(ref _disposeState) == 0) _audio.BeginStreamGeneration(); }
    public MediaCapabilities Capabilities => MediaCapabilities.Video | MediaCapabilities.Audio;
    /// <summary>
    /// The DMA-BUF wrapper is exposed when present; otherwise the plain frame provider is.
    /// </summary>
    public IFrameSource? VideoProvider => (IFrameSource?)_dmaBufProvider ?? _provider; public IAudioProvider? AudioProvider => _audio;
    public void ClearVideoFrame() { if (Volatile.Read(ref _disposeState) == 0) _provider.ClearPublishedFrame(); }
    public int ViewportWidth => _browser.ViewportWidth; public int ViewportHeight => _browser.ViewportHeight;
    public void SendMouseMove(int x, int y, BrowserInputModifiers m, bool leave) => _browser.SendMouseMove(x,y,m,leave);
    public void SendMouseButton(int x, int y, BrowserMouseButton b, bool isUp, int clickCount, BrowserInputModifiers m) => _browser.SendMouseButton(x,y,b,isUp,clickCount,m);
    public void SendMouseWheel(int x, int y, int deltaX, int deltaY, BrowserInputModifiers m) => _browser.SendMouseWheel(x,y,deltaX,deltaY,m);
    public void SendTouch(int id, BrowserTouchKind kind, float x, float y, float pressure, BrowserInputModifiers m) => _browser.SendTouch(id,kind,x,y,pressure,m);
    public void SendKey(BrowserKeyEventKind k, int windowsKeyCode, int nativeKeyCode, char character, BrowserInputModifiers m) => _browser.SendKey(k,windowsKeyCode,nativeKeyCode,character,m);
    public void SetFocus(bool focused) => _browser.SetFocus(focused);
    /// <summary>
    /// Keeps a CPU readback lease only while the route is a verified Chromium fallback with browser
    /// CPU transfer. The lease is taken once via ??= and disposed outside the lock. After the
    /// unwired flag is set, route refreshes are ignored. The provider receives callbacks to
    /// subscribe and unsubscribe RawFrameAvailable on demand, plus an optional refresh request.
    /// </summary>
    private static Action WireFrames(IBrowserSource browser, BrowserFrameProvider provider, IDmaBufFrameSource? native, Action? onFrameReceived)
    { Lock fallbackDemandLock = new(); IDisposable? fallbackDemandLease = null; int unwired = 0; void RefreshFallbackDemand(CaptureRouteSnapshot route) { IDisposable? leaseToRelease = null; lock (fallbackDemandLock) { if (Volatile.Read(ref unwired) != 0) return; if (route.Backend == CaptureRouteBackend.ChromiumFallback && route.Status == CaptureRouteStatus.Verified && route.Transfer == CaptureTransferKind.BrowserCpu) { fallbackDemandLease ??= provider.AcquireCpuReadbackLease(); } else { leaseToRelease = fallbackDemandLease; fallbackDemandLease = null; } } leaseToRelease?.Dispose(); } void ReleaseFallbackDemand() { IDisposable? lease; lock (fallbackDemandLock) { lease = fallbackDemandLease; fallbackDemandLease = null; } lease?.Dispose(); } provider.SetCpuReadbackLifecycle(() => browser.RawFrameAvailable += FrameCopy, () => browser.RawFrameAvailable -= FrameCopy, browser is ICpuFrameRefreshSource refreshSource ? new Action(refreshSource.RequestCpuFrame) : null);
        // NativeFrame carries no data and only signals the callback, and stays silent after
        // unwiring.
        void FrameCopy(BrowserCpuFrame frame) { provider.OnFrame(frame); onFrameReceived?.Invoke(); } void TextureFrame(nint texture,int width,int height) { provider.SetGpuFrame(texture, width, height); onFrameReceived?.Invoke(); } void NativeFrame() { if (Volatile.Read(ref unwired) == 0) onFrameReceived?.Invoke(); }
        // The route handler is subscribed before the initial snapshot is read, so a change in
        // between is not lost.
        ICaptureRouteTelemetrySource routeSource = browser; routeSource.CaptureRouteChanged += RouteChanged;
        // Demand is refreshed from provider.CaptureRoute, the route the provider actually stored.
        try { provider.SetCaptureRoute(routeSource.GetCaptureRouteSnapshot()); RefreshFallbackDemand(provider.CaptureRoute); browser.GpuFrameReady += TextureFrame; if (native is not null) native.DmaBufFrameAvailable += NativeFrame; }
        catch { Interlocked.Exchange(ref unwired, 1); if (native is not null) native.DmaBufFrameAvailable -= NativeFrame; browser.GpuFrameReady -= TextureFrame; routeSource.CaptureRouteChanged -= RouteChanged; provider.SetCaptureRoute(default); ReleaseFallbackDemand(); throw; }
        // The closure runs at most once, because the Interlocked.Exchange guard stops repeat
        // calls. It clears the route and releases any lease.
        return () => { if (Interlocked.Exchange(ref unwired, 1) != 0) return; if (native is not null) native.DmaBufFrameAvailable -= NativeFrame; browser.GpuFrameReady -= TextureFrame; routeSource.CaptureRouteChanged -= RouteChanged; provider.SetCaptureRoute(default); ReleaseFallbackDemand(); };
        void RouteChanged(CaptureRouteSnapshot route) { provider.SetCaptureRoute(route); RefreshFallbackDemand(provider.CaptureRoute); }
    }
    /// <summary>
    /// The DMA-BUF wrapper is disposed before the frame provider it wraps, and only after every
    /// event has been unwired.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _disposeState, 1) != 0) return; _browser.AudioPacketReady -= OnAudioPacket; _browser.AudioStreamBoundary -= OnAudioStreamBoundary; _unwireFrames?.Invoke(); _unwireFrames = null; _dmaBufProvider?.Dispose(); _provider.Dispose(); _audio.Dispose(); }
}
