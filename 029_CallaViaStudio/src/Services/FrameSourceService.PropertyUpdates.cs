/*
 * Keeps each scene element's live frame or media source in step with edits to its properties.
 * SubscribePropertyChanges records the current key values of an element in local variables and
 * attaches handlers, storing each handler with its ManagedSource so it can be detached later. When
 * a change arrives, HandleChanged compares fresh values with those locals, which it receives by
 * ref, and then either adjusts the running source in place, restarts it, reconfigures a shared
 * camera, or does nothing. The Update* methods reuse an existing player or capture where they can,
 * and otherwise call DisposeSource, which cancels first and only then tears down and removes the
 * entry from _sources.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Recording;
using CallaVia.Studio.Recording.MediaSources;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Builds the baseline that later changes are compared against. Only the values that match the
    /// element's type are filled in; the rest stay "" or 0. Because these locals are captured by
    /// the handlers below, they live as long as the subscription and carry state from one change
    /// event to the next.
    /// </summary>
    private void SubscribePropertyChanges(SceneElement element, ManagedSource managed)
    {
        var properties = element.Properties;
        // With no property object there is nothing to listen to, so no handler is attached and
        // nothing is stored on managed.
        if (properties is null) return;

        // One slot serves both the image path (Image) and the media URL (Video, Audio), since an
        // element has only one type.
        var lastVideoUrl = element.Type switch
        {
            ElementType.Image => element.GetProperties<ImageProperties>()?.AbsoluteImagePath ?? "",
            ElementType.Video or ElementType.Audio => element.GetProperties<MediaProperties>()?.SourceUrl ?? "",
            _ => "",
        };
        // 0 and "" are the baselines for non-capture elements; these two values are only read in
        // the ScreenCapture branch of HandleChanged.
        var lastCaptureMode = element.Type == ElementType.ScreenCapture ? element.GetProperties<ScreenCaptureProperties>().CaptureMode : 0;
        var lastDeviceId = element.Type == ElementType.ScreenCapture ? element.GetProperties<ScreenCaptureProperties>().SelectedDeviceId : "";
        var lastBrowserUrl = element.Type switch
        {
            ElementType.Browser => BuildBrowserUrl(element.GetProperties<BrowserProperties>()),
            ElementType.Model3D => Model3DUrlBuilder.BuildUrl(element.GetProperties<Model3DProperties>()),
            _ => "",
        };
        var lastCameraDeviceId = element.Type == ElementType.Camera ? element.GetProperties<CameraProperties>()?.DeviceId ?? "" : "";
        // The camera configuration is tracked apart from the device ID, so a format or hardware
        // edit can reconfigure the running device instead of rebuilding the source.
        var lastCameraConfig = element.Type == ElementType.Camera ? CameraConfigSignature(element.GetProperties<CameraProperties>()) : "";
        var lastNdiConfig = element.Type == ElementType.Ndi ? NdiConfigSignature(element.GetProperties<NdiSourceProperties>()) : "";
        var lastWebRtcSession = element.Type == ElementType.WebRtc ? WebRtcRuntimeSignature(element.GetProperties<WebRtcSourceProperties>()) : "";

        // Passing the captured locals by ref lets HandleChanged overwrite them, so each update is
        // still seen on the next event.
        void OnChanged() => HandleChanged(element, ref lastVideoUrl, ref lastCaptureMode, ref lastDeviceId, ref lastBrowserUrl, ref lastCameraDeviceId, ref lastCameraConfig, ref lastNdiConfig, ref lastWebRtcSession);
        // A WebRTC source's Runtime* members raise PropertyChanged only, and each of its Changed comes
        // with a PropertyChanged, so it is followed there alone.
        if (properties is WebRtcSourceProperties webRtcProps)
        {
            void OnRuntimeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => OnChanged();
            webRtcProps.PropertyChanged += OnRuntimeChanged;
            // The exact delegate instance is stored with its sender because removing an event
            // handler needs the same delegate; a new lambda would not match.
            managed.WebRtcRuntimeHandler = (webRtcProps, OnRuntimeChanged);
        }
        else
        {
            properties.Changed += OnChanged;
            managed.ChangedHandler = (properties, OnChanged);
        }

        if (properties is BrowserProperties browserProps)
        {
            // The returned task is discarded; HandleBrowserNavAction catches and logs its own
            // errors, so nothing is left unobserved.
            void OnNavAction(BrowserNavAction action) => _ = HandleBrowserNavAction(element, action);
            browserProps.NavActionRequested += OnNavAction;
            managed.BrowserNavigationHandler = (browserProps, OnNavAction);
        }

        if (element.Type is ElementType.Browser or ElementType.Model3D)
        {
            // Seeded with the current constrained size, so a bounds event whose size constrains to
            // the same value causes no resize.
            var lastViewport = BrowserViewportSize.Constrain(element.Bounds.Width, element.Bounds.Height);
            void OnElemChanged(SceneElement el, string? prop)
            {
                // Ignores events for other elements and for any property other than Bounds or
                // "Size".
                if (el != element) return;
                if (prop != nameof(SceneElement.Bounds) && prop != "Size") return;
                var size = BrowserViewportSize.Constrain(element.Bounds.Width, element.Bounds.Height);
                // The comparison is made after Constrain, so two raw sizes that constrain to the
                // same result are treated as no change.
                if (size.Width == lastViewport.Width && size.Height == lastViewport.Height) return;
                lastViewport = size;
                _ = ResizeBrowserSourceAsync(element, size.Width, size.Height);
            }
            element.ElementChanged += OnElemChanged;
            managed.ElementChangedHandler = (element, OnElemChanged);
        }
    }

    private Task HandleBrowserNavAction(SceneElement element, BrowserNavAction action)
    {
        // Does nothing after disposal, for an element without an entry, for a cancelled entry, or
        // when the entry's disposable is not a HeadlessBrowserSource.
        if (_isDisposed || !_sources.TryGetValue(element, out var source) || source.Cancelled
            || source.Disposable is not HeadlessBrowserSource browser)
            return Task.CompletedTask;
        // The navigation call runs on the thread pool, so the thread that raised the event is not
        // blocked. Failures are logged as warnings and not rethrown, so the task never faults.
        return Task.Run(() =>
        {
            try
            {
                switch (action)
                {
                    // Enum values without a case fall through and do nothing.
                    case BrowserNavAction.Back: browser.GoBack(); break;
                    case BrowserNavAction.Forward: browser.GoForward(); break;
                    case BrowserNavAction.Reload: browser.Reload(false); break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn("FrameSourceService", $"Browser {action} failed: element={element.Id}: {ex.Message}");
            }
        });
    }

    private Task ResizeBrowserSourceAsync(SceneElement element, int width, int height)
    {
        // Uses the same guards as HandleBrowserNavAction, and runs the resize on the thread pool
        // with logged failures.
        if (_isDisposed || !_sources.TryGetValue(element, out var source) || source.Cancelled
            || source.Disposable is not HeadlessBrowserSource browser)
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                browser.Resize(width, height);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn("FrameSourceService", $"Browser resize to {width}x{height} failed: element={element.Id}: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Turns the hardware settings and the chosen format into one comparable string; null
    /// properties give "". For example, if only FormatFps changes from 30 to 60 while DeviceId
    /// stays the same, this string changes and HandleChanged takes the in-place reconfigure path.
    /// </summary>
    private static string CameraConfigSignature(CameraProperties? props)
        => props is null
            ? ""
            : SharedCameraSource.BuildConfigKey(
                props.Hardware, props.FormatWidth, props.FormatHeight, props.FormatFps,
                CameraCaptureSettings.All);

    /// <summary>
    /// Joins session ID and pairing URL with a newline, so a change to either one yields a new
    /// signature. The separator also keeps ("ab","c") distinct from ("a","bc").
    /// </summary>
    private static string WebRtcRuntimeSignature(WebRtcSourceProperties? properties)
        => properties is null
            ? string.Empty
            : $"{properties.RuntimeSessionId}\n{properties.RuntimePairingUrl}";

    /// <summary>
    /// Chooses by element type. Each branch compares current values with the caller's last-seen
    /// values and writes the new value back before acting, so repeated events without a relevant
    /// change cause no rebuild. Types without a case are ignored.
    /// </summary>
    private void HandleChanged(
        SceneElement element,
        ref string lastVideoUrl,
        ref int lastCaptureMode,
        ref string lastDeviceId,
        ref string lastBrowserUrl,
        ref string lastCameraDeviceId,
        ref string lastCameraConfig,
        ref string lastNdiConfig,
        ref string lastWebRtcSession)
    {
        switch (element.Type)
        {
            case ElementType.NativeModel3D:
                // There is no last-seen check here; every change event calls the update.
                UpdateNativeModel3DSource(element);
                break;

            case ElementType.Image: {
                var imgProps = element.GetProperties<ImageProperties>()!;
                var url = imgProps.AbsoluteImagePath;
                // Autoplay and Loop are applied on every change, before the path check, so
                // toggling them never rebuilds the source.
                UpdateAnimatedImagePlaybackSettings(element);
                if (url != lastVideoUrl)
                {
                    lastVideoUrl = url;
                    UpdateAnimatedImageSource(element);
                }
                else if (_sources.TryGetValue(element, out var imageManaged)
                    && !imageManaged.Cancelled
                    && imageManaged.Provider is null
                    && imageManaged.DetectedResourceVersion != imgProps.ResourceVersion
                    && MarkResourceDetected(imageManaged, imgProps)
                    && IsAnimatedImageSource(imgProps))
                {
                    // Reached only when the path is unchanged and the entry is live, has no
                    // provider yet, and has a resource version other than the one last recorded.
                    // MarkResourceDetected records that version and always returns true, so it
                    // runs only once those checks pass. It records the version even when the image
                    // then proves not to be animated, so the same version is not examined again.
                    PublishAnimatedImageSource(element, imageManaged);
                }
                break;
            }

            case ElementType.WebRtc: {
                var signature = WebRtcRuntimeSignature(element.GetProperties<WebRtcSourceProperties>());
                if (signature != lastWebRtcSession)
                {
                    lastWebRtcSession = signature;
                    UpdateWebRtcSource(element);
                }
                break;
            }

            case ElementType.Ndi: {
                var ndiProps = element.GetProperties<NdiSourceProperties>();
                var ndiConfig = NdiConfigSignature(ndiProps);
                // A named NDI source whose entry still has no provider counts as pending, so
                // UpdateNdiSource is retried on each change event even when the config signature
                // is unchanged.
                var isPendingProvider = !string.IsNullOrEmpty(ndiProps?.SourceName)
                    && _sources.TryGetValue(element, out var ndiManaged)
                    && ndiManaged.Provider is null;
                if (ndiConfig != lastNdiConfig || isPendingProvider)
                {
                    lastNdiConfig = ndiConfig;
                    UpdateNdiSource(element);
                }
                break;
            }

            case ElementType.Camera: {
                var camProps = element.GetProperties<CameraProperties>();
                var deviceId = camProps?.DeviceId ?? "";
                // As with NDI, a non-empty device ID whose entry has no provider forces a full
                // update until a provider exists.
                var isPendingDeviceProvider = deviceId.Length > 0
                    && _sources.TryGetValue(element, out var cameraManaged)
                    && cameraManaged.Provider is null;
                if (deviceId != lastCameraDeviceId || isPendingDeviceProvider)
                {
                    lastCameraDeviceId = deviceId;
                    // The config signature is refreshed together with the device, so the next
                    // event does not also trigger a reconfigure for the same state.
                    lastCameraConfig = CameraConfigSignature(camProps);
                    UpdateCameraSource(element);
                }
                else
                {
                    var signature = CameraConfigSignature(camProps);
                    if (signature != lastCameraConfig)
                    {
                        lastCameraConfig = signature;
                        // The new signature is stored even when no shared device is registered
                        // under this ID; in that case nothing is reconfigured.
                        if (camProps is not null
                            && deviceId.Length > 0
                            && _cameraDevices.TryGetValue(deviceId, out var shared))
                        {
                            // The values are copied now, and Hardware and Effects are cloned, so
                            // the queued operation works on a snapshot rather than on properties
                            // edited later. The work is queued on the device's worker from
                            // GetOrCreateWorker under the CameraReconfigureOperation key.
                            var hw = camProps.Hardware.Clone();
                            var fw = camProps.FormatWidth;
                            var fh = camProps.FormatHeight;
                            var ffps = camProps.FormatFps;
                            var fx = camProps.Effects.Clone();
                            var basePath = camProps.ResourceBasePath;
                            GetOrCreateWorker(deviceId).EnqueueLatest(
                                CameraReconfigureOperation, () =>
                                    shared.Reconfigure(hw, fw, fh, ffps, fx, basePath));
                        }
                    }
                }
                break;
            }

            case ElementType.Video: {
                var mediaProps = element.GetProperties<MediaProperties>();
                var url = mediaProps?.SourceUrl ?? "";
                // As with images, playback settings are applied first on every change; the source
                // is only rebuilt when the URL differs.
                UpdateMediaPlaybackSettings(element);
                if (url != lastVideoUrl)
                {
                    lastVideoUrl = url;
                    UpdateVideoSource(element);
                }
                break;
            }

            case ElementType.Audio: {
                var mediaProps = element.GetProperties<MediaProperties>();
                var url = mediaProps?.SourceUrl ?? "";
                // Audio shares the lastVideoUrl slot with Video and Image; only one of them
                // applies to a given element.
                UpdateMediaPlaybackSettings(element);
                if (url != lastVideoUrl)
                {
                    lastVideoUrl = url;
                    UpdateAudioSource(element);
                }
                break;
            }

            case ElementType.ScreenCapture: {
                var scProps = element.GetProperties<ScreenCaptureProperties>();
                var explicitlySelectedWindowAccepted = false;
                if (scProps.CaptureMode != lastCaptureMode || scProps.SelectedDeviceId != lastDeviceId)
                {
                    lastCaptureMode = scProps.CaptureMode;
                    lastDeviceId = scProps.SelectedDeviceId;
                    // The selection counts as explicitly accepted only if the mode is Window and a
                    // pending explicit selection for this element can grant input authority and
                    // matches the selected device ID exactly (ordinal). In that case
                    // UpdateScreenCaptureSource is skipped.
                    explicitlySelectedWindowAccepted = scProps.CaptureMode == (int)CaptureMode.Window
                        && _pendingExplicitWindowSelections.TryGetValue(element, out var pendingSelection)
                        && pendingSelection.CanGrantInputAuthority
                        && string.Equals(pendingSelection.SelectionKey, scProps.SelectedDeviceId, StringComparison.Ordinal);
                    if (!explicitlySelectedWindowAccepted)
                        UpdateScreenCaptureSource(element);
                }

                // This part runs on every change, not only when mode or device changed: the entry
                // decides whether to reconcile a published headless capture or begin a new async
                // start with a fresh generation. Any other admission result does nothing.
                if (!_sources.TryGetValue(element, out var scManaged))
                    break;
                if (explicitlySelectedWindowAccepted)
                    // The explicitly selected window is committed elsewhere;
                    // do not restart its capture here.
                    break;
                switch (scManaged.DecidePublishedOrBeginAsyncStart(out var currentSource, out var asyncGeneration))
                {
                    case AsyncStartAdmission.Published
                        when currentSource is HeadlessCaptureSource currentHeadless:
                        ReconcilePublishedScreenCaptureSource(
                            element, scManaged, currentHeadless);
                        break;
                    case AsyncStartAdmission.StartClaimed:
                        StartScreenCaptureSourceAsync(
                            element, scManaged, scProps.CaptureMode, scProps.SelectedDeviceId, asyncGeneration);
                        break;
                }
                break;
            }

            case ElementType.Browser: {
                var browserProps = element.GetProperties<BrowserProperties>()!;
                // A change to the isolated-session flag is handled by a full dispose and recreate,
                // and the rest of this case is skipped.
                if (_sources.TryGetValue(element, out var browserManaged)
                    && browserManaged.BrowserUseIsolatedSession != browserProps.UseIsolatedSession)
                {
                    DisposeSource(element);
                    TryCreateSource(element);
                    break;
                }
                var url = BuildBrowserUrl(browserProps);
                // Blank URLs are never stored as last-seen. StartBrowserSourceAsync is called for
                // any existing entry, whatever the outcome of the URL comparison.
                if (url != lastBrowserUrl && !string.IsNullOrWhiteSpace(url))
                {
                    lastBrowserUrl = url;
                }
                if (_sources.TryGetValue(element, out var currentBrowserManaged))
                {
                    StartBrowserSourceAsync(element, currentBrowserManaged);
                }
                break;
            }

            case ElementType.Model3D: {
                var url = Model3DUrlBuilder.BuildUrl(element.GetProperties<Model3DProperties>());
                if (url != lastBrowserUrl)
                {
                    lastBrowserUrl = url;
                }
                if (_sources.TryGetValue(element, out var modelManaged))
                {
                    // As with Browser, the start is requested on every change while an entry
                    // exists.
                    StartBrowserSourceAsync(element, modelManaged);
                }
                break;
            }

        }
    }

    #region Source Lifecycle

    /// <summary>
    /// Keeps an entry only if it is not cancelled and element.MediaSource is still the same object
    /// as the entry's provider; otherwise the entry is disposed and treated as absent. A surviving
    /// media player is retargeted in place, and a new player is created only for a non-empty URL.
    /// </summary>
    private void UpdateVideoSource(SceneElement element)
    {
        var props = element.GetProperties<MediaProperties>();
        var url = props?.SourceUrl;

        _sources.TryGetValue(element, out var existingManaged);
        if (existingManaged is not null &&
            (existingManaged.Cancelled ||
             !ReferenceEquals(element.MediaSource, existingManaged.Provider)))
        {
            DisposeSource(element);
            existingManaged = null;
        }

        // The in-place path assigns the URL even when it is null or empty, unlike the create path
        // below, which returns early for those.
        if (existingManaged?.Disposable is NewMediaPlayerControl mpc)
        {
            // Missing properties default Autoplay and IsLooping to true.
            mpc.Autoplay = element.GetProperties<MediaProperties>()?.Autoplay ?? true;
            mpc.IsLooping = props?.Loop ?? true;
            mpc.SourceUrl = url;
            return;
        }

        // With no URL and no player to reuse, nothing is created, and an entry disposed above
        // stays removed.
        if (string.IsNullOrEmpty(url)) return;
        var newMpc = new NewMediaPlayerControl { IsLooping = props?.Loop ?? true, Autoplay = props?.Autoplay ?? true };
        // Audio is wired to the new player before publishing, and that subscription goes to
        // PublishFileMediaSource together with existingManaged, which is null after a dispose.
        var sub = WirePlaybackAudio(element, newMpc);
        PublishFileMediaSource(element, newMpc, sub,
            SourceType.Video, url, audioOnly: false, existingManaged);
    }

    /// <summary>
    /// A media player that already exists, combined with an APNG, is retargeted in place. An
    /// animated non-APNG image already served by a GifMediaSource is left as is. Every other case
    /// disposes any entry and creates a new source. For example, changing a GIF to an APNG finds a
    /// GifMediaSource with wantsApng true, so the source is disposed and recreated.
    /// </summary>
    private void UpdateAnimatedImageSource(SceneElement element)
    {
        var props = element.GetProperties<ImageProperties>()!;
        var url = props.AbsoluteImagePath;
        var isAnimated = IsAnimatedImageSource(props);
        // APNG plays through the hidden media player; other animated images
        // use the GIF provider. A change of owner replaces the prior provider.
        var wantsApng = isAnimated && AnimatedImageFormatDetector.IsApng(url);

        _sources.TryGetValue(element, out var existing);
        if (existing?.Disposable is NewMediaPlayerControl mpc && wantsApng)
        {
            mpc.Autoplay = props.Autoplay;
            mpc.IsLooping = props.Loop;
            mpc.SourceUrl = url;
            return;
        }
        if (existing?.Provider is GifMediaSource && isAnimated && !wantsApng)
            return;
        if (existing is not null)
            DisposeSource(element);
        CreateAnimatedImageSource(element);
    }

    /// <summary>
    /// Always returns true; it sits inside the condition chain in HandleChanged only for its side
    /// effect of recording the version.
    /// </summary>
    private static bool MarkResourceDetected(
        ManagedSource managed, ImageProperties properties)
    {
        managed.DetectedResourceVersion = properties.ResourceVersion;
        return true;
    }

    /// <summary>
    /// Only an image backed by a media player takes Autoplay and Loop here; a GIF provider is not
    /// touched.
    /// </summary>
    private void UpdateAnimatedImagePlaybackSettings(SceneElement element)
    {
        var props = element.GetProperties<ImageProperties>()!;
        if (!_sources.TryGetValue(element, out var managed))
            return;
        if (managed.Disposable is NewMediaPlayerControl mpc)
        {
            mpc.Autoplay = props.Autoplay;
            mpc.IsLooping = props.Loop;
        }
    }

    /// <summary>
    /// Does nothing when the properties are null or the element has no entry.
    /// </summary>
    private void UpdateMediaPlaybackSettings(SceneElement element)
    {
        var props = element.GetProperties<MediaProperties>();
        if (props is null) return;

        if (!_sources.TryGetValue(element, out var managed))
            return;
        if (managed.Disposable is NewMediaPlayerControl mpc)
        {
            mpc.Autoplay = props.Autoplay;
            mpc.IsLooping = props.Loop;
        }
    }

    /// <summary>
    /// Follows the same rules as UpdateVideoSource: a stale or cancelled entry is disposed, a live
    /// player is retargeted, and a new player is created only for a non-empty URL, published as
    /// audio-only.
    /// </summary>
    private void UpdateAudioSource(SceneElement element)
    {
        var props = element.GetProperties<MediaProperties>();
        var url = props?.SourceUrl;

        _sources.TryGetValue(element, out var existingManaged);
        if (existingManaged is not null &&
            (existingManaged.Cancelled ||
             !ReferenceEquals(element.MediaSource, existingManaged.Provider)))
        {
            DisposeSource(element);
            existingManaged = null;
        }

        if (existingManaged?.Disposable is NewMediaPlayerControl mpc)
        {
            mpc.Autoplay = props?.Autoplay ?? true;
            mpc.IsLooping = props?.Loop ?? true;
            mpc.SourceUrl = url;
            return;
        }

        if (string.IsNullOrEmpty(url)) return;
        var newMpc = new NewMediaPlayerControl { IsLooping = props?.Loop ?? true, Autoplay = props?.Autoplay ?? true };
        var sub = WirePlaybackAudio(element, newMpc);
        PublishFileMediaSource(element, newMpc, sub,
            SourceType.Audio, url, audioOnly: true, existingManaged);
    }

    /// <summary>
    /// Returns at once when the element has no entry. On Windows, without the system picker, it
    /// first tries to retarget the running headless capture; only when that fails does it claim a
    /// superseding async start.
    /// </summary>
    private void UpdateScreenCaptureSource(
        SceneElement element,
        CaptureWindowResolution? explicitlySelectedWindow = default,
        bool useSystemPicker = false)
    {
        var props = element.GetProperties<ScreenCaptureProperties>()!;

        if (!_sources.TryGetValue(element, out var managed))
            return;

        if (!useSystemPicker && OperatingSystem.IsWindows()
            && managed.Disposable is HeadlessCaptureSource headless
            && TryInPlaceSwitch(headless, props, explicitlySelectedWindow))
        {
            return;
        }

        // If the entry refuses the claim, no start happens. Otherwise the claimed generation is
        // passed to StartScreenCaptureSourceAsync with the current mode and device.
        if (!managed.TryBeginSupersedingAsyncStart(out var startGeneration))
            return;
        StartScreenCaptureSourceAsync(
            element, managed, props.CaptureMode, props.SelectedDeviceId, startGeneration,
            explicitlySelectedWindow, useSystemPicker);
    }

    /// <summary>
    /// Returns false for a missing platform, a picker-based platform, an invalid explicit window,
    /// an unresolved target, a failed switch or any exception. The caller then falls back to a full
    /// restart.
    /// </summary>
    private bool TryInPlaceSwitch(
        HeadlessCaptureSource wrapper,
        ScreenCaptureProperties props,
        CaptureWindowResolution? explicitlySelectedWindow = default)
    {
        try
        {
            var platform = GetScreenCapturePlatform();
            // A null platform yields null, which is != false, so it is rejected here along with
            // picker-based platforms.
            if (platform?.UsesSystemPicker != false)
                return false;

            if (explicitlySelectedWindow is { } acceptedWindow)
            {
                // Validate an explicitly selected window before retargeting
                // the running capture to it.
                if (!IsValidExplicitWindowResolution(
                        props.CaptureMode, props.SelectedDeviceId, acceptedWindow))
                    return false;
                return wrapper.SwitchToWindow(acceptedWindow);
            }

            // Without an explicit window, the target is looked up by the selection key among live
            // windows or monitors.
            var enumerator = platform.CreateEnumerator();
            if (props.CaptureMode == (int)CaptureMode.Window)
            {
                var resolution = CaptureTargetMatcher.ResolveWindowWithProvenance(
                    enumerator.GetWindows(), props.SelectedDeviceId);
                // When no live window matches and a key is set, the desired window recorded for
                // that key is used, tagged as a DesiredObservation.
                if (!resolution.HasWindow && !string.IsNullOrEmpty(props.SelectedDeviceId))
                {
                    var desired = CaptureTargetMatcher.DesiredWindow(props.SelectedDeviceId);
                    if (desired is not null)
                        resolution = new CaptureWindowResolution(
                            desired, props.SelectedDeviceId,
                            CaptureWindowResolutionProvenance.DesiredObservation);
                }
                return resolution.Window is not null && wrapper.SwitchToWindow(resolution);
            }
            // Tries a live monitor first, then the desired monitor for a non-empty ID; an empty ID
            // with no match means no switch.
            var monitor = CaptureTargetMatcher.ResolveMonitor(
                enumerator.GetMonitors(), props.SelectedDeviceId) ??
                (string.IsNullOrEmpty(props.SelectedDeviceId)
                    ? null
                    : CaptureTargetMatcher.DesiredMonitor(props.SelectedDeviceId));
            return monitor is not null && wrapper.SwitchToMonitor(monitor);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when there is no platform, when a picker-based platform is called without
    /// useSystemPicker, when an explicit window fails validation, or when no target resolves.
    /// Exceptions pass to the caller.
    /// </summary>
    private IScreenCaptureEngine? CreateCaptureEngine(
        int captureMode,
        string selectedDeviceId,
        CaptureWindowResolution? explicitlySelectedWindow = default,
        bool useSystemPicker = false)
    {
        try
        {
            var platform = GetScreenCapturePlatform();
            if (platform is null)
                return null;

            if (platform.UsesSystemPicker)
                return useSystemPicker
                    ? platform.CreateForPicker(captureMode == (int)CaptureMode.Window
                        ? ScreenCapture.Models.CaptureMode.Window
                        : ScreenCapture.Models.CaptureMode.Monitor)
                    : null;

            // Uses the exact check rather than the explicit one, so a resolution with
            // ActiveFallback provenance is accepted here, while TryInPlaceSwitch requires
            // CanGrantInputAuthority.
            if (explicitlySelectedWindow is { } acceptedWindow)
            {
                // Revalidate an explicitly selected window before creating
                // an engine for it.
                if (!IsValidExactWindowResolution(
                        captureMode, selectedDeviceId, acceptedWindow))
                {
                    DiagnosticsLogger.Warn(
                        "FrameSourceService",
                        "Rejected invalid explicit window resolution");
                    return null;
                }
                return platform.CreateForWindow(acceptedWindow);
            }

            var enumerator = platform.CreateEnumerator();
            if (captureMode == (int)CaptureMode.Window)
            {
                // Prefer a live window match; otherwise fall back to the
                // desired window recorded for the selection.
                var resolution = CaptureTargetMatcher.ResolveWindowWithProvenance(
                    enumerator.GetWindows(), selectedDeviceId);
                if (!resolution.HasWindow && !string.IsNullOrEmpty(selectedDeviceId))
                {
                    var desired = CaptureTargetMatcher.DesiredWindow(selectedDeviceId);
                    if (desired is not null)
                        resolution = new CaptureWindowResolution(
                            desired, selectedDeviceId,
                            CaptureWindowResolutionProvenance.DesiredObservation);
                }
                if (resolution.Window is null)
                    return null;
                return platform.CreateForWindow(resolution);
            }
            var monitor = CaptureTargetMatcher.ResolveMonitor(
                enumerator.GetMonitors(), selectedDeviceId) ??
                (string.IsNullOrEmpty(selectedDeviceId)
                    ? null
                    : CaptureTargetMatcher.DesiredMonitor(selectedDeviceId));
            return monitor is null ? null : platform.CreateForMonitor(monitor);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// An injected platform takes precedence over the loader's current one.
    /// </summary>
    private IScreenCapturePlatform GetScreenCapturePlatform()
        => _screenCapturePlatform ?? ScreenCapturePlatformLoader.Current;

    /// <summary>
    /// Stricter than the exact check: ActiveFallback alone is not enough without
    /// CanGrantInputAuthority.
    /// </summary>
    private static bool IsValidExplicitWindowResolution(
        int captureMode,
        string selectedDeviceId,
        CaptureWindowResolution resolution)
        => resolution.CanGrantInputAuthority
            && IsValidExactWindowResolution(captureMode, selectedDeviceId, resolution);

    /// <summary>
    /// Every condition must hold: Window mode; authority or ActiveFallback provenance; a window
    /// with a non-zero handle, a positive PID, and a non-blank process name and title; the selected
    /// ID equal to the selection key; and the key rebuilt from the window equal to that key. A
    /// resolution whose stored key matches but whose window now yields a different key is rejected.
    /// </summary>
    private static bool IsValidExactWindowResolution(
        int captureMode, string selectedDeviceId, CaptureWindowResolution resolution)
    {
        if (captureMode != (int)CaptureMode.Window
            || (!resolution.CanGrantInputAuthority
                && resolution.Provenance != CaptureWindowResolutionProvenance.ActiveFallback)
            || resolution.Window is not { } window
            || window.Handle == IntPtr.Zero
            || window.Pid <= 0
            || string.IsNullOrWhiteSpace(window.ProcessName)
            || string.IsNullOrWhiteSpace(window.Title)
            || !string.Equals(
                selectedDeviceId, resolution.SelectionKey, StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            CaptureTargetMatcher.WindowKey(window),
            resolution.SelectionKey,
            StringComparison.Ordinal);
    }
    private void DisposeSource(SceneElement element)
    {
        if (!_sources.TryGetValue(element, out var managed))
            return;

        // Mark the source cancelled first so that late worker results are
        // discarded.
        managed.Cancelled = true;
        // Cancel any async start token before clearing or disposing the source
        // so an in-flight creation cannot publish into this managed state.
        managed.CancelCancellableAsyncStart();
        // Detaching the provider from the element first makes the ReferenceEquals check in the
        // Update* methods fail for this entry from now on.
        element.MediaSource = null;
        if (managed.Type == SourceType.Animated &&
            element.Properties is ImageProperties imageProperties)
        {
            imageProperties.SetAnimatedSource(false);
        }
        TryUnregisterElementAudio(element);

        if (managed.Type == SourceType.ScreenCapture)
        {
            // For screen capture, the provider and the disposable are taken out of the entry, so
            // DisposeProviderAndSource is not used and the queued teardown holds both.
            var currentSnapshot = managed.TakeProvider();
            var heldDisposable = managed.Disposable;
            managed.Disposable = null;
            // Screen capture providers are queued for teardown instead of
            // being disposed inline.
            QueueCaptureTeardown(element, managed, currentSnapshot, heldDisposable);
        }
        else
        {
            managed.DisposeProviderAndSource();
        }
        // After teardown the entry is marked terminal, unsubscribed, tracked as retired and
        // removed from _sources. For screen capture, route removal is queued last.
        managed.EnterTerminalTeardown();
        managed.Unsubscribe();

        TrackSourceRetirement(managed);
        _sources.Remove(element);
        if (managed.Type == SourceType.ScreenCapture)
            QueueScreenCaptureRouteRemoval(element);
    }

    /// <summary>
    /// The keys are copied with ToList because DisposeSource removes entries during the loop. Each
    /// failure is collected so the remaining sources are still disposed, and all failures are
    /// handed to ThrowLifecycleFailures at the end.
    /// </summary>
    private void DisposeAllSources()
    {
        var failures = new List<Exception>();
        foreach (var element in _sources.Keys.ToList())
        {
            try
            {
                DisposeSource(element);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        ThrowLifecycleFailures(null, failures, "Dispose all media sources");
    }

    #endregion
}
