/*
 * Starts, restarts and publishes the screen-capture and browser media sources that feed scene
 * elements, each tracked per element in _sources as a ManagedSource. A start claims a generation
 * on its ManagedSource and builds the engine, wrapper and media source inside RunOwnedAsync. It
 * then posts a callback (PostOwnedUiCallback for capture, Dispatcher.UIThread.Post for browser)
 * that confirms the claim is still current before a TryCommitAsyncStart transaction installs the
 * new provider and engine. After a commit, the Reconcile methods push the element's latest
 * properties into the live wrapper; after a failure, the CompleteFailed methods may claim a retry
 * and start again. _isDisposed, source.Cancelled and the generation are rechecked repeatedly,
 * because the source can be replaced or cancelled between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Switches a window-mode capture element to a window the user picked explicitly. The first
    /// guard returns false before anything changes when the element, its properties, the window
    /// descriptor or its registered source do not qualify. A window needs a non-zero handle, a
    /// positive pid, and a non-blank process name and title. A second selection for the same
    /// element is rejected while one is still in progress, which is what the pending-selection
    /// entry signals.
    /// </summary>
    internal bool TrySelectCaptureWindow(
        SceneElement element,
        CallaVia.Studio.ScreenCapture.Models.CaptureWindow window)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(window);
        if (_isDisposed
            || element.Type != ElementType.ScreenCapture
            || element.Properties is not ScreenCaptureProperties capture
            || capture.CaptureMode != ScreenCaptureProperties.ModeWindow
            || window.Handle == IntPtr.Zero
            || window.Pid <= 0
            || string.IsNullOrWhiteSpace(window.ProcessName)
            || string.IsNullOrWhiteSpace(window.Title)
            || !_sources.TryGetValue(element, out var source)
            || source.Cancelled
            || _pendingExplicitWindowSelections.ContainsKey(element))
        {
            return false;
        }

        // The resolution's SelectionKey becomes the stored device id, so the later ordinal
        // comparison checks that the property holds exactly that key.
        var resolution = CallaVia.Studio.ScreenCapture.CaptureWindowResolution
            .FromExplicitUserSelection(window);
        // The entry exists only while this call runs: it is added before the property write and
        // removed in the finally block, even when UpdateScreenCaptureSource throws.
        _pendingExplicitWindowSelections.Add(element, resolution);
        try
        {
            capture.SelectedDeviceId = resolution.SelectionKey;
            // The first guard's conditions are checked again after the property write, so a source
            // that was replaced, cancelled or switched out of window mode in between is not
            // updated; a false here leaves the new key written but starts nothing.
            if (_isDisposed
                || capture.CaptureMode != ScreenCaptureProperties.ModeWindow
                || !string.Equals(
                    capture.SelectedDeviceId,
                    resolution.SelectionKey,
                    StringComparison.Ordinal)
                || !_sources.TryGetValue(element, out var current)
                || !ReferenceEquals(current, source)
                || current.Cancelled)
            {
                return false;
            }

            UpdateScreenCaptureSource(
                element,
                resolution,
                useSystemPicker: false);
            return true;
        }
        finally
        {
            _pendingExplicitWindowSelections.Remove(element);
        }
    }

    /// <summary>
    /// Chooses which window receives input for a screen-mode capture, not which window is captured.
    /// It works only when the live source's Disposable is a HeadlessCaptureSource, and the window
    /// must pass the same handle, pid, process-name and title checks as window selection.
    /// </summary>
    internal bool TrySelectCaptureInputWindow(
        SceneElement element,
        CallaVia.Studio.ScreenCapture.Models.CaptureWindow window)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(window);
        if (_isDisposed
            || element.Type != ElementType.ScreenCapture
            || element.Properties is not ScreenCaptureProperties capture
            || capture.CaptureMode != ScreenCaptureProperties.ModeScreen
            || window.Handle == IntPtr.Zero
            || window.Pid <= 0
            || string.IsNullOrWhiteSpace(window.ProcessName)
            || string.IsNullOrWhiteSpace(window.Title)
            || !_sources.TryGetValue(element, out var source)
            || source.Cancelled
            || source.Disposable is not HeadlessCaptureSource wrapper)
        {
            return false;
        }

        var inputWindow = CallaVia.Studio.ScreenCapture.CaptureWindowResolution
            .FromExplicitUserSelection(window);
        // InputWindowId is stored only after the wrapper accepts the target, so a rejected window
        // leaves the property unchanged.
        if (!wrapper.SetCapturedWindowInputTarget(inputWindow))
        {
            return false;
        }

        capture.InputWindowId = inputWindow.SelectionKey;
        return true;
    }

    /// <summary>
    /// Restarts capture through the platform's own picker. A null platform also fails the check,
    /// because the null-conditional yields null and null != true.
    /// </summary>
    internal bool TrySelectCaptureWithSystemPicker(SceneElement element)
    {
        if (_isDisposed
            || element.Type != ElementType.ScreenCapture
            || element.Properties is not ScreenCaptureProperties
            || !_sources.TryGetValue(element, out var source)
            || source.Cancelled
            || GetScreenCapturePlatform()?.UsesSystemPicker != true)
        {
            return false;
        }

        UpdateScreenCaptureSource(
            element,
            explicitlySelectedWindow: null,
            useSystemPicker: true);
        return true;
    }

    /// <summary>
    /// Restarts capture from the element's current properties. It returns true once a new
    /// generation is claimed and its async start queued, not once capture is running. Without a
    /// system picker, window mode needs the caller's selectedWindow, which must match the stored
    /// SelectedDeviceId through IsValidExactWindowResolution, and any mode needs a non-blank device
    /// id. With a system picker, neither is required.
    /// </summary>
    internal bool TryRestartScreenCapture(
        SceneElement element,
        CallaVia.Studio.ScreenCapture.Models.CaptureWindow? selectedWindow = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (_isDisposed
            || element.Type != ElementType.ScreenCapture
            || element.Properties is not ScreenCaptureProperties capture
            || !_sources.TryGetValue(element, out var source)
            || source.Cancelled)
        {
            return false;
        }

        var capturePlatform = GetScreenCapturePlatform();
        if (capturePlatform is null)
        {
            return false;
        }

        // Mode and device id are read once into locals so the validation and the queued start use
        // the same snapshot even if the properties change afterwards.
        var usesSystemPicker = capturePlatform.UsesSystemPicker;
        var captureMode = capture.CaptureMode;
        var selectedDeviceId = capture.SelectedDeviceId;
        // Stays null in screen mode and on system-picker platforms; only window mode without a
        // picker fills it.
        CallaVia.Studio.ScreenCapture.CaptureWindowResolution? explicitlySelectedWindow = null;
        if (!usesSystemPicker
            && captureMode == ScreenCaptureProperties.ModeWindow)
        {
            if (selectedWindow is null)
            {
                return false;
            }

            var captureResolution = CallaVia.Studio.ScreenCapture.CaptureWindowResolution
                .FromExplicitCaptureSelection(selectedWindow);
            if (!IsValidExactWindowResolution(
                captureMode,
                selectedDeviceId,
                captureResolution))
            {
                return false;
            }

            explicitlySelectedWindow = captureResolution;
        }

        // Only screen and window modes can be restarted. TryBeginSupersedingAsyncStart is the last
        // operand of the || chain, so it runs only after every other check passes, and a rejected
        // call claims no generation.
        if (captureMode is not (ScreenCaptureProperties.ModeScreen
                or ScreenCaptureProperties.ModeWindow)
            || (!usesSystemPicker && string.IsNullOrWhiteSpace(selectedDeviceId))
            || _isDisposed
            || source.Cancelled
            || !ReferenceEquals(element.Properties, capture)
            || !_sources.TryGetValue(element, out var currentSource)
            || !ReferenceEquals(currentSource, source)
            || !source.TryBeginSupersedingAsyncStart(
                out int generation))
        {
            return false;
        }

        StartScreenCaptureSourceAsync(
            element,
            source,
            captureMode,
            selectedDeviceId,
            generation,
            explicitlySelectedWindow,
            usesSystemPicker);
        return true;
    }

    /// <summary>
    /// True only while the service is live, the source is not cancelled, the given generation is
    /// still current on it and the element still maps to this exact source object. The commit
    /// transactions call it again after each step that could let another start take over.
    /// </summary>
    private bool IsCurrentCaptureStart(
        SceneElement element,
        ManagedSource source,
        int generation) =>
        !_isDisposed
        && !source.Cancelled
        && source.IsCurrentAsyncStart(generation)
        && _sources.TryGetValue(element, out var currentSource)
        && ReferenceEquals(currentSource, source);

    /// <summary>
    /// Runs one claimed screen-capture start: it builds the engine, wraps it, starts it in the
    /// owned async work, then publishes it from a UI callback. Apart from the early exit when the
    /// claim can no longer run, an exit either publishes the pair and completes the generation as
    /// successful, or tears down what it built and calls CompleteFailedScreenCaptureStart so a
    /// retry can be decided.
    /// </summary>
    private void StartScreenCaptureSourceAsync(
        SceneElement element,
        ManagedSource source,
        int captureMode,
        string selectedDeviceId,
        int generation,
        CallaVia.Studio.ScreenCapture.CaptureWindowResolution? explicitlySelectedWindow = null,
        bool useSystemPicker = false)
    {
        // A claim that can no longer run is completed without going through the failure and retry
        // path.
        if (!source.CanRunClaimedAsyncStart(generation, requireUnpublished: false))
        {
            source.CompleteAsyncStart(generation);
            return;
        }
        // The token is bound to this generation; it is checked before engine creation and passed
        // to wrapper.Start, so cancellation surfaces as OperationCanceledException.
        var startToken = source.BindAsyncStartCancellation(generation);
        // Reports a Waiting status for this generation, with default backend, transfer,
        // relationship and reason values, before any engine exists.
        QueueScreenCaptureRoute(
            element,
            source,
            generation,
            new CallaVia.Studio.Core.CaptureRouteSnapshot(
                default(CallaVia.Studio.Core.CaptureRouteBackend),
                CallaVia.Studio.Core.CaptureRouteStatus.Waiting,
                default(CallaVia.Studio.Core.CaptureTransferKind),
                default(CallaVia.Studio.Core.CaptureDeviceRelationship),
                default(CallaVia.Studio.Core.CaptureFallbackReason),
                null,
                null,
                0L));

        source.RunOwnedAsync(() =>
        {
            HeadlessCaptureSource? wrapper = null;
            CallaVia.Studio.Recording.MediaSources.ScreenCaptureMediaSource? mediaSource = null;
            bool isCommitted = false;
            try
            {
                startToken.ThrowIfCancellationRequested();
                var engine = CreateCaptureEngine(
                    captureMode,
                    selectedDeviceId,
                    explicitlySelectedWindow,
                    useSystemPicker);
                // A null engine is handled as an unavailable engine, not as an exception: it is
                // logged as a warning, reported with EngineUnavailable and completed as failed
                // directly, returning before the checks after the try block.
                if (engine == null)
                {
                    DiagnosticsLogger.Warn("FrameSourceService",
                        $"ScreenCapture startup failed: " +
                        $"element={element.Id}, generation={generation}, " +
                        $"reason={CallaVia.Studio.Core.CaptureFallbackReason.EngineUnavailable}");
                    QueueScreenCaptureStartFailure(
                        element,
                        source,
                        generation,
                        CallaVia.Studio.Core.CaptureFallbackReason.EngineUnavailable);
                    CompleteFailedScreenCaptureStart(
                        element,
                        source,
                        generation);
                    return;
                }

                // The route callback captures this generation, so later snapshots from the engine
                // are reported against the start that created them.
                wrapper = new HeadlessCaptureSource(
                    engine,
                    snapshot => QueueScreenCaptureRoute(
                        element,
                        source,
                        generation,
                        snapshot));
                mediaSource = new CallaVia.Studio.Recording.MediaSources
                    .ScreenCaptureMediaSource(wrapper, OnFrameReceived);
                // isCommitted is set only after Start returns, so an exception from Start leaves a
                // built but uncommitted wrapper for the rollback below.
                wrapper.Start(startToken);
                isCommitted = true;
            }
            catch (OperationCanceledException)
                when (startToken.IsCancellationRequested)
            {
                // Only cancellation of this start's own token takes this path, reported as
                // Cancelled without an error log. An OperationCanceledException from another token
                // falls to the general handler, which also maps it to Cancelled but logs it.
                QueueScreenCaptureStartFailure(
                    element,
                    source,
                    generation,
                    CallaVia.Studio.Core.CaptureFallbackReason.Cancelled);
            }
            catch (Exception exception)
            {
                // A construction cleanup failure hands its pending retirement to the source, and a
                // terminal failure moves the source into terminal teardown, before the failure is
                // logged and reported.
                if (exception is SourceConstructionCleanupException retirement)
                {
                    source.TrackConstructionCleanup(retirement.Retirement);
                }
                if (TerminalTeardownQuarantine.IsTerminalFailure(exception))
                {
                    source.EnterTerminalTeardown(exception);
                }
                DiagnosticsLogger.Error(
                    "FrameSourceService",
                    $"ScreenCapture startup failed: " +
                    $"element={element.Id}, generation={generation}, " +
                    $"exception={exception}");
                QueueScreenCaptureStartFailure(
                    element,
                    source,
                    generation,
                    exception is OperationCanceledException
                        ? CallaVia.Studio.Core.CaptureFallbackReason.Cancelled
                        : CallaVia.Studio.Core.CaptureFallbackReason.StartFailed,
                    exception.Message);
            }

            // A null wrapper means the exception came before HeadlessCaptureSource was assigned,
            // so there is no wrapper to roll back here.
            if (wrapper == null)
            {
                CompleteFailedScreenCaptureStart(element, source, generation);
                return;
            }
            // A wrapper without isCommitted means the media source construction or Start threw;
            // RollbackUnpublishedCaptureStart receives both, and mediaSource may be null.
            if (!isCommitted)
            {
                RollbackUnpublishedCaptureStart(
                    source,
                    mediaSource,
                    wrapper);
                CompleteFailedScreenCaptureStart(element, source, generation);
                return;
            }

            // mediaSource is non-null here, because isCommitted is set only after it was assigned.
            var startedWrapper = wrapper;
            var startedMediaSource = mediaSource!;
            source.PostOwnedUiCallback(() =>
            {
                // ownershipTransferred records whether the source holds the started pair, which
                // decides who tears it down on failure; commitSucceeded picks the success or
                // failure completion in the finally block.
                var ownershipTransferred = false;
                var commitSucceeded = false;
                try
                {
                    _sources.TryGetValue(element, out var currentStart);
                    if (source.Cancelled
                        || !ReferenceEquals(currentStart, source)
                        || !source.IsCurrentAsyncStart(generation))
                    {
                        QueueCaptureTeardown(
                            element,
                            source,
                            startedMediaSource,
                            startedWrapper);
                        return;
                    }

                    // Cursor and frame-rate settings are applied before publication, and the
                    // current-start check is repeated after these calls so a start superseded
                    // during them is torn down instead of committed.
                    var props = element.GetProperties<ScreenCaptureProperties>();
                    startedWrapper.CaptureCursor = props.ShowCursor;
                    startedWrapper.TargetFps = props.TargetFps;
                    if (!IsCurrentCaptureStart(element, source, generation))
                    {
                        QueueCaptureTeardown(
                            element,
                            source,
                            startedMediaSource,
                            startedWrapper);
                        return;
                    }

                    // Filled inside the transaction with what the source held before, then queued
                    // for teardown in the finally block even when the transaction throws; both may
                    // still be null if the lambda returned early.
                    IMediaSource? retiredProvider = null;
                    IDisposable? retiredEngine = null;
                    bool transactionApplied;
                    try
                    {
                        // transactionApplied is what TryCommitAsyncStart returns for this
                        // generation and lambda; the lambda returns false at any failed check and
                        // otherwise its publication verdict.
                        transactionApplied = source.TryCommitAsyncStart(generation, () =>
                        {
                            if (!IsCurrentCaptureStart(element, source, generation))
                            {
                                return false;
                            }

                            // Withdraw out of band and capture the old owners
                            // as locals. Native teardown runs outside the lock.
                            element.MediaSource = null;
                            if (!IsCurrentCaptureStart(
                                    element,
                                    source,
                                    generation))
                            {
                                return false;
                            }
                            // TakeProvider removes the old provider from the source, and the old
                            // Disposable is read before it is overwritten, so both can be retired.
                            retiredProvider = source.TakeProvider();
                            retiredEngine = source.Disposable;
                            source.Disposable = startedWrapper;

                            // The started source remains in locals until the
                            // owner adopts it and the publication verifies.
                            source.Provider = startedMediaSource;
                            ownershipTransferred = true;
                            element.MediaSource = startedMediaSource;
                            // Publication counts only if the start is still current and the source
                            // and the element both still reference exactly the started objects
                            // after the assignments.
                            var published = IsCurrentCaptureStart(
                                    element,
                                    source,
                                    generation)
                                && ReferenceEquals(
                                    source.Provider,
                                    startedMediaSource)
                                && ReferenceEquals(
                                    source.Disposable,
                                    startedWrapper)
                                && ReferenceEquals(
                                    element.MediaSource,
                                    startedMediaSource);
                            // When verification fails but the source still holds this attempt's
                            // pair, the pair is taken back and ownershipTransferred reset so the
                            // caller tears it down; a pair already replaced by someone else is
                            // left alone.
                            if (!published
                                && ReferenceEquals(
                                    source.Provider,
                                    startedMediaSource)
                                && ReferenceEquals(
                                    source.Disposable,
                                    startedWrapper))
                            {
                                // A verified republication supersedes this
                                // attempt. Withdraw only this owned source.
                                if (ReferenceEquals(
                                        element.MediaSource,
                                        startedMediaSource))
                                {
                                    element.MediaSource = null;
                                }
                                if (ReferenceEquals(
                                        source.Provider,
                                        startedMediaSource)
                                    && ReferenceEquals(
                                        source.Disposable,
                                        startedWrapper))
                                {
                                    source.Provider = null;
                                    source.Disposable = null;
                                    ownershipTransferred = false;
                                }
                            }
                            return published;
                        });
                    }
                    finally
                    {
                        QueueCaptureTeardown(
                            element,
                            source,
                            retiredProvider,
                            retiredEngine);
                    }

                    // After a failed transaction, a pair the source still holds stays with it and
                    // only an unowned pair is torn down here; the finally block then completes the
                    // generation as failed.
                    if (!transactionApplied)
                    {
                        if (!ownershipTransferred)
                        {
                            QueueCaptureTeardown(
                                element,
                                source,
                                startedMediaSource,
                                startedWrapper);
                        }
                        return;
                    }
                    // Audio is registered after the commit, and success is then judged from the
                    // live state, so a source cancelled or replaced in the meantime ends on the
                    // failure path.
                    TryRegisterElementAudio(element);
                    commitSucceeded =
                        !source.Cancelled
                        && ReferenceEquals(
                            source.Provider,
                            startedMediaSource)
                        && ReferenceEquals(
                            element.MediaSource,
                            startedMediaSource);
                }
                catch (Exception exception)
                {
                    // Reports StartFailed for this generation before any cleanup.
                    QueueScreenCaptureStartFailure(
                        element,
                        source,
                        generation,
                        CallaVia.Studio.Core.CaptureFallbackReason.StartFailed,
                        exception.Message);
                    // Local UI callback failures do not prove any live owner.
                    // Capture the idempotent exact finite handles even if a
                    // partial transition has already mutated the source.
                    var staleProvider = !ownershipTransferred
                            || ReferenceEquals(
                                source.Provider,
                                startedMediaSource)
                        ? startedMediaSource
                        : null;
                    var staleEngine = !ownershipTransferred
                            || ReferenceEquals(
                                source.Disposable,
                                startedWrapper)
                        ? (IDisposable)startedWrapper
                        : null;
                    // Clears from the source only the exact started objects, never a pair
                    // installed by a later start.
                    if (ReferenceEquals(source.Provider, startedMediaSource))
                    {
                        source.Provider = null;
                    }
                    if (ReferenceEquals(source.Disposable, startedWrapper))
                    {
                        source.Disposable = null;
                    }
                    QueueCaptureTeardown(
                        element,
                        source,
                        staleProvider,
                        staleEngine);
                }
                finally
                {
                    // On success the cancellation binding is released first;
                    // CompleteSuccessfulAsyncStart then decides whether the published wrapper is
                    // reconciled with the latest properties.
                    if (commitSucceeded)
                    {
                        source.ReleaseAsyncStartCancellation(generation);
                        if (source.CompleteSuccessfulAsyncStart(generation))
                        {
                            ReconcilePublishedScreenCaptureSource(
                                element,
                                source,
                                startedWrapper);
                        }
                    }
                    else
                    {
                        CompleteFailedScreenCaptureStart(
                            element,
                            source,
                            generation);
                    }
                }
            }, new CaptureTeardown(element, startedMediaSource, startedWrapper));
        });
    }

    /// <summary>
    /// Pushes the element's current ShowCursor and TargetFps into a published capture wrapper. It
    /// does nothing unless the source is still registered, not cancelled, still owns this wrapper
    /// and has a provider. Failures while reading properties or setting values are logged, not
    /// thrown.
    /// </summary>
    private void ReconcilePublishedScreenCaptureSource(
        SceneElement element,
        ManagedSource source,
        HeadlessCaptureSource wrapper)
    {
        _sources.TryGetValue(element, out var currentSource);
        if (_isDisposed
            || source.Cancelled
            || !ReferenceEquals(currentSource, source)
            || !ReferenceEquals(source.Disposable, wrapper)
            || source.Provider is null)
        {
            return;
        }

        try
        {
            var props = element.GetProperties<ScreenCaptureProperties>();
            wrapper.CaptureCursor = props.ShowCursor;
            wrapper.TargetFps = props.TargetFps;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(
                "FrameSourceService",
                $"Screen capture post-publication reconcile failed: " +
                $"element={element.Id}, exception={exception}");
        }
    }

    /// <summary>
    /// Ends a failed screen-capture generation and may schedule a retry. When
    /// CompleteFailedAsyncStartAndRetainRetry returns false nothing more happens; otherwise the
    /// retry is decided on the UI thread after confirming the source is still the registered one.
    /// </summary>
    private void CompleteFailedScreenCaptureStart(
        SceneElement element,
        ManagedSource source,
        int generation)
    {
        source.ReleaseAsyncStartCancellation(generation);
        if (!source.CompleteFailedAsyncStartAndRetainRetry(generation))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            _sources.TryGetValue(element, out var currentSource);
            if (_isDisposed
                || source.Cancelled
                || !ReferenceEquals(currentSource, source))
            {
                return;
            }

            var props = element.GetProperties<ScreenCaptureProperties>();
            // The decision can find a wrapper already published by another start, which is
            // reconciled instead of restarted, or claim nextGeneration for a fresh start; any
            // other admission ends here.
            var retryAdmission = source.DecideScreenRetryAfterFailure(
                generation,
                out var publishedProvider,
                out var nextGeneration);
            if (retryAdmission == AsyncStartAdmission.Published
                && publishedProvider is HeadlessCaptureSource wrapper)
            {
                ReconcilePublishedScreenCaptureSource(
                    element,
                    source,
                    wrapper);
                return;
            }

            if (retryAdmission == AsyncStartAdmission.StartClaimed)
            {
                // Retries use the element's current mode and device id and the default arguments,
                // so no explicit window is passed and the system picker is not used.
                StartScreenCaptureSourceAsync(
                    element,
                    source,
                    props.CaptureMode,
                    props.SelectedDeviceId,
                    nextGeneration);
            }
        });
    }

    /// <summary>
    /// Registers a browser ManagedSource for the element and subscribes to its property changes.
    /// When the browser engine plugin is unsupported, the source is still registered and subscribed
    /// but no start is attempted. BrowserUseIsolatedSession is true only when the properties are
    /// BrowserProperties with UseIsolatedSession set.
    /// </summary>
    private void CreateBrowserSource(SceneElement element)
    {
        if (!BrowserEnginePlugin.IsSupported)
        {
            var missing = new ManagedSource(null, SourceType.Browser)
            {
                BrowserUseIsolatedSession =
                    element.Properties is BrowserProperties { UseIsolatedSession: true }
            };
            _sources[element] = missing;
            SubscribePropertyChanges(element, missing);
            return;
        }

        var source = new ManagedSource(null, SourceType.Browser)
        {
            BrowserUseIsolatedSession =
                element.Properties is BrowserProperties { UseIsolatedSession: true }
        };
        _sources[element] = source;
        SubscribePropertyChanges(element, source);

        StartBrowserSourceAsync(element, source);
    }

    /// <summary>
    /// Claims an exclusive start for a browser source. A start already published is reconciled
    /// instead of restarted, and any admission other than StartClaimed returns without work. The
    /// start request is captured on the calling thread; the engine, wrapper and media source are
    /// then built inside RunOwnedAsync and published from a Dispatcher.UIThread callback.
    /// </summary>
    private void StartBrowserSourceAsync(SceneElement element, ManagedSource source)
    {
        var admission = source.DecideExclusiveAsyncStart(
            out var started,
            out var generation);
        if (admission == AsyncStartAdmission.Published
            && started is HeadlessBrowserSource published)
        {
            ReconcilePublishedBrowserSource(element, source, published);
            return;
        }

        if (admission != AsyncStartAdmission.StartClaimed)
        {
            return;
        }

        // Request construction reads element properties, so retain the capture
        // failure locally and withdraw the claimed generation before returning.
        BrowserStartRequest startRequest;
        try
        {
            startRequest = CaptureBrowserStartRequest(element);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                "FrameSourceService",
                $"Browser start request failed: element={element.Id}, " +
                $"generation={generation}, exception={ex}");
            CompleteFailedBrowserStart(element, source, generation);
            return;
        }

        source.RunOwnedAsync(() =>
        {
            CallaVia.Studio.Recording.MediaSources.BrowserMediaSource? mediaSource = null;
            HeadlessBrowserSource? wrapper = null;
            try
            {
                // If the engine, wrapper or media source constructor throws, the outer catch
                // disposes the wrapper if one was built and fails the generation.
                wrapper = new HeadlessBrowserSource(CreateBrowserEngine(
                    startRequest.Url,
                    startRequest.Width,
                    startRequest.Height,
                    startRequest.FrameRate));
                mediaSource = new CallaVia.Studio.Recording.MediaSources.BrowserMediaSource(wrapper);

                // Publication runs on the UI thread and first confirms this start is still
                // current; a stale start is rolled back there.
                Dispatcher.UIThread.Post(() =>
                {
                    var ownershipTransferred = false;
                    try
                    {
                        _sources.TryGetValue(element, out var currentStart);
                        if (source.Cancelled
                            || !ReferenceEquals(currentStart, source)
                            || !source.IsCurrentAsyncStart(generation))
                        {
                            RollbackBrowserStart(
                                element,
                                source,
                                mediaSource,
                                wrapper,
                                null);
                            return;
                        }

                        // The request used to build the engine may be out of date by now, so the
                        // latest request is captured and the differences are applied to the
                        // wrapper before publication.
                        var latestRequest = CaptureBrowserStartRequest(element);
                        ReconcileBrowserSource(
                            element,
                            wrapper,
                            startRequest,
                            latestRequest);
                        var transactionApplied = source.TryCommitAsyncStart(
                            generation,
                            () =>
                            {
                                if (!IsCurrentCaptureStart(
                                        element,
                                        source,
                                        generation))
                                {
                                    return false;
                                }

                                // Withdraw first so concurrent Render/Remove
                                // observes an unpublished element, then adopt.
                                if (!element.TryWithdrawMediaSource(mediaSource))
                                {
                                    return false;
                                }

                                wrapper.CompleteRenderCallbacks();
                                if (!IsCurrentCaptureStart(
                                        element,
                                        source,
                                        generation))
                                {
                                    return false;
                                }

                                source.Disposable = wrapper;
                                source.Provider = mediaSource;
                                ownershipTransferred = true;
                                element.MediaSource = mediaSource;
                                // Same verification as the capture path: still current, and both
                                // the source and the element reference the new media source; a
                                // failed verification with this pair still installed removes it
                                // and clears ownershipTransferred.
                                var published = IsCurrentCaptureStart(
                                        element,
                                        source,
                                        generation)
                                    && ReferenceEquals(
                                        source.Provider,
                                        mediaSource)
                                    && ReferenceEquals(
                                        element.MediaSource,
                                        mediaSource);
                                if (!published
                                    && ReferenceEquals(
                                        source.Provider,
                                        mediaSource)
                                    && ReferenceEquals(
                                        source.Disposable,
                                        wrapper))
                                {
                                    if (ReferenceEquals(
                                            element.MediaSource,
                                            mediaSource))
                                    {
                                        element.MediaSource = null;
                                    }
                                    if (ReferenceEquals(
                                            source.Provider,
                                            mediaSource)
                                        && ReferenceEquals(
                                            source.Disposable,
                                            wrapper))
                                    {
                                        source.Provider = null;
                                        source.Disposable = null;
                                        ownershipTransferred = false;
                                    }
                                }
                                return published;
                            });
                        // Both branches complete the generation as failed; only an unowned pair is
                        // rolled back first, because a pair the source still holds stays with the
                        // source.
                        if (!transactionApplied)
                        {
                            if (!ownershipTransferred)
                            {
                                RollbackBrowserStart(
                                    element,
                                    source,
                                    mediaSource,
                                    wrapper,
                                    null);
                                CompleteFailedBrowserStart(
                                    element,
                                    source,
                                    generation);
                            }
                            else
                            {
                                CompleteFailedBrowserStart(
                                    element,
                                    source,
                                    generation);
                            }
                            return;
                        }
                        // Success releases the cancellation binding, then
                        // CompleteSuccessfulAsyncStart decides whether the published wrapper gets
                        // a reconcile pass.
                        source.ReleaseAsyncStartCancellation(generation);
                        if (source.CompleteSuccessfulAsyncStart(generation))
                        {
                            ReconcilePublishedBrowserSource(
                                element,
                                source,
                                wrapper);
                        }
                    }
                    catch (Exception exception)
                    {
                        DiagnosticsLogger.Error(
                            "FrameSourceService",
                            $"Browser startup publication failed: " +
                            $"element={element.Id}, " +
                            $"exception={exception}");
                        // unpublished is true when ownership never reached the source, which skips
                        // callback unsubscription and provider withdrawal in the rollback; the
                        // generation is failed here only in that case.
                        RollbackBrowserStart(
                            element,
                            source,
                            mediaSource,
                            wrapper,
                            exception,
                            unpublished: !ownershipTransferred);
                        if (!ownershipTransferred)
                        {
                            CompleteFailedBrowserStart(
                                element,
                                source,
                                generation);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures while building the engine, wrapper or media source land here; the
                // wrapper, if built, is disposed before the generation is failed.
                DiagnosticsLogger.Error(
                    "FrameSourceService",
                    $"Browser startup failed: element={element.Id}, " +
                    $"generation={generation}, exception={ex}");
                wrapper?.Dispose();
                CompleteFailedBrowserStart(element, source, generation);
            }
        });
    }

    /// <summary>
    /// Undoes a browser start in a fixed order. When the start may have been published, it
    /// unsubscribes runtime callbacks and withdraws the provider; it then clears the source's
    /// references to these exact objects, disposes the provider and finally the wrapper. The
    /// unsubscribe, withdrawal and disposal steps run through TryLifecycleCleanup, which collects
    /// failures into cleanupFailures. A null wrapper makes the call a no-op.
    /// </summary>
    private static void RollbackBrowserStart(
        SceneElement element,
        ManagedSource source,
        CallaVia.Studio.Recording.MediaSources.BrowserMediaSource? provider,
        HeadlessBrowserSource? wrapper,
        Exception? primaryFailure,
        bool unpublished = false)
    {
        if (wrapper == null)
        {
            return;
        }

        List<Exception> cleanupFailures = [];
        // For an unpublished start, callback unsubscription and provider withdrawal are skipped
        // and cleanupComplete starts as true.
        var cleanupComplete = unpublished
            || TryLifecycleCleanup(source.UnsubscribeRuntimeCallbacks,
                cleanupFailures);
        if (!unpublished)
        {
            source.OnUnsubscribe = null;
        }

        if (provider is not null && !unpublished)
        {
            // A failed withdrawal is turned into an exception, so it is recorded as a cleanup
            // failure and blocks provider disposal.
            cleanupComplete &= TryLifecycleCleanup(() =>
            {
                if (!element.TryWithdrawMediaSource(provider))
                {
                    throw new InvalidOperationException(
                        "Browser provider was republished during startup rollback.");
                }
            }, cleanupFailures);
        }
        if (ReferenceEquals(source.Disposable, wrapper))
        {
            source.Disposable = null;
        }
        if (ReferenceEquals(source.Provider, provider))
        {
            source.Provider = null;
        }
        // The provider is disposed only when every earlier step succeeded, so a provider still
        // attached after a failed withdrawal is not disposed.
        if (cleanupComplete && provider is not null)
        {
            cleanupComplete = TryLifecycleCleanup(provider.Dispose,
                cleanupFailures);
        }
        // Incomplete cleanup moves the source into terminal teardown and hands the provider and
        // wrapper to NativeResourceQuarantine without disposing the wrapper; otherwise the wrapper
        // is disposed, and a failure there also enters terminal teardown.
        if (!cleanupComplete)
        {
            var aggregate = new TerminalTeardownException(
                "Browser consumer rollback failed; provider and engine remain "
                    + "owned without retry.",
                new AggregateException(cleanupFailures));
            source.EnterTerminalTeardown(aggregate);
            CallaVia.Studio.Core.NativeResourceQuarantine.Retain(
                new CaptureTeardown(element, provider, wrapper), aggregate,
                "browser-startup-rollback");
        }
        else if (!TryLifecycleCleanup(wrapper.Dispose, cleanupFailures))
        {
            source.EnterTerminalTeardown(new AggregateException(
                "Browser native cleanup was not confirmed.",
                cleanupFailures));
        }
        // The primary failure goes first, so the logged aggregate starts with the cause of the
        // rollback; with no primary failure and no cleanup failure nothing is logged.
        if (primaryFailure is not null)
        {
            cleanupFailures.Insert(0, primaryFailure);
        }
        if (cleanupFailures.Count > 0)
        {
            DiagnosticsLogger.Error(
                "FrameSourceService",
                $"Browser startup publication failed: element={element.Id}, " +
                $"exception={new AggregateException(cleanupFailures)}");
        }
    }

    /// <summary>
    /// Brings a published browser wrapper in line with the element's current request. It navigates
    /// to the latest URL, applies zoom and scrollbar mode for non-map browser properties, reapplies
    /// Model3D settings by script and resizes when the viewport differs. The guards match the
    /// capture reconcile, and exceptions are logged instead of propagated.
    /// </summary>
    private void ReconcilePublishedBrowserSource(
        SceneElement element,
        ManagedSource source,
        HeadlessBrowserSource wrapper)
    {
        _sources.TryGetValue(element, out var currentSource);
        if (_isDisposed
            || source.Cancelled
            || !ReferenceEquals(currentSource, source)
            || !ReferenceEquals(source.Disposable, wrapper)
            || source.Provider is null)
        {
            return;
        }

        try
        {
            var latestRequest = CaptureBrowserStartRequest(element);
            var urlDrifted = !string.Equals(
                wrapper.CurrentAddress,
                latestRequest.Url,
                StringComparison.Ordinal);
            // For Model3D, a URL change clears the last video frame before navigation; Navigate
            // itself is called even when the URL has not drifted.
            if (element.Type == ElementType.Model3D && urlDrifted)
            {
                (source.Provider as CallaVia.Studio.Recording.MediaSources
                    .BrowserMediaSource)?.ClearVideoFrame();
            }
            wrapper.Navigate(latestRequest.Url);
            if (element.Properties is BrowserProperties { IsMap: false } browser)
            {
                wrapper.SetZoomFactor(browser.ZoomFactor);
                wrapper.SetScrollbarMode(browser.ScrollbarMode);
            }
            if (element.Type == ElementType.Model3D)
            {
                wrapper.ExecuteScript(Model3DUrlBuilder.BuildApplySettingsScript(
                    element.GetProperties<CallaVia.Studio.Domain.Elements.Model3DProperties>()));
            }
            if (wrapper.ViewportWidth != latestRequest.Width
                || wrapper.ViewportHeight != latestRequest.Height)
            {
                wrapper.Resize(latestRequest.Width, latestRequest.Height);
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(
                "FrameSourceService",
                $"Browser post-publication reconcile failed: " +
                $"element={element.Id}, exception={exception}");
        }
    }

    /// <summary>
    /// Marks a browser generation as failed. When CompleteFailedAsyncStartAndRetainRetry returns
    /// true, it re-enters StartBrowserSourceAsync on the UI thread, which makes a fresh admission
    /// decision instead of reusing the failed generation.
    /// </summary>
    private void CompleteFailedBrowserStart(
        SceneElement element,
        ManagedSource source,
        int generation)
    {
        if (!source.CompleteFailedAsyncStartAndRetainRetry(generation))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            _sources.TryGetValue(element, out var currentSource);
            if (_isDisposed
                || source.Cancelled
                || !ReferenceEquals(currentSource, source))
            {
                return;
            }
            StartBrowserSourceAsync(element, source);
        });
    }

    /// <summary>
    /// Snapshots what a browser engine needs from the element. Browser elements take their URL from
    /// BuildBrowserUrl; any other element type is read as Model3DProperties. Width and height come
    /// from BrowserViewportSize.Constrain applied to the element bounds, and the frame rate is
    /// Model3DFps for Model3D and BrowserFps otherwise.
    /// </summary>
    private BrowserStartRequest CaptureBrowserStartRequest(
        SceneElement element)
    {
        var url = element.Type == ElementType.Browser
            ? BuildBrowserUrl(element.GetProperties<BrowserProperties>())
            : Model3DUrlBuilder.BuildUrl(
                element.GetProperties<CallaVia.Studio.Domain.Elements.Model3DProperties>());
        var viewport = CallaVia.Studio.Browser.BrowserViewportSize.Constrain(
            element.Bounds.Width,
            element.Bounds.Height);
        var width = viewport.Width;
        var height = viewport.Height;
        var fps = element.Type == ElementType.Model3D ? Model3DFps : BrowserFps;
        // Isolated sessions apply only to BrowserProperties; other property types always yield
        // false.
        var useIsolatedSession = element.Properties is BrowserProperties browser
            && browser.UseIsolatedSession;

        return new BrowserStartRequest(
            url,
            width,
            height,
            fps,
            useIsolatedSession);
    }

    /// <summary>
    /// Applies the differences between the request a wrapper was built from and the current one. A
    /// URL change navigates; with an unchanged URL, a Model3D element gets its settings script
    /// instead. A size change resizes, and zoom and scrollbar mode are set for non-map browser
    /// properties whether or not they changed.
    /// </summary>
    private static void ReconcileBrowserSource(
        SceneElement element,
        HeadlessBrowserSource source,
        BrowserStartRequest started,
        BrowserStartRequest latest)
    {
        if (!string.Equals(started.Url, latest.Url, StringComparison.Ordinal))
        {
            source.Navigate(latest.Url);
        }
        else if (element.Type == ElementType.Model3D)
        {
            source.ExecuteScript(Model3DUrlBuilder.BuildApplySettingsScript(
                element.GetProperties<CallaVia.Studio.Domain.Elements.Model3DProperties>()));
        }

        if (started.Width != latest.Width
            || started.Height != latest.Height)
        {
            source.Resize(latest.Width, latest.Height);
        }

        // BrowserProperties sources contribute browser-only scale and native
        // scrollbar state.
        if (element.Properties is BrowserProperties { IsMap: false } browser)
        {
            source.SetZoomFactor(browser.ZoomFactor);
            source.SetScrollbarMode(browser.ScrollbarMode);
        }
    }

    /// <summary>
    /// Map elements get a URL from MapUrlBuilder; others resolve their Address through
    /// BrowserUrlResolver.
    /// </summary>
    private static string BuildBrowserUrl(BrowserProperties properties) =>
        properties.IsMap
            ? MapUrlBuilder.BuildUrl(properties)
            : CallaVia.Studio.Domain.Elements
                .BrowserUrlResolver.Resolve(properties.Address);

    /// <summary>
    /// Passes straight through to BrowserEnginePlugin.Create; it is called inside the owned async
    /// start, off the UI callback.
    /// </summary>
    private static CallaVia.Studio.Browser.IBrowserEngine CreateBrowserEngine(
        string url,
        int width,
        int height,
        int fps) =>
        BrowserEnginePlugin.Create(url, width, height, fps);

}
