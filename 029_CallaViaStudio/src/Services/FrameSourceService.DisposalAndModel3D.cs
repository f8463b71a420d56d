/*
 * Tears down the service's media sources and manages the lifecycle of native 3D model sources.
 * Dispose unbinds the project, disposes camera workers while keeping them in a draining list, and
 * starts closing the 3D render service. DisposeAsync and RetireForApplicationAsync wrap that in
 * one shared retirement task, which waits for per-source retirements, camera worker exit and the
 * 3D close together. A 3D source that the render service refuses stays pending and is retried on
 * the UI thread each time the service raises ModelRetired. Import results, texture info and
 * failures arrive through callbacks or after an off-thread await, so they are posted to the UI
 * thread and applied only while the element still maps to the same managed source and provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Windows.Model3D;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Recording.MediaSources;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Services.CameraSources;

namespace CallaVia.Studio.Services
{
    public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
    {
        private static readonly object CameraReconfigureOperation = new();
        /// <summary>
        /// Upper bound on how long DisposeAsync waits before it throws; the retirement itself keeps
        /// running after the timeout.
        /// </summary>
        internal static readonly TimeSpan SourceRetirementObservationTimeout =
            TimeSpan.FromSeconds(10);
        /// <summary>
        /// Flows with the async call chain; BeginSourceRetirement walks its Parent links to reject
        /// a retirement awaited from inside an active owned-source operation.
        /// </summary>
        private static readonly AsyncLocal<OwnedSourceExecution?> s_ownedSourceExecution = new();

        private void DisposeSlideScopedSources()
        {
            // Failures are collected so that one failing source does not stop the remaining
            // sources from being disposed.
            var failures = new List<Exception>();
            // Iterates over a copy of the keys so the dictionary can change while sources are
            // disposed.
            foreach (var element in _sources.Keys.ToList())
            {
                // A source is kept only if its element is pinned or is in the current scene; with
                // no current scene, only pinned elements keep their sources.
                if (!_project.PinnedElements.Contains(element) &&
                    _currentScene?.Elements.Contains(element) != true)
                {
                    try { DisposeSource(element); }
                    catch (Exception ex) { failures.Add(ex); }
                }
            }
            // With no primary failure, this throws nothing for an empty list, rethrows a single
            // failure with its original stack, and wraps two or more failures in one
            // AggregateException.
            ThrowLifecycleFailures(null, failures, "Dispose slide-scoped media sources");
        }

        public void Dispose()
        {
            if (_isDisposed) { return; }
            // The flag is set before any work, so a re-entrant Dispose during teardown returns at
            // the guard above.
            _isDisposed = true;
            try
            {
                UnbindProject();
                // Workers are copied to the draining array before the dictionary is cleared, so
                // WaitForCameraWorkersExit and WaitForSourceRetirementsAsync can still wait for
                // them to exit.
                _drainingCameraWorkers = _cameraWorkers.Values.ToArray();
                foreach (var worker in _drainingCameraWorkers) { worker.Dispose(); }
                _cameraWorkers.Clear();
                BeginNativeModel3DClose();
            }
            catch
            {
                // Clears the flag so a later Dispose can try again; the original exception
                // propagates unchanged.
                _isDisposed = false;
                throw;
            }
        }

        /// <summary>
        /// Runs one cleanup step and records its exception instead of throwing. The bool return
        /// lets callers chain steps with &amp;&amp; so that a later step runs only after the
        /// earlier ones succeed, as in the native 3D startup rollback.
        /// </summary>
        private static bool TryLifecycleCleanup(Action cleanup, List<Exception> failures)
        {
            try
            {
                cleanup();
                return true;
            }
            catch (Exception ex)
            {
                failures.Add(ex);
                return false;
            }
        }

        private static void ThrowLifecycleFailures(
            Exception? primaryFailure,
            List<Exception> failures,
            string operation)
        {
            // A primary failure is the operation's own error; the list holds failures from the
            // rollback that followed it.
            if (primaryFailure is not null)
            {
                if (failures.Count == 0)
                {
                    // A primary failure with no rollback failures is rethrown with its original
                    // stack trace rather than wrapped.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(primaryFailure).Throw();
                }
                // The primary failure goes first. For example, a primary failure plus two rollback
                // failures gives an AggregateException with three inner exceptions and the message
                // "<operation> and rollback both failed."
                var combined = new List<Exception>(failures.Count + 1) { primaryFailure };
                combined.AddRange(failures);
                throw new AggregateException(operation + " and rollback both failed.", combined);
            }
            if (failures.Count == 1)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
            }
            if (failures.Count > 1)
            {
                throw new AggregateException(operation + " encountered multiple failures.", failures);
            }
        }

        /// <summary>Bounded proof that camera devices have physically exited.</summary>
        public bool WaitForCameraWorkersExit(int timeoutMs = 5000)
        {
            // Starts true, and &= turns it false on any timeout while every worker is still waited
            // on. Each worker gets the full timeout, so three slow workers at 5000 ms can take up
            // to 15 seconds.
            var complete = true;
            foreach (var worker in _drainingCameraWorkers)
            {
                complete &= worker.WaitForExit(timeoutMs);
            }
            return complete;
        }

        private void QueueCaptureTeardown(
            SceneElement element,
            ManagedSource source,
            IMediaSource? provider,
            IDisposable? engine)
        {
            // With neither a provider nor an engine there is nothing to tear down.
            if (provider is null && engine is null) { return; }
            // Teardown is queued against the managed source instead of running inline.
            QueueRetainedTeardown(source, new CaptureTeardown(element, provider, engine), null);
        }

        private static void RollbackUnpublishedCaptureStart(
            ManagedSource source,
            ScreenCaptureMediaSource? provider,
            HeadlessCaptureSource engine)
        {
            // The provider is disposed first; the engine is disposed only after the provider
            // disposal succeeds.
            try
            {
                provider?.Dispose();
            }
            catch (Exception ex)
            {
                // After a provider failure, neither object is disposed again: the source enters
                // terminal teardown and the provider and engine are handed to
                // NativeResourceQuarantine together.
                var terminal = new TerminalTeardownException(
                    "Unpublished capture consumer cleanup failed; provider and engine remain owned without retry.",
                    ex);
                source.EnterTerminalTeardown(terminal);
                NativeResourceQuarantine.Retain(
                    new CaptureTeardown(null, provider, engine),
                    terminal,
                    "capture-startup-rollback",
                    0);
                DiagnosticsLogger.Error("FrameSourceService", $"Unpublished capture provider cleanup failed: {terminal}");
                return;
            }

            // The provider is already disposed here, so the teardown holds only the engine.
            var teardown = new CaptureTeardown(null, null, engine);
            try
            {
                teardown.Dispose();
            }
            catch (Exception ex)
            {
                // Only a terminal failure puts the source into terminal teardown, but the teardown
                // is retained either way and its completion is tracked as construction cleanup on
                // the source.
                if (TerminalTeardownQuarantine.IsTerminalFailure(ex))
                {
                    source.EnterTerminalTeardown(ex);
                }
                source.TrackConstructionCleanup(TerminalTeardownQuarantine.Retain(teardown, ex, null).Completion);
                DiagnosticsLogger.Error("FrameSourceService", $"Unpublished capture cleanup failed: {ex}");
            }
        }

        private static void LogCaptureRoute(string owner, CaptureRouteSnapshot snapshot)
        {
            var message = $"transition={snapshot.TransitionCount}, " +
                $"backend={snapshot.Backend}, status={snapshot.Status}, " +
                $"transfer={snapshot.Transfer}, " +
                $"deviceRelationship={snapshot.DeviceRelationship}, " +
                $"fallback={snapshot.FallbackReason}, " +
                $"adapter={snapshot.AdapterIdentity ?? "unknown"}, " +
                $"detail={snapshot.Detail ?? "none"}";
            // Any one condition marks the route as degraded: a Failed status, a non-default
            // fallback reason, a CPU or cross-adapter copy, or a cross-adapter or remote device. A
            // healthy status with a CpuCopy transfer is still logged as a warning.
            var degraded = snapshot.Status == CaptureRouteStatus.Failed ||
                snapshot.FallbackReason != default ||
                snapshot.Transfer is CaptureTransferKind.CpuCopy or CaptureTransferKind.CrossAdapterCopy ||
                snapshot.DeviceRelationship is CaptureDeviceRelationship.CrossAdapter or CaptureDeviceRelationship.Remote;
            if (degraded)
            {
                DiagnosticsLogger.Warn(owner, message);
                return;
            }
            DiagnosticsLogger.Log(owner, message);
        }

        private void CreateNativeModel3DSource(SceneElement element)
        {
            var properties = element.GetProperties<NativeModel3DProperties>();
            // The managed source starts with no provider; for a non-blank path,
            // StartNativeModel3DSource assigns one after the render service accepts the model.
            var managed = new ManagedSource(null, SourceType.NativeModel3D)
            {
                NativeModelPath = properties.AbsoluteSourcePath
            };
            // The source is registered and subscribed before the path check, so an element without
            // a model path is still tracked.
            _sources.Add(element, managed);
            SubscribePropertyChanges(element, managed);
            // With a blank path the source stays idle, with no provider and not pending.
            if (string.IsNullOrWhiteSpace(managed.NativeModelPath)) { return; }
            StartNativeModel3DSource(element, managed);
        }

        private void StartNativeModel3DSource(SceneElement element, ManagedSource managed)
        {
            // Pending is cleared up front and set again only when the render service refuses the
            // source.
            managed.NativeModelPending = false;
            try
            {
                // The render service is created on first use and reused for every later 3D source.
                _nativeModel3D ??= new NativeModel3DRenderService(
                    NativeModel3DRuntimePaths.Library,
                    NativeModel3DRuntimePaths.Shaders);
                // Subscribes at most once; BeginNativeModel3DClose detaches the handler and clears
                // the flag.
                if (!_nativeModel3DSubscribed)
                {
                    _nativeModel3D.ModelRetired += OnNativeModel3DModelRetired;
                    _nativeModel3DSubscribed = true;
                }

                if (!_nativeModel3D.TryCreateSource(element.GetProperties<NativeModel3DProperties>(), out var source))
                {
                    // A refused source stays pending until OnNativeModel3DModelRetired restarts
                    // it.
                    managed.NativeModelPending = true;
                    // Counts distinct native 3D elements with a non-blank path across the current
                    // scene and the pinned elements. An error is reported only above 64: with 65
                    // such elements the limit error is shown, while with 64 the source waits
                    // silently.
                    var activeModels = (_currentScene?.Elements.AsEnumerable() ?? Array.Empty<SceneElement>())
                        .Concat(_project.PinnedElements)
                        .Distinct()
                        .Count(candidate => candidate.Type == ElementType.NativeModel3D &&
                            !string.IsNullOrWhiteSpace(candidate.GetProperties<NativeModel3DProperties>().AbsoluteSourcePath));
                    if (activeModels > 64)
                    {
                        ReportNativeModel3DError(element, managed,
                            LocalizationManager.Instance.Get("NativeModel3DSourceLimit"));
                    }
                    return;
                }

                // The provider is assigned before anything else that can throw, so the catch block
                // knows there is a source to roll back.
                managed.Provider = source;
                var properties = element.GetProperties<NativeModel3DProperties>();
                // The path is captured now so that later texture info can be matched against the
                // path this import started from.
                var importedPath = properties.AbsoluteSourcePath;
                // Failure and texture callbacks go through DispatchNativeModel3DNotice so that
                // they run on the UI thread.
                Action<Exception> onFailure = failure =>
                    DispatchNativeModel3DNotice(() => ReportNativeModel3DError(element, managed, failure.Message));
                Action<NativeModel3DTextureInfo, string> onTextureInfo = (info, rejection) =>
                    DispatchNativeModel3DNotice(() =>
                        TryPublishNativeModel3DTextureInfo(element, source, properties, importedPath, info, rejection));
                source.FailureChanged += onFailure;
                source.TextureInfoChanged += onTextureInfo;
                // Texture info is set to null for this path before the import starts.
                properties.SetTextureInfo(importedPath, null);
                // OnUnsubscribe detaches exactly the two handlers attached above.
                managed.OnUnsubscribe = () =>
                {
                    source.FailureChanged -= onFailure;
                    source.TextureInfoChanged -= onTextureInfo;
                };
                element.MediaSource = source;
                // Runs without being awaited; ObserveNativeModel3DImportAsync catches its own
                // exceptions and reports them.
                _ = ObserveNativeModel3DImportAsync(element, managed, source);
            }
            catch (Exception error)
            {
                var failures = new List<Exception>();
                // The three cleanup steps are chained: the element's MediaSource is cleared, then
                // the provider is disposed, and callbacks are unsubscribed only if both succeed.
                // With no provider, none of these steps runs.
                if (managed.Provider is not null &&
                    TryLifecycleCleanup(() => element.MediaSource = null, failures) &&
                    TryLifecycleCleanup(managed.DisposeProviderAndSource, failures))
                {
                    TryLifecycleCleanup(managed.UnsubscribeRuntimeCallbacks, failures);
                }
                // Reported before Cancelled is set, because ReportNativeModel3DError ignores
                // cancelled sources.
                TryLifecycleCleanup(() => ReportNativeModel3DError(element, managed, error.Message), failures);
                managed.Cancelled = true;
                // The startup error itself is not rethrown; only cleanup failures escape, because
                // no primary failure is passed.
                ThrowLifecycleFailures(null, failures, "Native 3D startup rollback");
            }
        }

        private void UpdateNativeModel3DSource(SceneElement element)
        {
            if (!_sources.TryGetValue(element, out var managed)) { return; }
            var path = element.GetProperties<NativeModel3DProperties>().AbsoluteSourcePath;
            // Same path and not cancelled means there is nothing to do. The comparison is ordinal,
            // so a path that differs only in case rebuilds the source.
            if (!managed.Cancelled && string.Equals(path, managed.NativeModelPath, StringComparison.Ordinal)) { return; }
            // A changed path replaces the whole managed source instead of updating it.
            DisposeSource(element);
            CreateNativeModel3DSource(element);
        }

        internal void RetryNativeModel3DSource(SceneElement element)
        {
            // Must run on the UI thread; VerifyAccess throws otherwise.
            Dispatcher.UIThread.VerifyAccess();
            if (_isDisposed ||
                !_sources.TryGetValue(element, out var managed) ||
                element.Type != ElementType.NativeModel3D)
            {
                return;
            }
            // Counts as failed when the source is cancelled, has a model or texture error, or its
            // provider reports a failure.
            var failed = managed.Cancelled ||
                managed.NativeModelError is not null ||
                managed.NativeModelTextureError is not null ||
                managed.Provider is NativeModel3DSource { Failure: not null };
            // A source that is only pending, with no error recorded, is left for the retired-model
            // retry.
            if (!failed) { return; }
            DisposeSource(element);
            CreateNativeModel3DSource(element);
        }

        private void OnNativeModel3DModelRetired()
        {
            // The interlocked flag merges a burst of retirement events into one posted pass.
            if (Interlocked.Exchange(ref _nativeModel3DRetryQueued, 1) != 0) { return; }
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is reset at the start of the pass, so an event that arrives during the
                // pass queues another one.
                Volatile.Write(ref _nativeModel3DRetryQueued, 0);
                if (_isDisposed) { return; }
                // Iterates a snapshot, so starting one source does not break enumeration of the
                // dictionary.
                foreach (var (element, managed) in _sources.ToArray())
                {
                    if (!managed.Cancelled && managed.NativeModelPending)
                    {
                        // Each start failure is reported and does not stop the remaining pending
                        // sources from restarting.
                        try { StartNativeModel3DSource(element, managed); }
                        catch (Exception ex) { NativeModel3DRenderService.ReportFailure("FrameSourceService", ex); }
                    }
                }
            });
        }

        private async Task ObserveNativeModel3DImportAsync(
            SceneElement element,
            ManagedSource managed,
            NativeModel3DSource source)
        {
            // Properties and path are captured before the await so that publishing afterwards can
            // detect a replaced element or source.
            var properties = element.GetProperties<NativeModel3DProperties>();
            var importedPath = managed.NativeModelPath;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // each follow-up is posted through DispatchNativeModel3DNotice.
                await source.Import.ConfigureAwait(false);
                DispatchNativeModel3DNotice(() =>
                    TryPublishNativeModel3DSettings(element, source, properties, importedPath, source.ImportedSettings));
                if (source.Diagnostics.Count != 0)
                {
                    var warning = string.Join(Environment.NewLine, source.Diagnostics);
                    DispatchNativeModel3DNotice(() =>
                    {
                        // The warning is shown only if the service is still alive and the element
                        // still maps to this same, uncancelled managed source.
                        if (!_isDisposed && !managed.Cancelled &&
                            _sources.TryGetValue(element, out var current) &&
                            ReferenceEquals(current, managed))
                        {
                            _notificationService?.ShowWarning(
                                LocalizationManager.Instance.Get("NativeModel3DSettings"), warning);
                        }
                    });
                }
            }
            catch (OperationCanceledException) when (managed.Cancelled)
            {
            }
            catch (Exception ex)
            {
                // A cancellation while the source is not marked Cancelled also lands here and is
                // reported like any other failure. The message is captured before the notice is
                // posted.
                var message = ex.Message;
                DispatchNativeModel3DNotice(() => ReportNativeModel3DError(element, managed, message));
            }
        }

        internal bool TryPublishNativeModel3DSettings(
            SceneElement element,
            NativeModel3DSource source,
            NativeModel3DProperties properties,
            string? importedPath,
            NativeModel3DImportedSettings settings)
        {
            Dispatcher.UIThread.VerifyAccess();
            // Imported settings are applied only while the service is live and the element still
            // maps to an uncancelled source with the same provider and the same properties object;
            // SetImportedSettings decides the final result.
            return !_isDisposed &&
                _sources.TryGetValue(element, out var managed) &&
                !managed.Cancelled &&
                ReferenceEquals(managed.Provider, source) &&
                ReferenceEquals(element.Properties, properties) &&
                properties.SetImportedSettings(importedPath, settings);
        }

        internal bool TryPublishNativeModel3DTextureInfo(
            SceneElement element,
            NativeModel3DSource source,
            NativeModel3DProperties properties,
            string? importedPath,
            NativeModel3DTextureInfo? info,
            string? rejection = null)
        {
            Dispatcher.UIThread.VerifyAccess();
            // Same currency checks as the settings path, plus the properties' current path must
            // still equal the path the import started from.
            if (_isDisposed ||
                !_sources.TryGetValue(element, out var managed) ||
                managed.Cancelled ||
                !ReferenceEquals(managed.Provider, source) ||
                !ReferenceEquals(element.Properties, properties) ||
                !string.Equals(properties.AbsoluteSourcePath, importedPath, StringComparison.Ordinal))
            {
                return false;
            }
            // Notifies only when a non-null rejection differs from the stored one. The same
            // rejection arriving twice warns once, and a null rejection clears the stored error
            // silently.
            var rejectionChanged = rejection is not null &&
                !string.Equals(managed.NativeModelTextureError, rejection, StringComparison.Ordinal);
            managed.NativeModelTextureError = rejection;
            properties.SetTextureInfo(importedPath, info);
            if (rejectionChanged)
            {
                DiagnosticsLogger.Warn("FrameSourceService", "Native 3D texture quality " + element.Id + ": " + rejection);
                _notificationService?.ShowError(
                    LocalizationManager.Instance.Get("NativeModel3DErrorTitle"), rejection!);
            }
            return true;
        }

        private static void DispatchNativeModel3DNotice(Action notice)
        {
            // Posted to the UI thread; exceptions are reported instead of escaping into the
            // dispatcher.
            Dispatcher.UIThread.Post(() =>
            {
                try { notice(); }
                catch (Exception ex) { NativeModel3DRenderService.ReportFailure("FrameSourceService", ex); }
            });
        }

        private void ReportNativeModel3DError(SceneElement element, ManagedSource managed, string message)
        {
            // Stale or cancelled sources are ignored, so late notices from a replaced source
            // cannot show errors.
            if (_isDisposed ||
                managed.Cancelled ||
                !_sources.TryGetValue(element, out var current) ||
                !ReferenceEquals(current, managed))
            {
                return;
            }
            // An identical message is shown only once per managed source.
            if (string.Equals(managed.NativeModelError, message, StringComparison.Ordinal)) { return; }
            managed.NativeModelError = message;
            DiagnosticsLogger.Warn("FrameSourceService", "Native 3D " + element.Id + ": " + message);
            _notificationService?.ShowError(LocalizationManager.Instance.Get("NativeModel3DErrorTitle"), message);
        }

        private void BeginNativeModel3DClose()
        {
            if (_nativeModel3D is null) { return; }
            if (_nativeModel3DSubscribed)
            {
                _nativeModel3D.ModelRetired -= OnNativeModel3DModelRetired;
                _nativeModel3DSubscribed = false;
            }
            // Stores the close task so that WaitForSourceRetirementsAsync includes it in the
            // retirement.
            _nativeModel3DClose = _nativeModel3D.DisposeAsync().AsTask();
        }

        public async ValueTask DisposeAsync()
        {
            var retirement = RetireForApplicationAsync();
            // Reading Exception observes a fault, so a retirement that is abandoned after the
            // timeout is not left as an unobserved exception.
            _ = retirement.ContinueWith(
                failed => failed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            try
            {
                // WaitAsync gives up after the timeout while the retirement itself keeps running.
                await retirement.WaitAsync(SourceRetirementObservationTimeout).ConfigureAwait(false);
            }
            catch (TimeoutException ex) when (!retirement.IsCompleted)
            {
                // The when filter lets a TimeoutException thrown by the retirement itself, which
                // has already completed, pass through unchanged.
                var timeout = new TimeoutException(
                    "Frame source retirement timed out; physical owners remain retained.", ex);
                try
                {
                    DiagnosticsLogger.Error("FrameSourceService", timeout);
                }
                catch (Exception logFailure)
                {
                    // If logging fails, both the timeout and the logging failure are surfaced
                    // together.
                    throw new AggregateException(timeout, logFailure);
                }
                throw timeout;
            }
        }

        internal Task RetireForApplicationAsync()
        {
            // The caller's thread, async-local execution and camera guard are captured before any
            // hop to the UI thread, because they describe the caller rather than the dispatcher
            // thread.
            var caller = Thread.CurrentThread;
            var execution = s_ownedSourceExecution.Value;
            var cameraExecution = CameraDeviceWorker.CaptureOperationGuard();
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Off the UI thread, the call is marshalled there and the nested Task is unwrapped
                // so the caller gets the retirement task itself.
                return Dispatcher.UIThread
                    .InvokeAsync<Task>(() => BeginSourceRetirement(caller, execution, cameraExecution))
                    .GetTask()
                    .Unwrap();
            }
            return BeginSourceRetirement(caller, execution, cameraExecution);
        }

        private Task BeginSourceRetirement(
            Thread caller,
            OwnedSourceExecution? execution,
            Func<CameraDeviceWorker, bool> cameraExecution)
        {
            Dispatcher.UIThread.VerifyAccess();
            // Rejects a re-entrant call made while Dispose runs inside this method, and a call
            // from a camera worker's owner thread or from inside a camera operation, since the
            // caller would be waiting on its own exit.
            if (_sourceRetirementStarting ||
                _cameraWorkers.Values.Concat(_drainingCameraWorkers)
                    .Any(worker => worker.IsOwnerThread(caller) || cameraExecution(worker)))
            {
                throw new InvalidOperationException("A source lifecycle callback cannot await its own retirement.");
            }
            // Walks the execution chain; any active ancestor whose source is still tracked or
            // still retiring is rejected.
            while (execution is not null)
            {
                if (Volatile.Read(in execution.Active) != 0 &&
                    (_sources.ContainsValue(execution.Source) || _sourceRetirements.ContainsKey(execution.Source)))
                {
                    throw new InvalidOperationException("An owned source operation cannot await its own retirement.");
                }
                execution = execution.Parent;
            }

            var existing = _sourceRetirement;
            // Later calls share the first task, including a faulted one.
            if (existing is not null) { return existing; }

            // RunContinuationsAsynchronously keeps awaiters from running inline on the thread that
            // completes the retirement.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _sourceRetirement = completion.Task;
            _sourceRetirementStarting = true;
            try
            {
                // If Dispose throws, the shared task faults; _sourceRetirement keeps that faulted
                // task, so later calls return the same failure.
                Dispose();
                // The wait is built after Dispose, so it sees the draining workers and the 3D
                // close task that Dispose created.
                _ = CompleteSourceRetirementAsync(WaitForSourceRetirementsAsync(), completion);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                _sourceRetirementStarting = false;
            }
            return completion.Task;
        }

        private static async Task CompleteSourceRetirementAsync(Task retirement, TaskCompletionSource completion)
        {
            try
            {
                await retirement.ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                // Prefers retirement.Exception, which holds every inner failure, over the first
                // exception that await rethrows.
                completion.TrySetException(retirement.Exception ?? ex);
            }
        }

        private void TrackSourceRetirement(ManagedSource source)
        {
            // Prunes only successful entries; faulted or pending retirements stay so that the
            // final wait still awaits and reports them.
            foreach (var completed in _sourceRetirements.Where(item => item.Value.IsCompletedSuccessfully).ToArray())
            {
                _sourceRetirements.Remove(completed.Key);
            }
            // One retirement entry per source; repeated calls for the same source add nothing.
            if (_sourceRetirements.ContainsKey(source)) { return; }
            var retirement = source.WaitForRetirementAsync();
            _sourceRetirements.Add(source, retirement);
            _ = retirement.ContinueWith(
                failed => failed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private Task WaitForSourceRetirementsAsync()
        {
            Dispatcher.UIThread.VerifyAccess();
            // Snapshots are taken on the UI thread before the work moves to the thread pool.
            var workers = _drainingCameraWorkers.ToArray();
            var cameras = _cameraRetirements.ToArray();
            // Skips the thread-pool hop entirely when there are no workers or cameras to check.
            var cameraRetirement = workers.Length == 0 && cameras.Length == 0
                ? Task.CompletedTask
                : Task.Run(() =>
                {
                    var failures = new List<Exception>();
                    foreach (var worker in workers)
                    {
                        // -1 waits without a time limit; running on the thread pool keeps this off
                        // the UI thread.
                        if (!worker.WaitForExit(-1))
                        {
                            failures.Add(new InvalidOperationException("A camera worker did not physically exit."));
                        }
                        if (worker.TerminalFailure is { } workerFailure)
                        {
                            failures.Add(workerFailure);
                        }
                    }
                    foreach (var camera in cameras)
                    {
                        // A recorded teardown failure takes precedence over a teardown that has
                        // merely not completed.
                        if (camera.TerminalTeardownFailure is { } cameraFailure)
                        {
                            failures.Add(cameraFailure);
                        }
                        else if (!camera.IsTerminalTeardownCompleted)
                        {
                            failures.Add(new InvalidOperationException("A shared camera has not confirmed terminal teardown."));
                        }
                    }
                    if (failures.Count != 0)
                    {
                        throw new AggregateException("Camera worker retirement failed.", failures);
                    }
                });
            // WhenAll completes only after every retirement finishes, and faults if any of them
            // faulted.
            return Task.WhenAll(_sourceRetirements.Values
                .Append(cameraRetirement)
                .Append(_nativeModel3DClose)
                .ToArray());
        }

        internal sealed partial class HeadlessCaptureSource :
            IScreenCaptureSource,
            ICaptureRouteTelemetrySource,
            CallaVia.Studio.Core.Media.IDmaBufFrameSourceProvider,
            CallaVia.Studio.Core.Media.IIosurfaceFrameSourceProvider,
            ICapturedWindowInputTargetSource,
            ICapturedWindowInputTargetSelector,
            ICapturedWindowInputSink,
            ICapturedWindowPointerInputSink,
            IDisposable
        {
            private readonly SceneGraphicsOwner _inputRecoveryControlOwner;
            private CaptureInputRecoveryAdmission? _inputRecoveryAdmission;
            private int _inputPublicationCount;
            private TaskCompletionSource? _inputPublicationsDrained;
            private Exception? _inputPublicationFailure;
            private readonly IScreenCaptureEngine _engine;
            private readonly ICaptureRouteTelemetrySource _routeTelemetry;
            private readonly ICapturedWindowInputTargetSource _inputTargetSource;
            private readonly ICapturedWindowPointerInputSink _pointerInput;
            private readonly ICapturedWindowInputSink _windowInput;
            private IDisposable? _engineCpuDemand;
            /// <summary>
            /// Stored as ExceptionDispatchInfo so a raw-frame cleanup failure can be rethrown later
            /// with its original stack trace.
            /// </summary>
            private ExceptionDispatchInfo? _rawFrameCleanupFailure;
            private bool _rawFrameWired;
            private int _activeInputCallCount;
            private int _disposeState;
            private bool _inputTargetWired;
            private bool _inputTransitionPumpRunning;
            private bool _inputDrainFinalized;
            private bool _inputTargetCleanupCompleted;
            private bool _engineStatusCleanupCompleted;
            private bool _routeCleanupCompleted;
            private bool _rawFrameCleanupCompleted;
            private bool _engineCleanupCompleted;
            private TaskCompletionSource? _asyncCaptureRetirement;
        }
    }
}
