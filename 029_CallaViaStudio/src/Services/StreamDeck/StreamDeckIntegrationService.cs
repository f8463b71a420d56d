/*
 * Runs one 15-key, 5×3 deck from a single supervisor loop that Start launches. The loop connects
 * through the device provider and keeps the per-connection state in a Session. It also serializes
 * every piece of work (refresh, render, disconnect, key change, hold repeat) through one unbounded
 * channel that only it reads. Device callbacks, dispatcher snapshot changes, culture changes and
 * hold timers write to that channel from other threads. The loop draws key bitmaps from the
 * validated profile and the current snapshot, dispatches commands on presses, animates the startup
 * reveal and brightness ramps, and retries connection with a doubling delay. Status changes go
 * through a lock-guarded queue that a thread-pool task drains in order, outside the lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.StreamDeck;

public sealed class StreamDeckIntegrationService : IAsyncDisposable
{
    /// <summary>
    /// Refresh and Render carry no generation and are coalesced by _refreshQueued and
    /// _renderQueued. Disconnected, KeyStateChanged and HoldRepeat carry the producing session's
    /// Generation, so ProcessWorkItemAsync drops them once that session has been replaced.
    /// </summary>
    private enum WorkKind { Refresh, Render, Disconnected, KeyStateChanged, HoldRepeat }

    /// <summary>
    /// Binding is read only for HoldRepeat items. SuppressInput records that the key change arrived
    /// while the session was not yet InputReady, so the loop treats it as suppressed even if input
    /// has become ready by the time the item is processed.
    /// </summary>
    private readonly record struct WorkItem(
        WorkKind Kind,
        long Generation = 0,
        int KeyIndex = -1,
        bool IsPressed = false,
        StreamDeckKeyBinding? Binding = null,
        bool SuppressInput = false);

    /// <summary>
    /// Holds every input that decides a key's pixels. Because it is a record struct, == compares
    /// member by member, which lets RenderSession skip a key whose state equals the last one drawn.
    /// </summary>
    private readonly record struct KeyRenderState(
        StreamDeckKeyVisual Visual,
        bool Hidden,
        bool Pressed,
        bool PressLatched,
        bool ColorTint,
        bool PaletteColor,
        string? Feedback);

    /// <summary>
    /// Per-connection state, created by TryConnect and torn down once through Dispose. Its
    /// _lifetime is linked to the service token, so cancelling the service also cancels every hold
    /// loop started from this session.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// A permutation of key indexes 0..14, shuffled in the constructor. During the reveal, the
        /// key at position p becomes visible in phase p. HideKeysAsync reshuffles it for the
        /// shutdown sweep.
        /// </summary>
        internal readonly int[] StartupOrder = Enumerable.Range(0, 15).ToArray();
        /// <summary>
        /// Null until a key is first drawn, so the first render of each key always goes through.
        /// These arrays are sized 15 rather than by KeyCount; TryConnect only opens devices that
        /// report exactly 15 keys.
        /// </summary>
        internal readonly KeyRenderState?[] LastRenderStates = new KeyRenderState?[15];
        /// <summary>
        /// Holds the binding each physical key last resolved to in RenderSession. GetBinding reads
        /// from here, so a press acts on what was drawn rather than on a fresh resolution.
        /// </summary>
        internal readonly StreamDeckKeyBinding?[] DisplayedBindings = new StreamDeckKeyBinding?[15];
        internal readonly StreamDeckAdjustmentFeedback AdjustmentFeedback = new();
        internal readonly StreamDeckAdjustmentAcceleration AdjustmentAcceleration = new();
        internal readonly byte[] BlankImage;
        /// <summary>
        /// A value of 15 means the reveal is over and input is accepted. TryConnect sets 0 only for
        /// the first connection when a reveal duration is configured.
        /// </summary>
        internal int StartupPhase = 15;
        /// <summary>
        /// Stays zero until the first key image is written; AdvanceStartup does nothing while it is
        /// zero.
        /// </summary>
        internal TimeSpan StartupStarted;
        /// <summary>
        /// Null until the first brightness write. BrightnessStarted holds a raw Stopwatch
        /// timestamp, while StartupStarted and StartupDeadline are elapsed TimeSpans from
        /// Stopwatch.GetElapsedTime(0).
        /// </summary>
        internal byte? CurrentBrightness;
        internal byte BrightnessFrom;
        internal byte BrightnessTarget;
        internal long BrightnessStarted;
        internal bool BrightnessTransitionActive;
        /// <summary>
        /// Elapsed time at which the reveal moves to the next phase; zero means the next deadline
        /// has not been computed yet.
        /// </summary>
        internal TimeSpan StartupDeadline;
        /// <summary>
        /// Volatile because KeyHandler reads it on the device callback thread while the supervisor
        /// writes it in RenderSession and HideKeysAsync.
        /// </summary>
        internal volatile bool InputReady;
        /// <summary>
        /// Each per-key flag is an int holding 0 or 1 so that Interlocked and Volatile can be used
        /// across the callback thread, hold tasks and the loop.
        /// </summary>
        private readonly int[] _pressed;
        /// <summary>
        /// Marks keys that have reported at least once, so that a key's first report counts as a
        /// change even when it is a release matching the default 0.
        /// </summary>
        private readonly int[] _observedPhysicalState;
        /// <summary>
        /// At most one HoldRepeat item per key may be in the channel at a time; this flag is set
        /// while one is pending.
        /// </summary>
        private readonly int[] _holdRepeatQueued;
        private readonly int[] _pressEffectLatched;
        /// <summary>
        /// The last pixel buffer written to each key, compared by IsSameImage to avoid rewriting
        /// identical bitmaps.
        /// </summary>
        private readonly byte[][] _lastImages;
        private readonly CancellationTokenSource _lifetime;
        private readonly Lock _holdLock = new();
        /// <summary>
        /// One cancellation source per held key, guarded by _holdLock; cancelling it stops that
        /// key's RunHoldAsync loop.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _holds = [];
        private readonly Lock _releaseLock = new();
        /// <summary>
        /// Page-navigation bindings captured on press and run on release, keyed by key index; a
        /// later press on the same key replaces the entry.
        /// </summary>
        private readonly Dictionary<int, StreamDeckKeyBinding> _releaseBindings = [];
        /// <summary>
        /// Stack of previously active page ids used by NavigateBack.
        /// </summary>
        private readonly List<string> _pageHistory = [];
        private long _lastKeepAliveTimestamp = Stopwatch.GetTimestamp();
        private int _disposed;

        /// <summary>
        /// Can name a page that is absent from the profile; RenderSession then falls back to home
        /// and overwrites this value.
        /// </summary>
        internal string ActivePageId { get; set; } = "home";

        /// <summary>
        /// BlankImage holds KeySize × KeySize × 3 bytes, three per pixel, and the checked product
        /// throws on overflow; for example, KeySize 72 gives 15552 bytes. The per-key flag arrays
        /// and image cache are sized by the device's KeyCount.
        /// </summary>
        internal Session(IStreamDeckDevice device, long generation, CancellationToken applicationLifetime)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            Generation = generation;
            Random.Shared.Shuffle(StartupOrder);
            BlankImage = new byte[checked(device.Info.KeySize * device.Info.KeySize * 3)];
            _pressed = new int[device.Info.KeyCount];
            _observedPhysicalState = new int[device.Info.KeyCount];
            _holdRepeatQueued = new int[device.Info.KeyCount];
            _pressEffectLatched = new int[device.Info.KeyCount];
            _lastImages = new byte[device.Info.KeyCount][];
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(applicationLifetime);
        }

        internal IStreamDeckDevice Device { get; }
        internal long Generation { get; }

        /// <summary>
        /// Pushes the current page and switches to the new one. A request for the page already
        /// shown does nothing, so history never holds the same page twice in a row. For example,
        /// going from home to draw leaves history [home].
        /// </summary>
        internal void NavigateTo(string pageId)
        {
            if (string.Equals(ActivePageId, pageId, StringComparison.Ordinal)) return;
            _pageHistory.Add(ActivePageId);
            ActivePageId = pageId;
        }

        /// <summary>
        /// Pops the most recent page, or goes home when history is empty. For example, with history
        /// [home, draw] and shapes active, it shows draw and leaves history [home].
        /// </summary>
        internal void NavigateBack()
        {
            if (_pageHistory.Count == 0) { ActivePageId = "home"; return; }
            int last = _pageHistory.Count - 1;
            ActivePageId = _pageHistory[last];
            _pageHistory.RemoveAt(last);
        }
        internal EventHandler<StreamDeckKeyStateChangedEventArgs>? KeyHandler { get; set; }
        internal EventHandler<bool>? ConnectionHandler { get; set; }

        internal TimeSpan TimeSinceKeepAlive => Stopwatch.GetElapsedTime(Volatile.Read(ref _lastKeepAliveTimestamp));

        internal void MarkKeepAlive() => Volatile.Write(ref _lastKeepAliveTimestamp, Stopwatch.GetTimestamp());

        /// <summary>
        /// Runs on the device callback thread. An out-of-range index returns false, so KeyHandler
        /// drops that event. It returns true when the stored state flips or when this is the key's
        /// first report; a first report of a release sets observed 0→1, so changed is true even
        /// though pressed stays 0. A release also cancels the hold right away, so repeats stop
        /// without waiting for the loop to process the item.
        /// </summary>
        internal bool TrySetPhysicalState(int keyIndex, bool isPressed)
        {
            if ((uint)keyIndex >= (uint)_pressed.Length)
                return false;
            int value = isPressed ? 1 : 0;
            bool isInitialObservation = Interlocked.Exchange(ref _observedPhysicalState[keyIndex], 1) == 0;
            bool changed = Interlocked.Exchange(ref _pressed[keyIndex], value) != value || isInitialObservation;
            if (!isPressed) CancelHold(keyIndex);
            return changed;
        }

        internal bool IsPressed(int keyIndex)
            => (uint)keyIndex < (uint)_pressed.Length && Volatile.Read(ref _pressed[keyIndex]) != 0;
        internal void SetPressEffectLatch(int keyIndex, bool isEnabled)
        {
            if ((uint)keyIndex < (uint)_pressEffectLatched.Length)
                Interlocked.Exchange(ref _pressEffectLatched[keyIndex], isEnabled ? 1 : 0);
        }

        internal bool IsPressEffectLatched(int keyIndex)
            => (uint)keyIndex < (uint)_pressEffectLatched.Length
               && Volatile.Read(ref _pressEffectLatched[keyIndex]) != 0;

        internal void ClearPressEffectLatch(int keyIndex)
        {
            if ((uint)keyIndex < (uint)_pressEffectLatched.Length)
                Interlocked.Exchange(ref _pressEffectLatched[keyIndex], 0);
        }

        /// <summary>
        /// Replaces any existing hold for the key. Pressed and disposed are checked once before
        /// creating the source and again under _holdLock. Because TrySetPhysicalState clears the
        /// pressed flag before calling CancelHold, a release either shows up in the second check or
        /// later removes the stored hold. On refusal the caller gets an already-cancelled token.
        /// </summary>
        internal bool TryStartHold(int keyIndex, out CancellationToken cancellationToken)
        {
            CancelHold(keyIndex);
            if (!IsPressed(keyIndex) || Volatile.Read(ref _disposed) != 0)
            {
                cancellationToken = new CancellationToken(canceled: true);
                return false;
            }

            CancellationTokenSource hold = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            using (_holdLock.EnterScope())
            {
                if (!IsPressed(keyIndex) || Volatile.Read(ref _disposed) != 0)
                {
                    hold.Cancel();
                    hold.Dispose();
                    cancellationToken = new CancellationToken(canceled: true);
                    return false;
                }
                _holds[keyIndex] = hold;
            }
            cancellationToken = hold.Token;
            return true;
        }

        /// <summary>
        /// Removes the source under the lock but cancels and disposes it outside the lock. It also
        /// clears the repeat-pending flag so a new hold on the key can queue straight away.
        /// </summary>
        internal void CancelHold(int keyIndex)
        {
            CancellationTokenSource? hold;
            using (_holdLock.EnterScope()) _holds.Remove(keyIndex, out hold);
            if (hold is not null) { hold.Cancel(); hold.Dispose(); }
            if ((uint)keyIndex < (uint)_holdRepeatQueued.Length)
                Interlocked.Exchange(ref _holdRepeatQueued[keyIndex], 0);
        }

        /// <summary>
        /// Takes a snapshot of the sources and clears the map under the lock, then cancels them
        /// outside it, the same way CancelHold does for a single key.
        /// </summary>
        internal void CancelAllHolds()
        {
            CancellationTokenSource[] holds;
            using (_holdLock.EnterScope())
            {
                holds = [.. _holds.Values];
                _holds.Clear();
            }
            foreach (CancellationTokenSource hold in holds)
            {
                hold.Cancel();
                hold.Dispose();
            }
            Array.Clear(_holdRepeatQueued);
        }

        /// <summary>
        /// Stores binding.Clone() for the key; a null binding throws before the lock is taken.
        /// </summary>
        internal void SetReleaseBinding(int keyIndex, StreamDeckKeyBinding binding)
        {
            ArgumentNullException.ThrowIfNull(binding);
            using (_releaseLock.EnterScope())
                _releaseBindings[keyIndex] = binding.Clone();
        }

        /// <summary>
        /// Removes the entry while reading it, so each captured release binding runs at most once.
        /// </summary>
        internal bool TryTakeReleaseBinding(int keyIndex, out StreamDeckKeyBinding binding)
        {
            using (_releaseLock.EnterScope())
            {
                if (_releaseBindings.Remove(keyIndex, out StreamDeckKeyBinding? value) && value is not null)
                {
                    binding = value;
                    return true;
                }
                binding = null!;
                return false;
            }
        }

        internal void ClearReleaseBindings()
        {
            using (_releaseLock.EnterScope()) _releaseBindings.Clear();
        }

        internal bool IsHoldActive(int keyIndex)
        {
            using (_holdLock.EnterScope()) return _holds.ContainsKey(keyIndex);
        }

        /// <summary>
        /// Succeeds only for an in-range key that is still pressed and still has an active hold.
        /// The compare-exchange sets the flag from 0 to 1, so only one HoldRepeat per key is in
        /// flight until CompleteHoldRepeat or CancelHold resets it.
        /// </summary>
        internal bool TryQueueHoldRepeat(int keyIndex)
            => (uint)keyIndex < (uint)_holdRepeatQueued.Length
               && IsPressed(keyIndex)
               && IsHoldActive(keyIndex)
               && Interlocked.CompareExchange(ref _holdRepeatQueued[keyIndex], 1, 0) == 0;

        internal void CompleteHoldRepeat(int keyIndex)
        {
            if ((uint)keyIndex < (uint)_holdRepeatQueued.Length)
                Interlocked.Exchange(ref _holdRepeatQueued[keyIndex], 0);
        }

        /// <summary>
        /// A key with no remembered image never matches, so its first bitmap is always written.
        /// </summary>
        internal bool IsSameImage(int keyIndex, ReadOnlySpan<byte> pixels)
        {
            byte[]? previous = _lastImages[keyIndex];
            return previous is not null && pixels.SequenceEqual(previous);
        }

        /// <summary>
        /// Keeps the array reference itself; for hidden keys this is the shared BlankImage.
        /// </summary>
        internal void RememberImage(int keyIndex, byte[] pixels) => _lastImages[keyIndex] = pixels;

        /// <summary>
        /// Runs at most once, guarded by the Interlocked flag. Handlers are detached first so the
        /// device can queue no new work for this session. Cancelling _lifetime stops hold loops;
        /// holds, release bindings and latches are then cleared. Keys are blanked only when
        /// requested and the device still reports connected. Errors from clearing or disposing the
        /// device are logged, and _lifetime is disposed in every case.
        /// </summary>
        internal void Dispose(bool clearKeys)
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (KeyHandler is not null) Device.KeyStateChanged -= KeyHandler;
            if (ConnectionHandler is not null) Device.ConnectionStateChanged -= ConnectionHandler;
            _lifetime.Cancel();
            CancelAllHolds();
            ClearReleaseBindings();
            Array.Clear(_pressEffectLatched);
            if (clearKeys && Device.IsConnected)
                try { Device.ClearKeys(); }
                catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex); }
            try
            {
                Device.Dispose();
            }
            catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex); }
            finally { _lifetime.Dispose(); }
        }
    }

    /// <summary>
    /// Matches the fixed 15-slot session arrays and the 15-key filter in TryConnect.
    /// </summary>
    private const int SupportedKeyCount = 15;
    private readonly IStreamDeckDeviceProvider _deviceProvider;
    private readonly IStudioCommandDispatcher _dispatcher;
    private readonly StreamDeckKeyRenderer _renderer;
    private readonly AppSettings _appSettings;
    private readonly StreamDeckProfile _fallbackProfile;
    /// <summary>
    /// The settings profile instance last validated. Setting it to null forces GetEffectiveProfile
    /// to validate again, even if the same instance is still in settings. _validatedProfile and
    /// _profileIssue cache that validation's result.
    /// </summary>
    private StreamDeckProfile? _validatedProfileSource;
    private StreamDeckProfile _validatedProfile;
    private StreamDeckProfileIssue? _profileIssue;
    private readonly StreamDeckIntegrationOptions _options;
    /// <summary>
    /// The supervisor loop is the single reader, while device callbacks, hold tasks and event
    /// handlers write concurrently. With synchronous continuations disabled, a writer on a device
    /// thread never runs the loop's continuation inline.
    /// </summary>
    private readonly Channel<WorkItem> _workItems = Channel.CreateUnbounded<WorkItem>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = false
    });
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _startLock = new();
    private readonly Lock _statusLock = new();
    /// <summary>
    /// Keys whose press was not acted on, either because it arrived during the startup reveal or
    /// because the key was held when a session was dropped. Their presses are ignored and their
    /// release skips the release binding, until that release removes them.
    /// </summary>
    private readonly HashSet<int> _keysRequiringRelease = [];
    /// <summary>
    /// Statuses waiting for delivery, guarded by _statusLock together with
    /// _drainingStatusNotifications.
    /// </summary>
    private readonly Queue<StreamDeckStatus> _statusNotifications = new();
    private Task? _runTask;
    private EventHandler<StreamDeckStatus>? _statusChanged;
    private Session? _activeSession;
    private StreamDeckStatus _status = StreamDeckStatus.NotStarted;
    /// <summary>
    /// Incremented per opened session, so the first session is 1; statuses published without a
    /// session use 0.
    /// </summary>
    private long _nextGeneration;
    /// <summary>
    /// Set to 1 while a Render item is queued and reset when it is handled or discarded, so bursts
    /// of snapshot changes enqueue one item. _refreshQueued does the same for Refresh.
    /// </summary>
    private int _renderQueued;
    private int _refreshQueued;
    private int _cleanupCompleted;
    private int _disposed;
    /// <summary>
    /// Once the final status is out, PublishStatus and later terminal calls do nothing.
    /// </summary>
    private bool _terminalStatusPublished;
    private bool _drainingStatusNotifications;
    /// <summary>
    /// Set after any session finishes its reveal, so later reconnections show keys at once without
    /// the animation.
    /// </summary>
    private bool _startupCompleted;
    /// <summary>
    /// Written from the culture-change callback and read on the loop, so it is always accessed
    /// through Volatile.
    /// </summary>
    private CultureInfo _interfaceCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The factory fallback profile is validated up front and any issue throws. This guarantees
    /// that the fallback GetEffectiveProfile falls back to has passed the validator. Options are
    /// validated before use. Snapshot and culture subscriptions made here are removed in
    /// DisposeAsync.
    /// </summary>
    public StreamDeckIntegrationService(
        IStreamDeckDeviceProvider deviceProvider,
        IStudioCommandDispatcher dispatcher,
        StreamDeckKeyRenderer renderer,
        AppSettings appSettings,
        StreamDeckIntegrationOptions? options = null)
    {
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _fallbackProfile = StreamDeckProfileFactory.CreateCallaViaDefault();
        IReadOnlyList<StreamDeckProfileIssue> fallbackIssues = StreamDeckProfileValidator.Validate(_fallbackProfile);
        if (fallbackIssues.Count != 0)
            throw new InvalidOperationException($"Factory-профиль Stream Deck некорректен: {fallbackIssues[0].Message}");
        _options = options ?? new StreamDeckIntegrationOptions();
        _options.Validate();
        _interfaceCulture = CultureInfo.CurrentUICulture;
        _dispatcher.SnapshotChanged += OnSnapshotChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public StreamDeckStatus Status => Volatile.Read(ref _status);

    /// <summary>
    /// Adding and removing go through compare-and-swap loops, so subscribers can change while
    /// NotifyStatusChanged reads the delegate without taking a lock.
    /// </summary>
    public event EventHandler<StreamDeckStatus>? StatusChanged
    {
        add => AddStatusHandler(value);
        remove => RemoveStatusHandler(value);
    }

    /// <summary>
    /// Disposal is checked both outside and inside _startLock so a concurrent DisposeAsync cannot
    /// slip in between. A second Start returns without starting a second loop. The task is started
    /// with CancellationToken.None so RunAsync always runs and observes the lifetime token itself,
    /// which lets its finally block clean up.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using (_startLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_runTask is not null) return;
            CancellationToken lifetimeToken = _lifetime.Token;
            _runTask = Task.Run(() => RunAsync(lifetimeToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// Only the 0→1 transition of _refreshQueued writes an item. For example, three calls before
    /// the loop runs produce a single Refresh. After disposal the call does nothing.
    /// </summary>
    public void RequestRefresh()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            _workItems.Writer.TryWrite(new WorkItem(WorkKind.Refresh));
    }

    public async ValueTask DisposeAsync()
    {
        // The Interlocked exchange makes later calls return at once. Setting _disposed first makes
        // PublishStatus drop everything except the terminal status.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _dispatcher.SnapshotChanged -= OnSnapshotChanged;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        // Cancelling the lifetime stops the loop's waits, and completing the writer makes further
        // TryWrite calls return false.
        _lifetime.Cancel();
        _workItems.Writer.TryComplete();
        Task? runTask;
        using (_startLock.EnterScope()) runTask = _runTask;
        if (runTask is not null)
        {
            IStreamDeckDeviceProviderAbort? abortable = _deviceProvider as IStreamDeckDeviceProviderAbort;
            // With an abortable provider and a ShutdownTimeout longer than 250 ms plus the hide
            // duration, the first wait is only that long; otherwise it is the whole
            // ShutdownTimeout. For example, with a 500 ms hide and a 5 s timeout, it waits 750 ms,
            // then aborts the provider and waits up to the smaller of the timeout and 2 s.
            TimeSpan shutdownWait = abortable is not null && _options.ShutdownTimeout > TimeSpan.FromMilliseconds(250) + _options.ShutdownHideDuration
                ? TimeSpan.FromMilliseconds(250) + _options.ShutdownHideDuration
                : _options.ShutdownTimeout;
            try { await runTask.WaitAsync(shutdownWait).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                if (abortable is not null)
                {
                    if (!abortable.Abort())
                        Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", "Stream Deck broker termination was not confirmed.");
                    try
                    {
                        TimeSpan abortWait = _options.ShutdownTimeout < TimeSpan.FromSeconds(2)
                            ? _options.ShutdownTimeout
                            : TimeSpan.FromSeconds(2);
                        await runTask.WaitAsync(abortWait).ConfigureAwait(false);
                    }
                    catch (Exception finalFailure) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", finalFailure); }
                }
                else
                    Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", "Stream Deck supervisor did not stop before the shutdown deadline.");
            }
            catch (OperationCanceledException) { } // The supervisor may complete cancellation
            catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex); }
        }

        // If the loop is still running, the renderer and token source stay alive and
        // CompleteCleanup is deferred to a continuation that runs when the loop task finishes.
        bool supervisorStopped = runTask is null || runTask.IsCompleted;
        if (supervisorStopped) CompleteCleanup();
        else
        {
            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck",
                "Stream Deck supervisor did not stop after provider abort; dependent resources are retained to avoid use-after-dispose.");
            _ = runTask.ContinueWith(OnSupervisorCompletedAfterDispose, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        // The terminal status is published in either case: Disabled when the loop stopped, Faulted
        // when it did not.
        PublishTerminalStatus(new StreamDeckStatus(
            supervisorStopped ? StreamDeckConnectionState.Disabled : StreamDeckConnectionState.Faulted,
            supervisorStopped ? "Интеграция Stream Deck остановлена."
                : "Stream Deck broker не подтвердил остановку; дальнейшие события подавлены."));
    }

    /// <summary>
    /// The supervisor loop. Each pass picks one of three paths: the disabled branch, reconnecting
    /// when there is no session, or waiting for work on a connected session with a computed
    /// timeout. Work errors drop the session so the next pass reconnects; cancellation ends the
    /// loop.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Grows by NextRetryDelay after each failed connection attempt and returns to the initial
        // value after a success. For example, an initial 1 s with a 30 s maximum waits 1, 2, 4, 8,
        // 16, 30, 30 s.
        TimeSpan retryDelay = _options.InitialRetryDelay;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // While disabled, the loop drops any session, blanking its keys, and sleeps until
                // any work item arrives or a day passes, then checks again. Items received here
                // are not processed, so DiscardWakeup resets their coalescing flags.
                if (!_appSettings.StreamDeck.Enabled)
                {
                    DisconnectActiveSession(clearKeys: true, publishSearching: false);
                    PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Disabled,
                        "Stream Deck отключён в настройках."));
                    DiscardWakeup(await WaitForWorkOrTimeoutAsync(TimeSpan.FromDays(1), cancellationToken));
                    continue;
                }

                if (_activeSession is null)
                {
                    if (TryConnect()) retryDelay = _options.InitialRetryDelay;
                    else
                    {
                        DiscardWakeup(await WaitForWorkOrTimeoutAsync(retryDelay, cancellationToken));
                        retryDelay = NextRetryDelay(retryDelay);
                    }
                    continue;
                }

                // The wait starts at the health-check interval and is cut to 25 ms during a
                // brightness ramp so the ramp animates. It is shortened further to the time left
                // until the next reveal phase and until adjustment feedback expires. For example,
                // a 1 s interval with a ramp active and a reveal deadline 10 ms away waits 10 ms.
                TimeSpan timeout = _options.ConnectedHealthCheckInterval;
                if (_activeSession.BrightnessTransitionActive && timeout > TimeSpan.FromMilliseconds(25))
                    timeout = TimeSpan.FromMilliseconds(25);
                if (_activeSession.StartupPhase < SupportedKeyCount)
                {
                    TimeSpan left = _activeSession.StartupDeadline - Stopwatch.GetElapsedTime(0);
                    timeout = left <= TimeSpan.Zero ? TimeSpan.Zero : left < timeout ? left : timeout;
                }
                // When feedback has already expired, the loop renders at once so RenderSession can
                // trim it, then loops without waiting.
                if (_activeSession.AdjustmentFeedback.Deadline is { } feedbackDeadline)
                {
                    TimeSpan feedbackLeft = feedbackDeadline - Stopwatch.GetElapsedTime(0);
                    if (feedbackLeft <= TimeSpan.Zero)
                    {
                        try { RenderSession(_activeSession); }
                        catch (Exception ex)
                        {
                            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
                            DisconnectActiveSession(clearKeys: false, publishSearching: true);
                        }
                        continue;
                    }
                    timeout = feedbackLeft < timeout ? feedbackLeft : timeout;
                }
                WorkItem? workItem = await WaitForWorkOrTimeoutAsync(timeout, cancellationToken);
                // A null result means the wait timed out rather than delivering work.
                if (workItem is null)
                {
                    Session? idleSession = _activeSession;
                    if (idleSession is not null && !idleSession.Device.IsConnected)
                    {
                        DisconnectActiveSession(clearKeys: false, publishSearching: true);
                        continue;
                    }

                    Session? session = _activeSession;
                    if (session is not null)
                    {
                        // TryKeepAlive can itself drop the session, which is why the session is
                        // compared again before rendering.
                        TryKeepAlive(session);
                        if (ReferenceEquals(_activeSession, session))
                        {
                            // No user action changed and the device is already
                            // stably rendered, so idle renders are skipped.
                            // Startup and brightness ramps remain animated until
                            // they complete.
                            if (session.StartupPhase >= SupportedKeyCount
                                && !session.BrightnessTransitionActive
                                && session.AdjustmentFeedback.Deadline is null)
                            {
                                continue;
                            }

                            try { RenderSession(session); }
                            catch (Exception ex)
                            {
                                Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
                                DisconnectActiveSession(clearKeys: false, publishSearching: true);
                            }
                        }
                    }
                    continue;
                }

                // Any failure other than cancellation drops the session without blanking keys, and
                // the next pass reconnects. Cancellation propagates to the outer handler.
                try { await ProcessWorkItemAsync(workItem.Value, cancellationToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
                    DisconnectActiveSession(clearKeys: false, publishSearching: true);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good and is reported with the active session's
            // generation.
            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Faulted, $"Сбой supervisor Stream Deck: {ex.Message}", SessionGeneration: _activeSession?.Generation ?? 0));
        }
        finally
        {
            // On disposal the keys are swept blank before the session is released. On any other
            // exit the keys are just cleared.
            if (Volatile.Read(ref _disposed) != 0)
            {
                Session? session = _activeSession;
                if (session is not null) await HideKeysAsync(session).ConfigureAwait(false);
            }
            DisconnectActiveSession(clearKeys: true, publishSearching: false);
        }
    }

    /// <summary>
    /// Enumerates devices, keeps those with 15 keys in 5 columns and 3 rows, and tries them in
    /// order, returning true on the first one that opens and matches the preferred serial. When
    /// nothing opens, the reported status follows a fixed precedence. Any non-busy failure gives
    /// Faulted, with a message that also mentions a busy device if there was one. Busy alone gives
    /// Busy. Otherwise every device was skipped for its serial, which gives Searching.
    /// </summary>
    private bool TryConnect()
    {
        IReadOnlyList<StreamDeckDeviceInfo> devices;
        try { devices = _deviceProvider.Enumerate(); }
        catch (Exception ex)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Faulted, $"Не удалось перечислить HID-устройства: {ex.Message}"));
            return false;
        }

        if (devices.Count == 0)
        {
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Searching, "Stream Deck не найден. Ожидание подключения…"));
            return false;
        }

        StreamDeckDeviceInfo[] supportedDevices = [.. devices.Where(device => device.KeyCount == 15 && device.ColumnCount == 5 && device.RowCount == 3)];
        if (supportedDevices.Length == 0)
        {
            // When none qualifies, the first enumerated device is the one reported as unsupported.
            StreamDeckDeviceInfo unsupported = devices[0];
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Unsupported, $"Модель {unsupported.ModelName} имеет {unsupported.KeyCount} клавиш; в этой версии нужен Stream Deck 5×3.", unsupported));
            return false;
        }

        string? preferredSerial = _appSettings.StreamDeck.PreferredSerialNumber;
        StreamDeckDeviceBusyException? firstBusy = null;
        Exception? firstOpenFailure = null;
        StreamDeckDeviceInfo? failedDevice = null;
        foreach (StreamDeckDeviceInfo device in supportedDevices)
        {
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Connecting, $"Подключение к {device.ModelName}…", device));
            IStreamDeckDevice? opened = null;
            try
            {
                opened = _deviceProvider.Open(device);
                // A device that opens but reports disconnected is turned into an open failure, so
                // it goes through the general handler and counts toward Faulted.
                if (!opened.IsConnected)
                {
                    throw new StreamDeckDeviceOpenException(
                        device,
                        $"HID-интерфейс {device.ModelName} отключился во время инициализации.");
                }
                // A device whose serial differs from the stored preference is closed and skipped;
                // a device with a null serial never matches a non-null preference.
                if (preferredSerial is not null && !string.Equals(preferredSerial, opened.SerialNumber, StringComparison.Ordinal))
                {
                    opened.Dispose();
                    continue;
                }
                long generation = Interlocked.Increment(ref _nextGeneration);
                var session = new Session(opened, generation, _lifetime.Token);
                // Only the first session after construction gets the reveal animation; once
                // _startupCompleted is set, reconnections start fully visible.
                if (!_startupCompleted && _options.StartupRevealDuration > TimeSpan.Zero)
                    session.StartupPhase = 0;
                // Handlers are attached before the session becomes active. If ConfigureAndRender
                // then throws, CleanupFailedOpen finds the opened device on _activeSession and
                // disconnects the whole session.
                AttachSession(session);
                _activeSession = session;
                // With no preference stored, the first device opened becomes the preferred one;
                // the setting is changed here but not saved.
                if (preferredSerial is null && opened.SerialNumber is not null)
                    _appSettings.StreamDeck.PreferredSerialNumber = opened.SerialNumber;
                ConfigureAndRender(session, fullRedraw: true);
                return true;
            }
            catch (StreamDeckDeviceBusyException busy)
            {
                // A busy device is noted and the next candidate is tried; only the first busy
                // exception is kept for the status.
                CleanupFailedOpen(opened);
                firstBusy ??= busy;
                Engine.Diagnostics.DiagnosticsLogger.Warn("StreamDeck",
                    $"HID-интерфейс {device.ModelName} ({device.VendorId:X4}:{device.ProductId:X4}) занят: {busy.InnerException?.Message ?? busy.Message}");
                continue;
            }
            catch (Exception ex)
            {
                CleanupFailedOpen(opened);
                firstOpenFailure ??= ex;
                failedDevice ??= device;
                Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
                continue;
            }
        }

        if (firstOpenFailure is not null)
        {
            string failureMessage = firstBusy is not null
                ? $"Ни один подходящий Stream Deck не открыт: {failedDevice?.ModelName ?? "одно устройство"} завершилось ошибкой ({firstOpenFailure.Message}), ещё один HID-интерфейс занят."
                : $"Не удалось открыть {failedDevice?.ModelName ?? "Stream Deck"}: {firstOpenFailure.Message}";
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Faulted, failureMessage, failedDevice));
            return false;
        }

        if (firstBusy is not null)
        {
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Busy,
                "Ни один подходящий Stream Deck не удалось открыть: HID-интерфейс занят. Закройте Elgato Stream Deck App; CallaVia переподключится автоматически.",
                firstBusy.Device));
            return false;
        }

        PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Searching, "Выбранный Stream Deck не найден. Ожидание подключения…"));
        return false;
    }

    /// <summary>
    /// The handlers run on device callback threads and only enqueue work. KeyHandler drops events
    /// that do not change a key's state and stamps each item with the session generation and
    /// whether input was ready. ConnectionHandler reacts only to disconnects. The delegates are
    /// stored on the Session so Dispose can detach the same instances.
    /// </summary>
    private void AttachSession(Session session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.KeyHandler = (_, eventArgs) =>
        {
            if (!session.TrySetPhysicalState(eventArgs.KeyIndex, eventArgs.IsPressed)) return;
            _workItems.Writer.TryWrite(new WorkItem(WorkKind.KeyStateChanged, session.Generation,
                eventArgs.KeyIndex, eventArgs.IsPressed, null, SuppressInput: !session.InputReady));
        };
        session.ConnectionHandler = (_, connected) =>
        {
            if (!connected) _workItems.Writer.TryWrite(new WorkItem(WorkKind.Disconnected, session.Generation));
        };
        session.Device.KeyStateChanged += session.KeyHandler;
        session.Device.ConnectionStateChanged += session.ConnectionHandler;
    }

    /// <summary>
    /// Runs on the loop. Items whose Generation differs from the current session's are ignored, so
    /// events from a replaced device cannot act on the new one.
    /// </summary>
    private async Task ProcessWorkItemAsync(WorkItem workItem, CancellationToken cancellationToken)
    {
        Session? session = _activeSession;
        switch (workItem.Kind)
        {
            case WorkKind.Refresh:
                // The flag is cleared before the work, so a refresh requested while this one runs
                // queues a new item.
                Interlocked.Exchange(ref _refreshQueued, 0);
                // Clearing the cached source forces the profile to be validated again even when
                // settings still hold the same instance. Holds and acceleration are reset because
                // key bindings may change.
                _validatedProfileSource = null;
                if (session is not null)
                {
                    session.CancelAllHolds();
                    session.AdjustmentAcceleration.Reset();
                    ConfigureAndRender(session, fullRedraw: false);
                }
                break;
            case WorkKind.Render:
                Interlocked.Exchange(ref _renderQueued, 0);
                if (session is not null) RenderSession(session);
                break;
            case WorkKind.Disconnected:
                if (session is not null && session.Generation == workItem.Generation)
                    DisconnectActiveSession(clearKeys: false, publishSearching: true);
                break;
            case WorkKind.KeyStateChanged:
                if (session is not null && session.Generation == workItem.Generation)
                {
                    // A suppressed press is recorded as awaiting release, and a suppressed release
                    // clears it. A key held down across the end of the reveal must therefore be
                    // released before it acts.
                    if (workItem.SuppressInput || !session.InputReady)
                    {
                        if (workItem.IsPressed) _keysRequiringRelease.Add(workItem.KeyIndex);
                        else _keysRequiringRelease.Remove(workItem.KeyIndex);
                    }
                    else await HandleKeyStateAsync(session, workItem.KeyIndex, workItem.IsPressed, cancellationToken).ConfigureAwait(false);
                }
                break;
            case WorkKind.HoldRepeat:
                if (session is not null && session.Generation == workItem.Generation)
                {
                    try
                    {
                        // The key may have been released after this item was queued, so pressed
                        // and hold state are checked again. The finally block frees the per-key
                        // slot even if the command throws.
                        if (session.IsPressed(workItem.KeyIndex) && session.IsHoldActive(workItem.KeyIndex)
                            && workItem.Binding is not null)
                            await ExecuteBindingAsync(session, workItem.KeyIndex, workItem.Binding, null, cancellationToken, heldRepeat: true).ConfigureAwait(false);
                    }
                    finally { session.CompleteHoldRepeat(workItem.KeyIndex); }
                }
                break;
        }
    }

    /// <summary>
    /// On release, it cancels the hold, runs the captured page-navigation binding unless the press
    /// had been suppressed, clears the latch and redraws. On press, it ignores keys still awaiting
    /// release and keys with no displayed binding. Page open and back are deferred to release;
    /// every other action redraws to show the pressed look, executes, and starts a hold when the
    /// action repeats.
    /// </summary>
    private async Task HandleKeyStateAsync(Session session, int keyIndex, bool isPressed, CancellationToken cancellationToken)
    {
        if (keyIndex < 0 || keyIndex >= session.Device.Info.KeyCount) return;
        if (!isPressed)
        {
            bool releaseInputWasSuppressed = _keysRequiringRelease.Remove(keyIndex);
            session.CancelHold(keyIndex);
            if (!releaseInputWasSuppressed && session.TryTakeReleaseBinding(keyIndex, out StreamDeckKeyBinding? release))
                await ExecuteReleaseBindingAsync(session, release, cancellationToken).ConfigureAwait(false);
            session.ClearPressEffectLatch(keyIndex);
            RenderSession(session);
            return;
        }
        if (_keysRequiringRelease.Contains(keyIndex)) return;

        StreamDeckKeyBinding? binding = GetBinding(session, keyIndex);
        if (binding is null) return;
        string? displayedTool = ResolveDisplayedTool(binding);
        // The latch records whether the key's visual was enabled at the moment of the press, and
        // it stays in effect until release clears it.
        bool pressLatch = _renderer.CreateVisual(
            binding,
            _dispatcher.CurrentSnapshot,
            Volatile.Read(ref _interfaceCulture),
            displayedTool).IsEnabled;
        session.SetPressEffectLatch(keyIndex, pressLatch);
        if (binding.ActionId is "callavia.page.open" or "callavia.page.back")
        {
            session.SetReleaseBinding(keyIndex, binding);
            RenderSession(session);
            return;
        }
        RenderSession(session);
        // The command may use a different tool argument than the one drawn on the key, as resolved
        // from settings.
        StreamDeckKeyBinding commandBinding = ResolveCommandBinding(binding, displayedTool);
        await ExecuteBindingAsync(session, keyIndex, commandBinding, binding.Argument, cancellationToken).ConfigureAwait(false);
        if (IsRepeatableAction(binding.ActionId)) StartHold(session, keyIndex, binding);
    }

    /// <summary>
    /// Holds, acceleration and other pending release bindings are cleared first because the keys
    /// are about to change meaning. Back pops history. Open does nothing when FindPage cannot
    /// resolve the target. Entering draw while another tool is active only selects the Drawing tool
    /// and stays on the page; a second press, already drawing, navigates. Sibling pages replace the
    /// current one. Shapes selects its contextual tool first when it is not current.
    /// </summary>
    private async Task ExecuteReleaseBindingAsync(Session session, StreamDeckKeyBinding binding, CancellationToken cancellationToken)
    {
        session.CancelAllHolds();
        session.AdjustmentAcceleration.Reset();
        session.ClearReleaseBindings();
        if (binding.ActionId == "callavia.page.back")
        {
            session.NavigateBack();
            return;
        }
        if (binding.ActionId != "callavia.page.open") return;
        StreamDeckProfile profile = GetEffectiveProfile(out _);
        if (FindPage(profile, binding.TargetPageId) is null) return;

        if (string.Equals(binding.TargetPageId, "draw", StringComparison.Ordinal))
        {
            // The draw group selects its base tool on entry.
            bool wasDrawing = _dispatcher.CurrentSnapshot.CurrentTool == "Drawing";
            // Key index -1 keeps ExecuteBindingAsync from recording adjustment feedback. Passing
            // "Drawing" as the configured argument lets settings remember the executed tool.
            await ExecuteBindingAsync(session, -1, new StreamDeckKeyBinding
            {
                ActionId = "callavia.tool.select", Argument = "Drawing", Label = "DRAW"
            }, "Drawing", cancellationToken).ConfigureAwait(false);
            if (!wasDrawing) return;
        }

        if ((StreamDeckDevicePages.IsPageId(session.ActivePageId) &&
             StreamDeckDevicePages.IsPageId(binding.TargetPageId)) ||
            (StreamDeckDevicePages.IsScenePageId(session.ActivePageId) &&
             StreamDeckDevicePages.IsScenePageId(binding.TargetPageId)))
        {
            // Navigation between sibling pages replaces the current page
            // instead of pushing it, so BACK returns directly.
            session.ActivePageId = binding.TargetPageId;
            return;
        }
        if (binding.TargetPageId == "shapes"
            && _dispatcher.CurrentSnapshot.CurrentTool != StreamDeckSettings.ResolveShapeTool(_dispatcher.CurrentSnapshot))
        {
            // Entering the generic shape group selects its contextual base tool;
            // the child buttons then select rectangle, ellipse, or line directly.
            await ExecuteBindingAsync(session, -1, new StreamDeckKeyBinding
            {
                ActionId = "callavia.tool.select",
                Argument = StreamDeckSettings.ResolveShapeTool(_dispatcher.CurrentSnapshot),
                Label = "SHAPES"
            }, null, cancellationToken).ConfigureAwait(false);
            return;
        }
        session.NavigateTo(binding.TargetPageId);
    }

    /// <summary>
    /// Actions that keep firing while the key is held; StartHold is called only for these.
    /// </summary>
    private static bool IsRepeatableAction(string actionId) => actionId switch
    {
        "callavia.slide.previous" or "callavia.slide.next" or
        "callavia.drawing.thickness.change" or "callavia.teleprompter.scroll" or
        "callavia.teleprompter.speed.change" or "callavia.color.transparency.change" or
        "callavia.teleprompter.font-size.change" or "callavia.teleprompter.padding.change" or
        "callavia.teleprompter.background-opacity.change" or
        "callavia.selection.layer.move" => true,
        _ => false
    };

    /// <summary>
    /// The binding is first passed through the session's acceleration, which can adjust it based on
    /// page, key, time and whether this is a held repeat. After a successful command from a real
    /// key, feedback is recorded against the active page. When settings report that the executed
    /// tool changed what they remember, they are saved. Failures are logged except for the listed
    /// codes, and the keys are redrawn in every case.
    /// </summary>
    private async Task ExecuteBindingAsync(
        Session session,
        int keyIndex,
        StreamDeckKeyBinding binding,
        string? configuredToolArgument,
        CancellationToken cancellationToken,
        bool heldRepeat = false)
    {
        StudioCommandResult result = await _dispatcher.ExecuteAsync(
            session.AdjustmentAcceleration.Apply(
                session.ActivePageId, keyIndex, binding, Stopwatch.GetElapsedTime(0), heldRepeat),
            cancellationToken);
        if (result.Succeeded && keyIndex >= 0
            && FindPage(GetEffectiveProfile(out _), session.ActivePageId) is { } page)
        {
            session.AdjustmentFeedback.Record(
                page, keyIndex, binding, _dispatcher.CurrentSnapshot, Stopwatch.GetElapsedTime(0));
        }
        if (result.Succeeded && configuredToolArgument is not null && binding.Argument is not null
            && _appSettings.StreamDeck.RememberExecutedTool(configuredToolArgument, binding.Argument))
        {
            _appSettings.Save();
        }
        if (!result.Succeeded
            && result.Code is not ("command.disabled" or "undo.unavailable" or "redo.unavailable" or "slide.boundary" or
                "recording.busy" or "streaming.busy" or "streaming.unavailable"))
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn("StreamDeck",
                $"Команда {binding.ActionId} отклонена: {result.Code}");
        }
        RenderSession(session);
    }

    /// <summary>
    /// The hold task gets binding.Clone() and is not awaited; a refused TryStartHold means the key
    /// was already released or the session disposed.
    /// </summary>
    private void StartHold(Session session, int keyIndex, StreamDeckKeyBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (!session.TryStartHold(keyIndex, out CancellationToken cancellationToken)) return;
        _ = RunHoldAsync(session, keyIndex, binding.Clone(), cancellationToken);
    }

    /// <summary>
    /// Runs off the loop and only enqueues HoldRepeat items, so the commands still run on the loop.
    /// It waits HoldInitialDelay, then queues a repeat each HoldRepeatInterval, or every 100 ms for
    /// teleprompter scrolling, skipping a tick when one is still pending. Cancellation on release
    /// or session disposal ends it quietly.
    /// </summary>
    private async Task RunHoldAsync(Session session, int keyIndex, StreamDeckKeyBinding binding, CancellationToken cancellationToken)
    {
        try
        {
            var scrolling = binding.ActionId == "callavia.teleprompter.scroll";
            await Task.Delay(_options.HoldInitialDelay, cancellationToken).ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                if (session.TryQueueHoldRepeat(keyIndex))
                    _workItems.Writer.TryWrite(new WorkItem(WorkKind.HoldRepeat, session.Generation, keyIndex, true, binding));
                await Task.Delay(scrolling ? TimeSpan.FromMilliseconds(100) : _options.HoldRepeatInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// The checked cast throws when the brightness setting lies outside 0–255. A running ramp is
    /// advanced before being compared. With a zero transition duration the target is written
    /// directly. Otherwise a new ramp starts from the current value when nothing has been written
    /// yet, when the target changed, or when the device sits idle at another value. A new session
    /// writes 0 first and then ramps from 0 to the target.
    /// </summary>
    private void ConfigureAndRender(Session session, bool fullRedraw)
    {
        ArgumentNullException.ThrowIfNull(session);
        byte target = checked((byte)_appSettings.StreamDeck.Brightness);
        UpdateBrightness(session);
        if (_options.BrightnessTransitionDuration == TimeSpan.Zero)
        {
            WriteBrightness(session, target);
            session.BrightnessTransitionActive = false;
        }
        else if (session.CurrentBrightness is not { } current || target != session.BrightnessTarget ||
            (!session.BrightnessTransitionActive && target != current))
        {
            byte from = session.CurrentBrightness.GetValueOrDefault();
            if (session.CurrentBrightness is null) WriteBrightness(session, from);
            session.BrightnessFrom = from;
            session.BrightnessTarget = target;
            session.BrightnessStarted = Stopwatch.GetTimestamp();
            session.BrightnessTransitionActive = session.BrightnessFrom != target;
        }
        RenderSession(session, fullRedraw);
    }

    private void UpdateBrightness(Session session)
    {
        if (!session.BrightnessTransitionActive) return;
        // Linear interpolation, rounded, clamped to the ramp's end. For example, from 0 to 60 over
        // 300 ms, after 100 ms the progress is 0.333 and the value 20; at 300 ms it writes 60 and
        // ends the ramp.
        double progress = Math.Clamp(Stopwatch.GetElapsedTime(session.BrightnessStarted).TotalMilliseconds / _options.BrightnessTransitionDuration.TotalMilliseconds, 0, 1);
        byte next = (byte)Math.Round(session.BrightnessFrom + (session.BrightnessTarget - session.BrightnessFrom) * progress);
        if (next != session.CurrentBrightness) WriteBrightness(session, next);
        if (progress >= 1) session.BrightnessTransitionActive = false;
    }

    /// <summary>
    /// Every brightness write also counts as a keep-alive, which resets the timer TryKeepAlive
    /// checks.
    /// </summary>
    private static void WriteBrightness(Session session, byte value)
    {
        session.Device.SetBrightness(value);
        session.CurrentBrightness = value;
        session.MarkKeepAlive();
    }

    /// <summary>
    /// When nothing has been written within KeepAliveInterval, the current brightness is written
    /// again, or the setting when none is known. A failed write drops the session so the loop
    /// reconnects.
    /// </summary>
    private void TryKeepAlive(Session session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.TimeSinceKeepAlive < _options.KeepAliveInterval) return;
        try { WriteBrightness(session, session.CurrentBrightness ?? checked((byte)_appSettings.StreamDeck.Brightness)); }
        catch (Exception ex)
        {
            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex);
            DisconnectActiveSession(clearKeys: false, publishSearching: true);
        }
    }

    /// <summary>
    /// If the opened device has already become the active session, the whole session is
    /// disconnected so its handlers are detached; otherwise only the device is disposed.
    /// </summary>
    private void CleanupFailedOpen(IStreamDeckDevice? device)
    {
        if (device is not null && ReferenceEquals(_activeSession?.Device, device))
            DisconnectActiveSession(clearKeys: false, publishSearching: false);
        else device?.Dispose();
    }

    /// <summary>
    /// Advances the brightness ramp and reveal, then resolves each key's binding through the
    /// dynamic layout and builds its render state. A key is skipped when its state equals the last
    /// one drawn, and again when its new pixels equal the stored image; a full redraw bypasses both
    /// checks. Afterwards, InputReady follows the reveal. Connected is published once input is
    /// ready, and identical repeats are filtered out by TrySetStatus.
    /// </summary>
    private void RenderSession(Session session, bool fullRedraw = false)
    {
        ArgumentNullException.ThrowIfNull(session);
        UpdateBrightness(session);
        AdvanceStartup(session);
        StreamDeckProfile profile = GetEffectiveProfile(out StreamDeckProfileIssue? fallbackIssue);
        // Falls back to home when the active page cannot be resolved and throws if home is missing
        // too. ActivePageId is rewritten so later presses and feedback refer to the page actually
        // shown.
        StreamDeckPageProfile page = FindPage(profile, session.ActivePageId) ?? FindPage(profile, "home")
            ?? throw new InvalidOperationException("В профиле Stream Deck отсутствует Home.");
        if (!string.Equals(session.ActivePageId, page.Id, StringComparison.Ordinal))
            session.ActivePageId = page.Id;
        StudioControlSnapshot snapshot = _dispatcher.CurrentSnapshot;
        TimeSpan renderTime = Stopwatch.GetElapsedTime(0);
        session.AdjustmentFeedback.Trim(page.Id, renderTime);
        CultureInfo interfaceCulture = Volatile.Read(ref _interfaceCulture);
        for (int physicalIndex = 0; physicalIndex < page.Keys.Count; physicalIndex++)
        {
            StreamDeckKeyBinding binding = StreamDeckDynamicPageLayout.Resolve(page, physicalIndex, snapshot);
            // A key is hidden while its position in StartupOrder is past the current phase. For
            // example, with order [7, 2, …], phase 0 shows only key 7 and phase 1 shows keys 7 and
            // 2.
            bool hidden = session.StartupPhase < SupportedKeyCount &&
                         Array.IndexOf(session.StartupOrder, physicalIndex) > session.StartupPhase;
            // A running recording countdown takes the place of adjustment feedback on the record
            // toggle key.
            string? feedback = binding.ActionId == "callavia.output.record.toggle" && snapshot.RecordingCountdownSeconds > 0
                ? snapshot.RecordingCountdownSeconds.ToString(CultureInfo.InvariantCulture)
                : session.AdjustmentFeedback.GetValue(physicalIndex, page.Id, binding, snapshot, renderTime, interfaceCulture);
            string? paletteColor = ResolveDisplayedTool(binding);
            StreamDeckKeyVisual visual = _renderer.CreateVisual(binding, snapshot, interfaceCulture, paletteColor);
            var state = new KeyRenderState(
                visual, hidden, session.IsPressed(physicalIndex),
                session.IsPressEffectLatched(physicalIndex),
                binding.ActionId == "callavia.page.open" &&
                    binding.TargetPageId is "draw" or "shapes",
                StreamDeckKeyRenderer.IsPaletteColorAction(binding.ActionId),
                feedback);
            // The binding is still stored even when nothing is drawn, because a binding can change
            // without changing the key's look.
            if (!fullRedraw && session.LastRenderStates[physicalIndex] == state)
            {
                session.DisplayedBindings[physicalIndex] = binding;
                continue;
            }
            byte[] pixels = hidden ? session.BlankImage : _renderer.RenderVisual(
                visual, session.Device.Info.KeySize, state.Pressed, state.PressLatched,
                state.ColorTint, state.PaletteColor, state.Feedback);
            // Storing the state here lets the next render skip this key at the cheaper state
            // comparison.
            if (!fullRedraw && session.IsSameImage(physicalIndex, pixels))
            {
                session.DisplayedBindings[physicalIndex] = binding;
                session.LastRenderStates[physicalIndex] = state;
                continue;
            }
            session.Device.SetKeyBitmap(physicalIndex, pixels);
            if (session.StartupPhase == 0 && physicalIndex == session.StartupOrder[0]
                && session.StartupStarted == TimeSpan.Zero)
            {
                // Start the reveal clock only once the first key image has
                // actually been written to the device.
                session.StartupStarted = Stopwatch.GetElapsedTime(0);
                // The first phase deadline is one fifteenth of the reveal duration after the first
                // write; for example, a 1.5 s reveal gives 100 ms.
                session.StartupDeadline = session.StartupStarted + (_options.StartupRevealDuration / SupportedKeyCount);
            }
            session.DisplayedBindings[physicalIndex] = binding;
            session.RememberImage(physicalIndex, pixels);
            session.LastRenderStates[physicalIndex] = state;
        }
        session.InputReady = session.StartupPhase >= SupportedKeyCount;
        if (!session.InputReady) return;
        string detail = fallbackIssue is null
            ? $"{session.Device.Info.ModelName} управляется CallaVia."
            : $"{session.Device.Info.ModelName}: сохранённый профиль отклонён, используется безопасный профиль CallaVia.";
        PublishSessionStatus(session, StreamDeckConnectionState.Connected, detail);
    }

    /// <summary>
    /// Moves at most one phase per call, once the current deadline has passed, and then computes
    /// the next deadline as start plus duration × (phase + 1) / 15. With a 1.5 s reveal, phase 1
    /// ends at start + 200 ms and phase 14 at start + 1500 ms. Reaching 15 marks the service's
    /// startup as completed.
    /// </summary>
    private void AdvanceStartup(Session session)
    {
        if (session.StartupPhase >= SupportedKeyCount) return;
        if (session.StartupStarted == TimeSpan.Zero) return;
        TimeSpan now = Stopwatch.GetElapsedTime(0);
        if (session.StartupDeadline != TimeSpan.Zero && now >= session.StartupDeadline)
        {
            session.StartupPhase++;
            session.StartupDeadline = TimeSpan.Zero;
        }
        if (session.StartupPhase >= SupportedKeyCount)
        {
            _startupCompleted = true;
            return;
        }
        if (session.StartupDeadline == TimeSpan.Zero)
            session.StartupDeadline = session.StartupStarted + _options.StartupRevealDuration *
                ((session.StartupPhase + 1) / (double)SupportedKeyCount);
    }

    /// <summary>
    /// Clears InputReady first so presses during shutdown are suppressed. It then blanks keys in a
    /// fresh random order, pacing key i to finish at (i + 1)/15 of ShutdownHideDuration. Delays are
    /// measured from the sweep's start, so slow writes do not add up. It stops early if the device
    /// disconnects and finishes by setting brightness to 0. Errors are logged.
    /// </summary>
    private async Task HideKeysAsync(Session session)
    {
        session.InputReady = false;
        if (!session.Device.IsConnected) return;
        try
        {
            Random.Shared.Shuffle(session.StartupOrder);
            long started = Stopwatch.GetTimestamp();
            for (int i = 0; i < SupportedKeyCount && session.Device.IsConnected; i++)
            {
                session.Device.SetKeyBitmap(session.StartupOrder[i], session.BlankImage);
                TimeSpan delay = (_options.ShutdownHideDuration * ((i + 1) / (double)SupportedKeyCount)) - Stopwatch.GetElapsedTime(started);
                if (delay > TimeSpan.Zero) await Task.Delay(delay).ConfigureAwait(false);
            }
            if (session.Device.IsConnected) session.Device.SetBrightness(0);
        }
        catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex); }
    }

    /// <summary>
    /// Validation runs only when settings hold a different Profile instance than last time, or
    /// after Refresh cleared the cached source. It checks current.Clone() and serves that clone
    /// when it passes; on any issue it serves the factory fallback and reports the first issue. The
    /// result is cached until the next change.
    /// </summary>
    private StreamDeckProfile GetEffectiveProfile(out StreamDeckProfileIssue? fallbackIssue)
    {
        StreamDeckProfile current = _appSettings.StreamDeck.Profile;
        if (!ReferenceEquals(current, _validatedProfileSource))
        {
            StreamDeckProfile copy = current.Clone();
            IReadOnlyList<StreamDeckProfileIssue> issues = StreamDeckProfileValidator.Validate(copy);
            _profileIssue = issues.Count == 0 ? null : issues[0];
            _validatedProfile = _profileIssue is null ? copy : _fallbackProfile;
            _validatedProfileSource = current;
        }
        fallbackIssue = _profileIssue;
        return _validatedProfile;
    }

    private StreamDeckPageProfile? FindPage(StreamDeckProfile profile, string pageId)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Looks for an exact ordinal id match first. Otherwise it asks
        // StreamDeckDevicePages.Resolve with the profile's "scene" page and the current snapshot,
        // so ids absent from Pages may still resolve through it. It returns null when neither
        // applies, including when Pages is null.
        StreamDeckPageProfile? page = profile.Pages?.FirstOrDefault(page => string.Equals(page.Id, pageId, StringComparison.Ordinal));
        return page is not null ? page : profile.Pages?.FirstOrDefault(page => page.Id == "scene") is { } scene
            ? StreamDeckDevicePages.Resolve(scene, pageId, _dispatcher.CurrentSnapshot)
            : null;
    }

    private StreamDeckKeyBinding? GetBinding(Session session, int keyIndex)
    {
        // Returns null for out-of-range keys and for keys not yet drawn in this session.
        return keyIndex >= 0 && keyIndex < session.DisplayedBindings.Length
            ? session.DisplayedBindings[keyIndex]
            : null;
    }

    private string? ResolveDisplayedTool(StreamDeckKeyBinding binding)
    {
        // Only tool-select bindings with an argument have a displayed tool, which settings resolve
        // from that argument.
        return binding.ActionId == "callavia.tool.select" && binding.Argument is not null
            ? _appSettings.StreamDeck.ResolveDisplayedTool(binding.Argument)
            : null;
    }

    private StreamDeckKeyBinding ResolveCommandBinding(StreamDeckKeyBinding binding, string? displayedTool)
    {
        // The navigation and eraser pair arguments are passed through unchanged. Other tool
        // selections run on binding.Clone(), with its argument resolved by settings against the
        // current tool, so the profile's binding is left as it was.
        if (binding.ActionId != "callavia.tool.select" || binding.Argument is "NavigationPair" or "EraserPair")
            return binding;

        StreamDeckKeyBinding executable = binding.Clone();
        executable.Argument = _appSettings.StreamDeck.ResolveCommandTool(binding.Argument, _dispatcher.CurrentSnapshot.CurrentTool);
        return executable;
    }

    private void DisconnectActiveSession(bool clearKeys, bool publishSearching)
    {
        Session? session = _activeSession;
        if (session is null) return;
        // The field is cleared before disposal, so a nested disconnect returns at once. Keys still
        // pressed are marked as awaiting release, so after reconnecting they must be released
        // before they act.
        _activeSession = null;
        for (int i = 0; i < session.Device.Info.KeyCount; i++)
            if (session.IsPressed(i)) _keysRequiringRelease.Add(i);
        session.Dispose(clearKeys);
        if (publishSearching)
            PublishStatus(new StreamDeckStatus(StreamDeckConnectionState.Searching, "Связь со Stream Deck потеряна. Переподключение…", session.Device.Info, session.Device.SerialNumber, session.Device.FirmwareVersion, "home", session.Generation));
    }

    /// <summary>
    /// Raised from the dispatcher on whatever thread it uses; only the 0→1 transition of
    /// _renderQueued enqueues, so a burst of snapshots yields one render.
    /// </summary>
    private void OnSnapshotChanged(object? sender, StudioControlSnapshot snapshot)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            _workItems.Writer.TryWrite(new WorkItem(WorkKind.Render));
    }

    private void OnCultureChanged()
    {
        // The new culture is stored before the refresh is requested, so the refresh renders with
        // it.
        Volatile.Write(ref _interfaceCulture, CultureInfo.CurrentUICulture);
        RequestRefresh();
    }

    /// <summary>
    /// Doubles the delay but never above MaximumRetryDelay; for example, 16 s with a 30 s cap gives
    /// 30 s.
    /// </summary>
    private TimeSpan NextRetryDelay(TimeSpan current)
        => TimeSpan.FromMilliseconds(Math.Min(current.TotalMilliseconds * 2, _options.MaximumRetryDelay.TotalMilliseconds));

    /// <summary>
    /// A Render or Refresh item dropped without processing must reset its flag, or later requests
    /// of that kind would never enqueue again.
    /// </summary>
    private void DiscardWakeup(WorkItem? workItem)
    {
        if (workItem is { Kind: WorkKind.Render }) Interlocked.Exchange(ref _renderQueued, 0);
        if (workItem is { Kind: WorkKind.Refresh }) Interlocked.Exchange(ref _refreshQueued, 0);
    }

    /// <summary>
    /// Returns an item already in the channel without waiting. Otherwise it races WaitToReadAsync
    /// against the timeout on a linked token and cancels the loser. A timeout returns null.
    /// Awaiting the delay rethrows if the outer token was cancelled, so shutdown reaches RunAsync.
    /// A completed channel, or a cancellation caused only by the local token, also yields null.
    /// </summary>
    private async Task<WorkItem?> WaitForWorkOrTimeoutAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_workItems.Reader.TryRead(out WorkItem workItem)) return workItem;
        using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task<bool> waitTask = _workItems.Reader.WaitToReadAsync(waitCancellation.Token).AsTask();
        Task delayTask = Task.Delay(timeout, waitCancellation.Token);
        Task completed = await Task.WhenAny(waitTask, delayTask).ConfigureAwait(false);
        waitCancellation.Cancel();
        if (ReferenceEquals(completed, delayTask))
        {
            await delayTask.ConfigureAwait(false);
            return null;
        }
        try
        {
            return await waitTask.ConfigureAwait(false) && _workItems.Reader.TryRead(out workItem) ? workItem : null;
        }
        catch (OperationCanceledException) when (waitCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private void PublishSessionStatus(Session session, StreamDeckConnectionState state, string message)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Fills in the device details, active page and generation, so page changes alone produce a
        // new, non-equal status.
        PublishStatus(new StreamDeckStatus(state, message, session.Device.Info, session.Device.SerialNumber, session.Device.FirmwareVersion, session.ActivePageId, session.Generation));
    }

    /// <summary>
    /// Under _statusLock, the status is dropped after disposal, after the terminal status, or when
    /// it equals the current one. Otherwise it is stored and queued. The drainer is started outside
    /// the lock and only when none is running.
    /// </summary>
    private void PublishStatus(StreamDeckStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        bool startDrainer;
        using (_statusLock.EnterScope())
        {
            if (Volatile.Read(ref _disposed) != 0 || _terminalStatusPublished || !TrySetStatus(status)) return;
            startDrainer = EnqueueStatusNotification(status);
        }
        if (startDrainer) StartStatusNotificationDrainer();
    }

    /// <summary>
    /// Unlike PublishStatus, this ignores _disposed, which DisposeAsync has already set. It marks
    /// the terminal state even when the status equals the current one, so nothing is published
    /// afterwards.
    /// </summary>
    private void PublishTerminalStatus(StreamDeckStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        bool startDrainer;
        using (_statusLock.EnterScope())
        {
            if (_terminalStatusPublished) return;
            _terminalStatusPublished = true;
            if (!TrySetStatus(status)) return;
            startDrainer = EnqueueStatusNotification(status);
        }
        if (startDrainer) StartStatusNotificationDrainer();
    }

    /// <summary>
    /// An equal status is neither stored nor delivered, which keeps repeated Connected renders from
    /// flooding subscribers.
    /// </summary>
    private bool TrySetStatus(StreamDeckStatus status)
    {
        if (Equals(_status, status)) return false;
        Volatile.Write(ref _status, status);
        return true;
    }

    /// <summary>
    /// Returns true only for the enqueue that finds no drainer running; that caller starts one.
    /// </summary>
    private bool EnqueueStatusNotification(StreamDeckStatus status)
    {
        _statusNotifications.Enqueue(status);
        if (_drainingStatusNotifications) return false;
        _drainingStatusNotifications = true;
        return true;
    }

    // A synchronous StatusChanged handler must not be able to prevent HID
    // input processing or shutdown. One serialized drainer preserves event
    // order without publishing while _statusLock is held.
    private void StartStatusNotificationDrainer() => _ = Task.Run(DrainStatusNotifications);

    /// <summary>
    /// Each status is dequeued under the lock and delivered outside it. The running flag is cleared
    /// under the same lock that enqueuing uses, so a concurrent publish either sees a running
    /// drainer that will pick up its item or starts a new one.
    /// </summary>
    private void DrainStatusNotifications()
    {
        while (true)
        {
            StreamDeckStatus status;
            using (_statusLock.EnterScope())
            {
                if (!_statusNotifications.TryDequeue(out status!))
                {
                    _drainingStatusNotifications = false;
                    return;
                }
            }
            NotifyStatusChanged(status);
        }
    }

    private void NotifyStatusChanged(StreamDeckStatus status)
    {
        // Each subscriber is invoked on its own, and its exceptions are logged, so one failing
        // handler does not stop delivery to the others.
        EventHandler<StreamDeckStatus>? handlers = Volatile.Read(ref _statusChanged);
        if (handlers is null) return;
        foreach (EventHandler<StreamDeckStatus> handler in handlers.GetInvocationList())
        {
            try { handler(this, status); }
            catch (Exception ex) { Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck", ex); }
        }
    }

    /// <summary>
    /// Retries until the compare-exchange installs the combined delegate over the same value it was
    /// built from.
    /// </summary>
    private void AddStatusHandler(EventHandler<StreamDeckStatus>? handler)
    {
        EventHandler<StreamDeckStatus>? original, combined;
        do
        {
            original = Volatile.Read(ref _statusChanged);
            combined = (EventHandler<StreamDeckStatus>?)Delegate.Combine(original, handler);
        }
        while (ReferenceEquals(Interlocked.CompareExchange(ref _statusChanged, combined, original), original) is false);
    }

    /// <summary>
    /// Same retry loop as AddStatusHandler, using Delegate.Remove.
    /// </summary>
    private void RemoveStatusHandler(EventHandler<StreamDeckStatus>? handler)
    {
        EventHandler<StreamDeckStatus>? original, removed;
        do
        {
            original = Volatile.Read(ref _statusChanged);
            removed = (EventHandler<StreamDeckStatus>?)Delegate.Remove(original, handler);
        }
        while (ReferenceEquals(Interlocked.CompareExchange(ref _statusChanged, removed, original), original) is false);
    }

    /// <summary>
    /// Runs when a loop that outlived DisposeAsync finally ends: a fault is logged, and then the
    /// retained resources are released.
    /// </summary>
    private void OnSupervisorCompletedAfterDispose(Task runTask)
    {
        if (runTask.IsFaulted)
            Engine.Diagnostics.DiagnosticsLogger.Error("StreamDeck",
                (Exception?)runTask.Exception ?? new InvalidOperationException("Stream Deck supervisor faulted without an exception."));
        CompleteCleanup();
    }

    private void CompleteCleanup()
    {
        // The Interlocked flag makes the release happen once, whether DisposeAsync or the late
        // continuation reaches it first.
        if (Interlocked.Exchange(ref _cleanupCompleted, 1) != 0) return;
        _renderer.Dispose();
        _lifetime.Dispose();
    }
}
