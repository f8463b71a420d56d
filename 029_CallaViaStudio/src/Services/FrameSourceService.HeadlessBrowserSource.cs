/*
 * Wraps a browser engine as a scene media source. It forwards navigation, script, resize, audio
 * events and input to the engine, translating the public input enums into the engine's own enums.
 * A shared `_disposeState` flag, set once by `Dispose`, makes most calls drop out or throw after
 * teardown has begun. Capture-route telemetry from the engine is logged and passed on to local
 * subscribers, each called on its own. `Dispose` clears frame delivery under `_rawFrameSync`
 * first, then unhooks telemetry and disposes the engine; a cleanup failure is recorded and thrown
 * again on later `Dispose` calls.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Threading;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Controls;

namespace CallaVia.Studio.Services
{
    /// <summary>
    /// Manages non-file media sources that back scene elements.
    /// </summary>
    public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
    {
        internal sealed partial class HeadlessBrowserSource
            : IBrowserSource, IBrowserInteractive, Core.ICaptureRouteTelemetrySource,
              Core.Media.ICpuFrameRefreshSource, Core.Media.IDmaBufFrameSourceProvider
        {
            /// <summary>
            /// Guards raw-frame delivery state and the recorded cleanup failure; `Dispose` takes it
            /// to clear delivery and again to store or read the failure.
            /// </summary>
            private readonly Lock _rawFrameSync = new();

            /// <summary>
            /// Subscriptions go straight to the engine's event, so they are not checked against
            /// `_disposeState`.
            /// </summary>
            public event Action<IntPtr, int, int, int, long>? AudioPacketReady
            {
                add => _engine.AudioPacketReady += value;
                remove => _engine.AudioPacketReady -= value;
            }

            public event Action? AudioStreamBoundary
            {
                add => _engine.AudioStreamBoundary += value;
                remove => _engine.AudioStreamBoundary -= value;
            }

            public bool IsRunning => _engine.IsRunning;
            public string CurrentAddress => _engine.CurrentAddress;
            public IntPtr CaptureTexturePointer => _engine.CaptureTexturePointer;

            /// <summary>
            /// Becomes null as soon as dispose has started; before that it is also null when the
            /// engine does not implement the DMA-BUF interface.
            /// </summary>
            public Core.Media.IDmaBufFrameSource? DmaBufFrameSource =>
                System.Threading.Volatile.Read(ref _disposeState) != 0
                    ? null
                    : _engine as Core.Media.IDmaBufFrameSource;

            /// <summary>
            /// The delegate is held here rather than on the engine, so `Dispose` can drop every
            /// subscriber at once and raising can isolate each handler.
            /// </summary>
            public event Action<Core.CaptureRouteSnapshot>? CaptureRouteChanged
            {
                add => _captureRouteChanged += value;
                remove => _captureRouteChanged -= value;
            }

            public void Navigate(string url)
            {
                // The comparison is ordinal, so an address differing only in letter case still
                // navigates. This call has no dispose check.
                if (string.Equals(url, _engine.CurrentAddress, StringComparison.Ordinal)) return;
                _engine.Navigate(url);
            }

            public void ExecuteScript(string script)
            {
                // After dispose this silently does nothing rather than throwing.
                if (System.Threading.Volatile.Read(ref _disposeState) != 0) return;
                _engine.ExecuteScript(script);
            }

            public event Action<string>? AddressChanged
            {
                add => _engine.AddressChanged += value;
                remove => _engine.AddressChanged -= value;
            }

            public void Resize(int width, int height) => _engine.Resize(width, height);
            public void GoBack() => _engine.GoBack();
            public void GoForward() => _engine.GoForward();
            public void Reload(bool ignoreCache) => _engine.Reload(ignoreCache);
            public void RequestCpuFrame()
            {
                // Does nothing after dispose, or when the engine has no CPU refresh support.
                if (System.Threading.Volatile.Read(ref _disposeState) != 0) return;
                (_engine as Core.Media.ICpuFrameRefreshSource)?.RequestCpuFrame();
            }

            public int ViewportWidth => _engine.ViewportWidth;
            public int ViewportHeight => _engine.ViewportHeight;
            public void SendMouseMove(int x, int y, BrowserInputModifiers m, bool leave)
                => _engine.SendMouseMove(x, y, MapMods(m), leave);
            public void SendMouseButton(int x, int y, BrowserMouseButton b, bool isUp,
                int clickCount, BrowserInputModifiers m)
                => _engine.SendMouseButton(x, y, MapBtn(b), isUp, clickCount, MapMods(m));
            public void SendMouseWheel(int x, int y, int deltaX, int deltaY,
                BrowserInputModifiers m)
                => _engine.SendMouseWheel(x, y, deltaX, deltaY, MapMods(m));
            public void SendTouch(int id, BrowserTouchKind kind, float x, float y,
                float pressure, BrowserInputModifiers m)
                => _engine.SendTouch(id, kind switch
                {
                    BrowserTouchKind.Down => Browser.BrowserTouchKind.Down,
                    BrowserTouchKind.Move => Browser.BrowserTouchKind.Move,
                    BrowserTouchKind.Up => Browser.BrowserTouchKind.Up,
                    BrowserTouchKind.Cancel => Browser.BrowserTouchKind.Cancel,
                    _ => throw new ArgumentOutOfRangeException(nameof(kind)),
                }, x, y, pressure, MapMods(m));
            public void SendKey(BrowserKeyEventKind k, int windowsKeyCode, int nativeKeyCode,
                char character, BrowserInputModifiers m)
                => _engine.SendKey(MapKind(k), windowsKeyCode, nativeKeyCode, character, MapMods(m));
            public void SetFocus(bool focused) => _engine.SetFocus(focused);

            // Public translators mirror the internal engine contract shapes.
            private static Browser.BrowserInputModifiers MapMods(BrowserInputModifiers m)
            {
                // Each flag is tested on its own and the mouse-button flags are renamed. For
                // example, Control|RightButton becomes Control|Right, and any flag not listed here
                // is dropped.
                Browser.BrowserInputModifiers r = Browser.BrowserInputModifiers.None;
                if ((m & BrowserInputModifiers.Control) != 0) r |= Browser.BrowserInputModifiers.Control;
                if ((m & BrowserInputModifiers.Shift) != 0) r |= Browser.BrowserInputModifiers.Shift;
                if ((m & BrowserInputModifiers.Alt) != 0) r |= Browser.BrowserInputModifiers.Alt;
                if ((m & BrowserInputModifiers.LeftButton) != 0) r |= Browser.BrowserInputModifiers.Left;
                if ((m & BrowserInputModifiers.MiddleButton) != 0) r |= Browser.BrowserInputModifiers.Middle;
                if ((m & BrowserInputModifiers.RightButton) != 0) r |= Browser.BrowserInputModifiers.Right;
                return r;
            }
            /// <summary>
            /// Any value other than Middle or Right, including undefined ones, is sent as Left.
            /// </summary>
            private static Browser.BrowserMouseButton MapBtn(BrowserMouseButton b) => b switch
            {
                BrowserMouseButton.Middle => Browser.BrowserMouseButton.Middle,
                BrowserMouseButton.Right => Browser.BrowserMouseButton.Right,
                _ => Browser.BrowserMouseButton.Left,
            };
            /// <summary>
            /// Any kind not matched here, RawKeyDown included, is sent as RawKeyDown.
            /// </summary>
            private static Browser.BrowserKeyEventKind MapKind(BrowserKeyEventKind k) => k switch
            {
                BrowserKeyEventKind.KeyDown => Browser.BrowserKeyEventKind.KeyDown,
                BrowserKeyEventKind.KeyUp => Browser.BrowserKeyEventKind.KeyUp,
                BrowserKeyEventKind.Char => Browser.BrowserKeyEventKind.Char,
                _ => Browser.BrowserKeyEventKind.RawKeyDown,
            };

            public HeadlessBrowserSource(
                Browser.IBrowserEngine engine, bool useIsolatedSession = false)
            {
                // The source owns the engine from here on: if anything below fails, `Dispose` runs
                // and disposes the engine too.
                _engine = engine;
                _routeTelemetry = engine as Core.ICaptureRouteTelemetrySource;
                try
                {
                    // Session policy is applied before telemetry is hooked. Asking for isolation
                    // on an engine without the policy interface fails construction.
                    if (engine is Browser.IBrowserSessionPolicy sessionPolicy)
                        sessionPolicy.SetUseIsolatedSession(useIsolatedSession);
                    else if (useIsolatedSession)
                        throw new
                            NotSupportedException(
                                "Browser host does not implement isolated sessions.");

                    if (_routeTelemetry != null)
                        _routeTelemetry.CaptureRouteChanged += OnCaptureRouteChanged;
                }
                catch (Exception constructionFailure)
                {
                    try
                    {
                        // If cleanup also throws, both exceptions are combined into one; otherwise
                        // the original failure is rethrown with its stack intact.
                        Dispose();
                    }
                    catch (Exception cleanupFailure)
                    {
                        throw new AggregateException(
                            "Browser construction and owned cleanup failed.",
                            constructionFailure, cleanupFailure);
                    }
                    throw;
                }
            }

            public void Start()
            {
                // Unlike `Navigate` and the input calls, starting after dispose throws
                // `ObjectDisposedException`.
                ObjectDisposedException.ThrowIf(
                    System.Threading.Volatile.Read(ref _disposeState) != 0, this);
                _engine.Start();
            }

            private void OnCaptureRouteChanged(Core.CaptureRouteSnapshot snapshot)
            {
                // Snapshots that arrive after dispose has begun are neither logged nor forwarded.
                if (System.Threading.Volatile.Read(ref _disposeState) != 0) return;
                LogCaptureRoute("BrowserCaptureRoute", snapshot);
                RaiseCaptureRouteChanged(snapshot);
            }

            private void RaiseCaptureRouteChanged(
                Core.CaptureRouteSnapshot snapshot)
            {
                // Reads the delegate once so a concurrent unsubscribe cannot change this pass.
                // Each subscriber is invoked separately and its exceptions are swallowed, so one
                // failing handler does not stop the rest.
                var handler = _captureRouteChanged;
                if (handler == null) return;
                foreach (var subscriber in handler.GetInvocationList())
                {
                    try
                    {
                        ((Action<Core.CaptureRouteSnapshot>)subscriber)(snapshot);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public Core.CaptureRouteSnapshot GetCaptureRouteSnapshot()
            {
                // Returns the default snapshot when the engine has no route telemetry.
                return _routeTelemetry?.GetCaptureRouteSnapshot() ?? default;
            }

            /// <summary>
            /// Counts `OnFrameReady` calls currently running; `CompleteRenderCallbacks` waits for
            /// it to reach zero.
            /// </summary>
            private int _renderCallbacksInFlight;

            private void OnFrameReady(Core.Media.BrowserCpuFrame frame)
            {
                // The count is raised before the callback is read, so a waiter cannot miss a
                // delivery that is already under way. The volatile read means a callback cleared
                // by `Dispose` stops new deliveries. A callback read just before the clear still
                // runs, and the counter covers that case.
                Interlocked.Increment(ref _renderCallbacksInFlight);
                try { System.Threading.Volatile.Read(ref _rawFrameAvailable)?.Invoke(frame); }
                finally { Interlocked.Decrement(ref _renderCallbacksInFlight); }
            }

            /// <summary>Waits until the frame callbacks already running have returned.</summary>
            internal void CompleteRenderCallbacks()
            {
                // Busy-waits without a timeout. It must not be called from inside a frame callback
                // on the same thread, because that call keeps the count above zero.
                var spin = new SpinWait();
                while (System.Threading.Volatile.Read(ref _renderCallbacksInFlight) != 0)
                    spin.SpinOnce();
            }

            public void Dispose()
            {
                // Only the first caller moves the state from 0 to 1. Later callers rethrow any
                // recorded cleanup failure through `ExceptionDispatchInfo`, which keeps its first
                // stack, or otherwise return.
                if (Interlocked.Exchange(ref _disposeState, 1) != 0)
                {
                    lock (_rawFrameSync)
                    {
                        var cleanupFailure = _rawFrameCleanupFailure;
                        if (cleanupFailure != null) cleanupFailure.Throw();
                    }
                    return;
                }

                lock (_rawFrameSync)
                {
                    // Frame delivery is cut off under the lock before the engine is torn down, so
                    // no new frames reach consumers while the engine is disposing.
                    System.Threading.Volatile.Write(ref _rawFrameAvailable, null);
                    StopRawFrameDeliveryLocked();
                }
                try
                {
                    // Local subscribers are dropped before the engine handler is removed, so a
                    // route change raised mid-teardown reaches nobody.
                    System.Threading.Volatile.Write(ref _captureRouteChanged, null);
                    if (_routeTelemetry != null)
                        _routeTelemetry.CaptureRouteChanged -= OnCaptureRouteChanged;
                    _engine.Dispose();
                }
                catch (Exception failure)
                {
                    // The dispose state stays at 1, so the engine is not disposed again. The
                    // failure is stored for repeat `Dispose` calls, the object is handed to the
                    // quarantine to keep its resources referenced, the failure is logged, and the
                    // exception is thrown.
                    var terminal = new TerminalTeardownException(
                        "Browser cleanup failed; exact ownership is retained without retry.",
                        failure);
                    lock (_rawFrameSync)
                    {
                        _rawFrameCleanupFailure =
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminal);
                    }
                    Core.NativeResourceQuarantine.Retain(
                        this, terminal, "browser-source-cleanup");
                    DiagnosticsLogger.Error(
                        nameof(HeadlessBrowserSource), terminal.ToString());
                    throw terminal;
                }
            }
        }

        /// <summary>
        /// Links a managed source to an optional parent execution, forming a chain back toward a
        /// root; `Active` starts at 1 and is a plain mutable field.
        /// </summary>
        private sealed class OwnedSourceExecution(
            ManagedSource source, OwnedSourceExecution? parent)
        {
            internal readonly ManagedSource Source = source;
            internal readonly OwnedSourceExecution? Parent = parent;
            internal int Active = 1;
        }

    }
}
