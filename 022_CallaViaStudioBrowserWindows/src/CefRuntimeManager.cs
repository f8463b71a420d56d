/*
 * Runs one CEF runtime for the whole process. The first EnsureInitialized caller starts a
 * dedicated owner thread, which runs Cef.Initialize, completes _ready and then parks on
 * _shutdownRequested. ShutdownProcessAsync later wakes that thread so it can drain browsers and
 * call Cef.Shutdown on the same thread, all within one deadline. Callers hold counted engine
 * references, and browser creations are tracked so that shutdown waits until they are observed.
 * Mutable state is guarded by _gate, and the first failure recorded anywhere closes the runtime
 * for good and is rethrown by every later entry point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Internals;
using CefSharp.OffScreen;

namespace CallaVia.Studio.Browser.Windows
{
    /// <summary>
    /// Процессный жизненный цикл CefSharp.OffScreen: ленивый Cef.Initialize на отдельном
    /// потоке-владельце с фиксированной конфигурацией, WaitForBrowsersToClose и Cef.Shutdown
    /// с ограничением по времени. Хранилище профилей создаётся перед Cef.Initialize и
    /// закрывается только после завершения остановки и выхода потока-владельца.
    /// </summary>
    public static class CefRuntimeManager
    {
        /// <summary>
        /// Guards every mutable field below; blocking waits are done only after the scope is left.
        /// </summary>
        private static readonly Lock _gate = new Lock();
        private static bool _initialized;
        /// <summary>
        /// Set by the first EnsureInitialized call and never cleared, which freezes
        /// ConfigureStorage from then on.
        /// </summary>
        private static bool _initializationStarted;
        /// <summary>
        /// Requested paths from ConfigureStorage; _initializedStorage holds the paths taken from
        /// the settings after Cef.Initialize succeeded.
        /// </summary>
        private static (string Cache, string Logs)? _storageOverride;
        private static (string Cache, string Logs)? _initializedStorage;
        private static EphemeralBrowserProfileStorage? _isolatedProfiles;
        /// <summary>
        /// Not readonly: RunOwner calls through these fields rather than calling the methods
        /// directly.
        /// </summary>
        private static Action _initializeNativeRuntime = InitializeNativeRuntime;
        private static Action _shutdownNativeRuntime = ShutdownNativeRuntime;
        private static TimeSpan _initializationTimeout = TimeSpan.FromSeconds(30);
        private static TimeSpan _shutdownTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Takes a Stopwatch timestamp and returns the time elapsed since it; Remaining subtracts
        /// this from _shutdownTimeout.
        /// </summary>
        private static Func<long, TimeSpan> _shutdownElapsed = Stopwatch.GetElapsedTime;
        /// <summary>
        /// Counts successful EnsureInitialized calls minus ReleaseEngine calls; shutdown refuses to
        /// proceed while it is non-zero.
        /// </summary>
        private static int _engineRefs;
        /// <summary>
        /// Created when the first of a batch of pending creations is admitted, and completed when
        /// the set empties or faulted by RecordFailure.
        /// </summary>
        private static TaskCompletionSource? _pendingCreationDrain;
        /// <summary>
        /// Assigned once and never cleared, so at most one owner thread is ever created, even after
        /// a failure.
        /// </summary>
        private static Thread? _owner;
        /// <summary>
        /// One-way latch, set by shutdown or by any recorded failure; it blocks initialization,
        /// storage changes, profile creation and browser creation.
        /// </summary>
        private static bool _closing;
        private static ExceptionDispatchInfo? _failure;
        /// <summary>
        /// Makes ShutdownProcessAsync idempotent: every call after the first returns this same
        /// task.
        /// </summary>
        private static TaskCompletionSource? _shutdownCompletion;
        /// <summary>
        /// Published before _shutdownRequested is completed, so the owner thread measures its
        /// deadline from the same start as FinishShutdownAsync.
        /// </summary>
        private static long _shutdownStarted;
        private static readonly HashSet<PendingBrowserCreation> _pendingCreations =
            new HashSet<PendingBrowserCreation>();
        /// <summary>
        /// These one-shot signals run continuations asynchronously, so completing them on the owner
        /// thread does not run waiters' code inline on it.
        /// </summary>
        private static readonly TaskCompletionSource _ready =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private static readonly TaskCompletionSource _shutdownRequested =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private static readonly TaskCompletionSource _ownerExited =
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stays empty until native initialization has succeeded.
        /// </summary>
        public static string ChromiumVersion { get; private set; } = "";

        // Снимок каталогов изолированных профилей, читается под локом.
        internal static string[] IsolatedProfileDirectories
        {
            // Before initialization, and after a failed one, this returns an empty array.
            get { using var scope = _gate.EnterScope(); return _isolatedProfiles?.ProfileDirectories ?? Array.Empty<string>(); }
        }

        internal static string CreateIsolatedProfileDirectory()
        {
            using var scope = _gate.EnterScope();
            ThrowFailure();
            // Profiles are handed out only between a successful initialization and the start of
            // closing.
            if (_closing || !_initialized || _isolatedProfiles == null)
                throw new InvalidOperationException("CEF isolated profile creation is not admitted.");
            return _isolatedProfiles.CreateProfileDirectory();
        }

        internal static (string Cache, string Logs)? InitializedStorage
        {
            get { using var scope = _gate.EnterScope(); return _initializedStorage; }
        }

        internal static void ConfigureStorage(string cacheDirectory, string logsDirectory)
        {
            // Must be called before the first EnsureInitialized. Repeated calls before then simply
            // overwrite the override.
            using var scope = _gate.EnterScope();
            if (_initializationStarted || _closing)
                throw new InvalidOperationException("CEF storage cannot change after initialization has started.");

            ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);
            ArgumentException.ThrowIfNullOrWhiteSpace(logsDirectory);
            // Rejects relative paths such as "cache" and, on Windows, drive-relative ones such as
            // "C:cache".
            if (!Path.IsPathFullyQualified(cacheDirectory))
                throw new ArgumentException("CEF cache directory must be an absolute path.", nameof(cacheDirectory));
            if (!Path.IsPathFullyQualified(logsDirectory))
                throw new ArgumentException("CEF logs directory must be an absolute path.", nameof(logsDirectory));

            // GetFullPath resolves "." and ".." segments and the trailing separator is then
            // dropped, so "C:\a\b\..\cache\" becomes "C:\a\cache".
            var cache = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheDirectory));
            var logs = Path.TrimEndingDirectorySeparator(Path.GetFullPath(logsDirectory));
            _storageOverride = (cache, logs);
        }

        /// <summary>
        /// Инициализация CEF выполняется отдельным потоком-владельцем. Первый вызов создаёт
        /// этот поток, повторные вызывающие лишь удерживают совместную ссылку; все ждут
        /// готовности в пределах таймаута.
        /// </summary>
        public static void EnsureInitialized()
        {
            Thread? owner = null;
            Exception? pendingFailure = null;
            var initiatedOwner = false;
            using (_gate.EnterScope())
            {
                ThrowFailure();
                if (_closing)
                    throw new InvalidOperationException(
                        "CEF runtime creation is closed; reinitialization is unsupported.");
                // The owner thread has to run the initialization itself, so a blocking wait from
                // it could never finish.
                if (!_initialized && Thread.CurrentThread.Equals(_owner))
                    throw new InvalidOperationException("CEF owner cannot synchronously wait for its own initialization.");
                // The reference is taken before waiting; checked arithmetic throws on overflow
                // instead of wrapping.
                _engineRefs = checked(_engineRefs + 1);
                // Once initialized, the call only adds a reference and returns without waiting.
                if (_initialized) return;
                // Only the first caller creates the thread. Callers arriving before readiness fall
                // through to wait on _ready.
                if (_owner == null)
                {
                    initiatedOwner = true;
                    _initializationStarted = true;
                    try
                    {
                        // A constructor failure is stored and rethrown after the scope closes, so
                        // it goes through the same catch as the other failures.
                        owner = new Thread(RunOwner) { IsBackground = true, Name = "CallaVia Windows CEF owner" };
                        _owner = owner;
                    }
                    catch (Exception ex)
                    {
                        pendingFailure = ex;
                    }
                }
            }

            try
            {
                if (pendingFailure != null)
                    ExceptionDispatchInfo.Capture(pendingFailure).Throw();
                if (owner != null)
                {
                    // A failure recorded by another thread in the meantime prevents the thread
                    // from starting.
                    ThrowFailure();
                    // CEF is initialized and shut down on this same MTA thread, which stays parked
                    // on _shutdownRequested between the two (other systems have no apartments).
                    if (OperatingSystem.IsWindows()) owner.SetApartmentState(ApartmentState.MTA);
                    owner.Start();
                }
                // Every caller, including the one that started the thread, waits at most
                // _initializationTimeout (30 s by default); a timeout is recorded as a runtime
                // failure.
                _ready.Task.WaitAsync(_initializationTimeout).GetAwaiter().GetResult();
                using var scope = _gate.EnterScope();
                ThrowFailure();
                // Shutdown began while this caller was waiting, so its reference cannot be used.
                if (_closing) throw new InvalidOperationException("CEF initialization was overtaken by runtime shutdown.");
            }
            catch (Exception ex)
            {
                var captured = RecordFailure(ex);
                // If this caller created the thread but it never started, no RunOwner will ever
                // complete these signals. The caller faults them itself so that other waiters and
                // FinishShutdownAsync do not hang.
                if (initiatedOwner && (owner == null || (owner.ThreadState & System.Threading.ThreadState.Unstarted) != 0))
                {
                    _ready.TrySetException(captured.SourceException!);
                    _ownerExited.TrySetException(captured.SourceException!);
                }
                using (_gate.EnterScope())
                {
                    // The reference is given back only when initialization itself had succeeded
                    // and a later check failed.
                    if (_ready.Task.IsCompletedSuccessfully) _engineRefs--;
                }
                captured.Throw();
            }
        }

        private static void InitializeNativeRuntime()
        {
            (string Cache, string Logs)? storage;
            using (_gate.EnterScope()) storage = _storageOverride;
            // Default storage is prepared only when no override was configured.
            var defaultStorage = storage == null ? PrivateBrowserStorage.PrepareDefault() : null;
            var cache = storage?.Cache ?? defaultStorage!.Cache;
            var logs = storage?.Logs ?? defaultStorage!.Logs;
            PrivateBrowserStorage.EnsurePrivateDirectory(cache);
            PrivateBrowserStorage.EnsurePrivateDirectory(logs);
            // Created before Cef.Initialize but published only after initialization succeeds.
            var isolatedProfiles = new EphemeralBrowserProfileStorage(cache);

            // Subprocess files are looked up in the directory of this assembly.
            var subprocess = Path.GetDirectoryName(typeof(CefRuntimeManager).Assembly.Location)!;
            using var settings = BrowserCefSettings.Create(subprocess, cache, Path.Combine(logs, "cef.log"));
            var effectiveStorage = (settings.RootCachePath, settings.LogFile);
            // Called before Cef.Initialize so that BrowserRefCounter, which ShutdownNativeRuntime
            // uses, can wait for browsers to close.
            Cef.EnableWaitForBrowsersToClose();
            if (!Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null))
                throw new InvalidOperationException("CEF не инициализировался (Cef.Initialize=false).");

            // Storage, profiles and the version become visible to other threads only after
            // Cef.Initialize returned true.
            using (_gate.EnterScope())
            {
                _initializedStorage = effectiveStorage;
                _isolatedProfiles = isolatedProfiles;
                ChromiumVersion = Cef.ChromiumVersion;
            }
        }

        private static void RunOwner()
        {
            try
            {
                _initializeNativeRuntime();
                // Set before _ready completes, so callers woken by _ready see _initialized as true
                // when they take the lock.
                using (_gate.EnterScope()) _initialized = true;
                _ready.TrySetResult();
                // Parks the owner thread until FinishShutdownAsync signals, so that initialization
                // and shutdown run on one thread.
                _shutdownRequested.Task.GetAwaiter().GetResult();
                ThrowFailure();
                // The thread may resume late; it skips native shutdown if the shared deadline has
                // already passed.
                if (Remaining(Volatile.Read(ref _shutdownStarted)) == TimeSpan.Zero)
                    throw new TimeoutException("CEF owner resumed after the native shutdown admission deadline.");
                _shutdownNativeRuntime();
                // Only _initialized is cleared; _closing stays set, so the runtime cannot be
                // initialized again.
                using (_gate.EnterScope()) _initialized = false;
            }
            catch (Exception ex)
            {
                var captured = RecordFailure(ex);
                _ready.TrySetException(captured.SourceException!);
                // Faulting _ownerExited here makes the TrySetResult in finally a no-op, so a
                // failed owner always shows up as a faulted task.
                _ownerExited.TrySetException(captured.SourceException!);
            }
            finally
            {
                _ownerExited.TrySetResult();
            }
        }

        /// <summary>Сбрасывает ссылку движка на среду выполнения.</summary>
        public static void ReleaseEngine()
        {
            using var scope = _gate.EnterScope();
            // Floors at zero, so extra releases are ignored.
            if (_engineRefs > 0) _engineRefs--;
        }

        /// <summary>Синхронно останавливает среду выполнения CEF.</summary>
        public static void ShutdownProcess()
        {
            // The owner thread would be waiting for its own exit.
            if (Thread.CurrentThread.Equals(Volatile.Read(ref _owner)))
                throw new InvalidOperationException("CEF owner cannot synchronously join itself.");
            ShutdownProcessAsync().GetAwaiter().GetResult();
        }

        public static Task ShutdownProcessAsync()
        {
            // Taken before the lock: the whole shutdown budget (10 s by default) runs from this
            // instant.
            long started = Stopwatch.GetTimestamp();
            TaskCompletionSource completion;
            Thread? owner;
            int engines;
            Task pendingDrain;
            using (_gate.EnterScope())
            {
                if (_shutdownCompletion != null) return _shutdownCompletion.Task;
                _closing = true;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _shutdownCompletion = completion;
                owner = _owner;
                engines = _engineRefs;
                pendingDrain = _pendingCreationDrain?.Task ?? Task.CompletedTask;
            }
            // Checked outside the lock. A prior failure fails shutdown, and live engines record a
            // new failure. For example, two EnsureInitialized calls and one ReleaseEngine leave
            // refs=1, so shutdown faults. Without an owner thread there is nothing to stop.
            var failure = Volatile.Read(ref _failure);
            if (failure != null)
                completion.TrySetException(failure.SourceException!);
            else if (engines != 0)
                completion.TrySetException(RecordFailure(new InvalidOperationException(
                    $"CEF runtime still has owned engines; native shutdown is unsafe (refs={engines}).")).SourceException!);
            else if (owner == null)
                completion.TrySetResult();
            else
                _ = FinishShutdownAsync(owner, completion, started, pendingDrain);
            return completion.Task;
        }

        /// <summary>
        /// Every step below draws on the same deadline, measured from the timestamp taken in
        /// ShutdownProcessAsync.
        /// </summary>
        private static async Task FinishShutdownAsync(
            Thread owner, TaskCompletionSource completion, long started, Task pendingDrain)
        {
            try
            {
                // Covers a shutdown that races initialization; a failed initialization throws
                // here.
                await _ready.Task.WaitAsync(Remaining(started)).ConfigureAwait(false);
                // Waits until every browser creation admitted so far has been observed.
                await pendingDrain.WaitAsync(Remaining(started)).ConfigureAwait(false);
                ThrowFailure();
                if (Remaining(started) == TimeSpan.Zero)
                    throw new TimeoutException("CEF shutdown deadline expired before native shutdown admission.");
                // Publishes the start time before waking the owner thread, which reads it in
                // RunOwner and ShutdownNativeRuntime.
                Volatile.Write(ref _shutdownStarted, started);
                _shutdownRequested.TrySetResult();
                await _ownerExited.Task.WaitAsync(Remaining(started)).ConfigureAwait(false);
                // The completion signal comes from RunOwner, before the thread has actually
                // terminated, so the thread is also joined. The join runs on the thread pool and
                // is itself bounded by the deadline.
                var exited = !owner.IsAlive || await Task.Run(() => owner.Join(Remaining(started)))
                    .WaitAsync(Remaining(started)).ConfigureAwait(false);
                if (!exited)
                    throw new TimeoutException("CEF owner did not physically exit; runtime remains retained.");
                ThrowFailure();
                if (Remaining(started) == TimeSpan.Zero)
                    throw new TimeoutException("CEF owner completion was observed after the shutdown deadline.");
                EphemeralBrowserProfileStorage? profiles;
                // Read under the lock; the value stays null if initialization never published
                // profiles.
                using (_gate.EnterScope()) profiles = _isolatedProfiles;
                // Профили закрываются только после Cef.Shutdown и выхода потока-владельца.
                profiles?.CloseAfterRuntimeShutdown();
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                // Every error here, timeouts included, is recorded and so closes the runtime for
                // good.
                completion.TrySetException(RecordFailure(ex).SourceException!);
            }
        }

        private static TimeSpan Remaining(long started)
        {
            // Clamped at zero. With the 10 s timeout, 3.5 s elapsed leaves 6.5 s, while 12 s
            // elapsed gives zero. A WaitAsync with zero on an unfinished task throws
            // TimeoutException at once.
            var remaining = _shutdownTimeout - _shutdownElapsed(started);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        private static void ShutdownNativeRuntime()
        {
            ThrowFailure();
            var remaining = Remaining(Volatile.Read(ref _shutdownStarted));
            if (remaining == TimeSpan.Zero)
                throw new TimeoutException("CEF native browser drain admission deadline expired.");
            if (BrowserRefCounter.Instance.Count != 0)
                BrowserRefCounter.Instance.WaitForBrowsersToClose((int)Math.Min(5000, Math.Ceiling(remaining.TotalMilliseconds)));
            ThrowFailure();
            if (Remaining(Volatile.Read(ref _shutdownStarted)) == TimeSpan.Zero)
                throw new TimeoutException("CEF browser drain completed after the native shutdown deadline.");
            // Cef.Shutdown is reached only when no browser is still counted.
            if (BrowserRefCounter.Instance.Count != 0)
                throw new TimeoutException("CEF native browsers did not close; refusing unsafe runtime shutdown.");
            Cef.Shutdown();
        }

        /// <summary>
        /// Rethrows the one captured exception with its original stack trace, from whichever entry
        /// point calls it.
        /// </summary>
        private static void ThrowFailure()
        {
            var failure = Volatile.Read(ref _failure);
            failure?.Throw();
        }

        private static ExceptionDispatchInfo RecordFailure(Exception failure)
        {
            // The first capture wins. When CompareExchange installs it, it returns null and the
            // fallback reads the value just stored; otherwise the earlier failure is returned.
            // Either way every caller gets the same exception.
            var captured = Interlocked.CompareExchange(ref _failure,
                ExceptionDispatchInfo.Capture(failure), null) ?? Volatile.Read(ref _failure);
            Thread? owner;
            TaskCompletionSource? drain;
            using (_gate.EnterScope())
            {
                // Any failure closes the runtime to new initialization, creation and shutdown
                // attempts.
                _closing = true;
                owner = _owner;
                drain = _pendingCreationDrain;
            }
            // Faults the pending-creation drain so that FinishShutdownAsync stops waiting for
            // creations.
            drain?.TrySetException(captured.SourceException!);
            Trace.TraceError($"[CefRuntime] Native runtime retained after failure: {captured.SourceException}");
            // The owner thread, if one exists, is passed to NativeResourceQuarantine together with
            // the failure.
            if (owner != null)
                Studio.Core.NativeResourceQuarantine.RetainDeferredNotification(
                    owner, captured.SourceException!, "cef-runtime-owner", 0);
            return captured;
        }

        internal static PendingBrowserCreation BeginBrowserCreation(object owner)
        {
            ArgumentNullException.ThrowIfNull(owner);
            using (_gate.EnterScope())
            {
                ThrowFailure();
                // Admission needs a successful initialization, no closing, and at least one engine
                // reference.
                if (_closing || !_initialized || _engineRefs == 0)
                    throw new InvalidOperationException("CEF native browser creation admission is closed.");
                var creation = new PendingBrowserCreation(owner);
                // A new drain task is started each time the set goes from empty to non-empty.
                if (_pendingCreations.Count == 0)
                    _pendingCreationDrain = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingCreations.Add(creation);
                return creation;
            }
        }

        /// <summary>
        /// Token for one admitted creation. ObserveCreated removes it from _pendingCreations and
        /// completes its task.
        /// </summary>
        internal sealed class PendingBrowserCreation
        {
            private readonly object _owner;
            private int _observed;
            private readonly TaskCompletionSource _created =
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            internal Task Completion => _created.Task;

            public PendingBrowserCreation(object owner) => _owner = owner;

            internal void ObserveCreated(Action closeIfRetired)
            {
                // The Interlocked flag lets only the first call do any work; later calls return at
                // once.
                if (Interlocked.Exchange(ref _observed, 1) != 0) return;
                try
                {
                    // The callback runs before removal, so shutdown does not proceed until the
                    // callback has returned.
                    closeIfRetired();
                    TaskCompletionSource? drain = null;
                    using (_gate.EnterScope())
                    {
                        _pendingCreations.Remove(this);
                        if (_pendingCreations.Count == 0) drain = _pendingCreationDrain;
                    }
                    // The drain is completed outside the lock, and only by the call that emptied
                    // the set.
                    drain?.TrySetResult();
                    _created.TrySetResult();
                }
                catch (Exception ex)
                {
                    // On failure the token stays in the set and its task is faulted; the drain is
                    // faulted by RecordFailure instead.
                    var captured = RecordFailure(ex);
                    _created.TrySetException(captured.SourceException!);
                    Studio.Core.NativeResourceQuarantine.RetainDeferredNotification(
                        this, captured.SourceException!, "cef-late-browser-close", 0);
                }
                finally { GC.KeepAlive(_owner); }
            }
        }
    }
}
