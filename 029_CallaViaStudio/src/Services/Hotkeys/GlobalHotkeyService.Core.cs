/*
 * Keeps system-wide hotkeys registered with a backend to match the key bindings whose scope is
 * Global, and keeps a status for each such binding. Attach ties the service to an owner window: it
 * hands the backend the Receive and RefreshContext callbacks, subscribes to binding changes and
 * builds a GlobalHotkeyWindowScope. That scope watches the owner and the windows it owns. Refresh
 * recomputes the wanted set, releases entries no longer wanted, registers new ones under fresh ids
 * and raises StatusChanged. Registration is suspended while capture, the backend, the window scope
 * or the caller's predicate blocks input. A received hotkey is checked, dispatched and checked
 * again against a revision counter before its action runs.
 */
namespace CallaVia.Studio.Services.Hotkeys;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using global::CallaVia.Studio.Controls;
using global::CallaVia.Studio.Engine.Diagnostics;
using global::CallaVia.Studio.Models;
using KeyBindingInputType = global::CallaVia.Studio.Models.InputType;

public sealed class GlobalHotkeyService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Matches entries to bindings across refreshes and keys the status map, so a change to the
    /// action, key or modifiers counts as a different binding.
    /// </summary>
    private readonly record struct BindingId(
        KeyBindingAction Action,
        Key Key,
        KeyModifiers Modifiers);

    /// <summary>
    /// One id held with the backend. Active is cleared once the entry is no longer wanted. The
    /// entry then stays in _entries only until Unregister succeeds, with the last failing code in
    /// CleanupError.
    /// </summary>
    private sealed class Entry(
        BindingId binding,
        int id,
        uint modifiers,
        uint virtualKey)
    {
        internal BindingId Binding { get; } = binding;

        internal int Id { get; } = id;

        internal uint Modifiers { get; } = modifiers;

        internal uint VirtualKey { get; } = virtualKey;

        internal bool Active { get; set; } = true;

        internal int CleanupError { get; set; }
    }

    private readonly IKeyBindingService _bindings;
    private readonly IGlobalHotkeyBackend _backend;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// An id stays taken here until the backend confirms its release, so id allocation skips it.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = [];
    /// <summary>
    /// Cleared and rebuilt by every Refresh. GetRegistration falls back to NotRegistered or
    /// Unsupported for bindings not in it.
    /// </summary>
    private readonly Dictionary<BindingId, GlobalHotkeyRegistration> _statuses = [];
    private int _nextId = 0x1000;
    private GlobalHotkeyWindowScope? _windowScope;
    private Predicate<KeyBindingAction>? _canExecute;
    private Func<bool>? _blocked;
    private bool _attached;
    private bool _captureActive;
    private bool _suspended;
    private bool _disposed;
    /// <summary>
    /// Set to 1 while a refresh posted by OnBindingsChanged is waiting, so a burst of changes posts
    /// only one.
    /// </summary>
    private int _refreshPending;
    /// <summary>
    /// Bumped by Refresh, Detach and every binding change. Receive captures it so that a hotkey
    /// queued before any of these is dropped.
    /// </summary>
    private long _revision;

    public event EventHandler? StatusChanged;

    public bool IsSupported => _backend.IsSupported;

    /// <summary>
    /// Inactive entries are still in _entries only because Unregister failed, so each one is
    /// reported with its error code.
    /// </summary>
    public IReadOnlyList<GlobalHotkeyCleanupFailure> GetCleanupFailures()
    {
        Dispatcher.UIThread.VerifyAccess();
        return _entries.Values
            .Where(entry => !entry.Active)
            .Select(entry => new GlobalHotkeyCleanupFailure(
                entry.Binding.Action,
                entry.Binding.Key,
                entry.Binding.Modifiers,
                entry.CleanupError))
            .ToArray();
    }

    /// <summary>
    /// Uses the Windows backend and posts dispatched work to the UI thread. The internal
    /// constructor lets tests supply both.
    /// </summary>
    public GlobalHotkeyService(IKeyBindingService bindings)
        : this(
            bindings,
            new WindowsGlobalHotkeyBackend(),
            action => Dispatcher.UIThread.Post(action))
    {
    }

    internal GlobalHotkeyService(
        IKeyBindingService bindings,
        IGlobalHotkeyBackend backend,
        Action<Action> dispatch)
    {
        _bindings = bindings;
        _backend = backend;
        _dispatch = dispatch;
    }

    public GlobalHotkeyRegistration GetRegistration(
        KeyBindingAction action, Key key, KeyModifiers modifiers)
    {
        Dispatcher.UIThread.VerifyAccess();
        return _statuses.GetValueOrDefault(
            new BindingId(action, key, modifiers),
            new GlobalHotkeyRegistration(
                IsSupported ? GlobalHotkeyStatus.NotRegistered : GlobalHotkeyStatus.Unsupported));
    }

    public void Attach(
        Window owner,
        Predicate<KeyBindingAction> canExecute,
        Func<bool>? blocked = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_attached)
        {
            throw new InvalidOperationException("Global hotkeys already have an owner.");
        }

        // Retries releasing entries left by an earlier Detach. If any still fail, Attach throws
        // rather than reuse ids the backend may still hold.
        ReleaseEntries();
        if (_entries.Count != 0)
        {
            throw new InvalidOperationException("Previous hotkey cleanup has not completed.");
        }

        // The rest of the setup runs even when unsupported, so statuses still report Unsupported
        // through Refresh.
        if (IsSupported)
        {
            _backend.Attach(owner, Receive, RefreshContext);
        }

        _canExecute = canExecute;
        _blocked = blocked;
        _attached = true;
        _bindings.BindingsChanged += OnBindingsChanged;
        // Closing the owner window calls Detach through this scope.
        _windowScope = new GlobalHotkeyWindowScope(
            owner, RefreshContext, Detach);
        Refresh();
    }

    /// <summary>
    /// The disposed check comes before VerifyAccess, so after disposal this returns quietly on any
    /// thread.
    /// </summary>
    public void SetCaptureActive(bool active)
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }
        Dispatcher.UIThread.VerifyAccess();
        if (_captureActive == active)
        {
            return;
        }
        _captureActive = active;
        RefreshContext();
    }

    /// <summary>
    /// Every evaluation invokes the caller's predicate and queries the backend and the window scope
    /// again.
    /// </summary>
    private bool IsBlocked =>
        _captureActive ||
        _backend.IsInputBlocked ||
        (_windowScope?.IsBlocked ?? false) ||
        (_blocked?.Invoke() ?? false);

    /// <summary>
    /// Refreshes only when the blocked state differs from the one the last Refresh stored in
    /// _suspended. The frequent focus and pointer events cost one IsBlocked check when nothing
    /// flipped.
    /// </summary>
    private void RefreshContext()
    {
        if (_attached && _suspended != IsBlocked)
        {
            Refresh();
        }
    }

    private void OnBindingsChanged(object? sender, EventArgs e)
    {
        Interlocked.Increment(ref _revision);
        // Only the call that changes the flag from 0 to 1 posts a refresh. Later calls just bump
        // the revision.
        if (Interlocked.Exchange(ref _refreshPending, 1) != 0)
        {
            return;
        }

        _dispatch(() =>
        {
            // The flag is cleared before refreshing, so a change made during Refresh posts another
            // refresh.
            Interlocked.Exchange(ref _refreshPending, 0);
            if (_attached && !_disposed)
            {
                Refresh();
            }
        });
    }

    public void Refresh()
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        Interlocked.Increment(ref _revision);
        // Snapshot of the blocked state. RefreshContext compares against it to decide when to
        // refresh next.
        _suspended = IsBlocked;
        _statuses.Clear();
        // Bindings that pass every check below, with their native modifiers and key. Only these
        // are kept registered.
        var desired = new Dictionary<BindingId, (uint Modifiers, uint VirtualKey)>();
        foreach (var binding in _bindings.GetAllBindings()
            .Where(binding => binding.Scope == KeyBindingScope.Global))
        {
            var id = new BindingId(
                binding.Action,
                binding.Key,
                binding.Modifiers);
            GlobalHotkeyStatus status;
            // The checks run in order, so the first that applies wins. For example, a disabled
            // binding whose key cannot be mapped reports Disabled, not Unsupported.
            if (!binding.IsEnabled)
            {
                status = GlobalHotkeyStatus.Disabled;
            }
            else if (!IsSupported
                || binding.InputType != KeyBindingInputType.Keyboard
                || !Win32HotkeyMapper.TryMap(
                    binding.Key, binding.Modifiers, out _, out _))
            {
                status = GlobalHotkeyStatus.Unsupported;
            }
            else if (_bindings.HasConflict(
                binding.Key, binding.Modifiers, binding.Action))
            {
                status = GlobalHotkeyStatus.Conflict;
            }
            else if (!_attached)
            {
                status = GlobalHotkeyStatus.NotRegistered;
            }
            else if (_suspended)
            {
                status = GlobalHotkeyStatus.Suspended;
            }
            else
            {
                Win32HotkeyMapper.TryMap(
                    binding.Key, binding.Modifiers,
                    out var key, out var nativeModifiers);
                // When two Global bindings share action, key and modifiers, the first one is kept.
                desired.TryAdd(id, (nativeModifiers, key));
                // A provisional status that the registration loop below replaces.
                status = GlobalHotkeyStatus.NotRegistered;
            }

            _statuses[id] = new GlobalHotkeyRegistration(status);
        }

        // Copied to an array because TryRelease removes entries. Entries left inactive by an
        // earlier failed release are retried on every refresh.
        foreach (var entry in _entries.Values.ToArray())
        {
            if (!entry.Active || !desired.ContainsKey(entry.Binding))
            {
                entry.Active = false;
                TryRelease(entry);
            }
        }

        foreach (var (binding, desiredValue) in desired)
        {
            var existing = _entries.Values.FirstOrDefault(entry =>
                entry.Binding == binding);
            if (existing is not null)
            {
                // A matching inactive entry is one whose release failed. Its binding reports
                // Failed with that code and is not registered again under a new id.
                _statuses[binding] = existing.Active
                    ? new GlobalHotkeyRegistration(
                        GlobalHotkeyStatus.Registered)
                    : new GlobalHotkeyRegistration(
                        GlobalHotkeyStatus.Failed,
                        existing.CleanupError);
                continue;
            }

            // Ids run from 0x1000 up to 0xBFFF. The search starts after the last id handed out and
            // wraps, skipping ids still held in _entries, so every new binding reports Failed only
            // while the whole range is held.
            var id = -1;
            for (var i = 0; i < 0xB000; i++)
            {
                // With _nextId at 0x1005, i = 0 gives 0x1005. After 0xBFFF was handed out, _nextId
                // is 0xC000, and i = 0 gives 0x1000 + 0xB000 % 0xB000 = 0x1000.
                var candidate = 0x1000 + (_nextId - 0x1000 + i) % 0xB000;
                if (!_entries.ContainsKey(candidate))
                {
                    id = candidate;
                    break;
                }
            }
            if (id < 0)
            {
                _statuses[binding] = new GlobalHotkeyRegistration(
                    GlobalHotkeyStatus.Failed);
                continue;
            }
            _nextId = id + 1;
            var result = _backend.Register(
                id, desiredValue.Modifiers, desiredValue.VirtualKey);
            if (result.Success)
            {
                _entries.Add(id, new Entry(
                    binding, id, desiredValue.Modifiers,
                    desiredValue.VirtualKey));
                _statuses[binding] = new GlobalHotkeyRegistration(
                    GlobalHotkeyStatus.Registered);
            }
            else
            {
                // Backend error 1409 is reported as Conflict and any other error as Failed. No
                // entry is added, so the next Refresh tries again with a new id.
                _statuses[binding] = new GlobalHotkeyRegistration(
                    result.Error == 1409
                        ? GlobalHotkeyStatus.Conflict
                        : GlobalHotkeyStatus.Failed,
                    result.Error);
                DiagnosticsLogger.Warn(
                    "GlobalHotkey",
                    $"Register failed: action={binding.Action}, id={id}, error={result.Error}");
            }
        }

        // Runs last so failed releases override any status set above, including Disabled or
        // Unsupported for the same binding.
        foreach (var failure in _entries.Values.Where(entry => !entry.Active))
        {
            _statuses[failure.Binding] = new GlobalHotkeyRegistration(
                GlobalHotkeyStatus.Failed, failure.CleanupError);
        }

        // Raised on every Refresh, even when no status changed.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false only for an id this service does not hold. A known id returns true even when
    /// the press is ignored. The four low modifier bits and the virtual key must match what was
    /// registered.
    /// </summary>
    private bool Receive(
        int id, uint modifiers, uint virtualKey)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!_entries.TryGetValue(id, out var entry))
        {
            return false;
        }
        if (!entry.Active ||
            !_attached ||
            IsBlocked ||
            (entry.Modifiers & 15u) != (modifiers & 15u) ||
            entry.VirtualKey != virtualKey ||
            !(_canExecute?.Invoke(entry.Binding.Action) ?? false))
        {
            return true;
        }

        // The posted action runs only if no refresh, detach or binding change bumped the revision
        // in between. The same entry instance must also still be active and input not blocked.
        var revision = Volatile.Read(ref _revision);
        _dispatch(() =>
        {
            if (_disposed ||
                !_attached ||
                revision != Volatile.Read(ref _revision) ||
                IsBlocked ||
                !_entries.TryGetValue(id, out var current) ||
                current != entry ||
                !entry.Active)
            {
                return;
            }

            // The action runs through the binding service in Global scope, which receives the same
            // _canExecute predicate.
            _bindings.HandleKeyPress(
                entry.Binding.Key,
                entry.Binding.Modifiers,
                _canExecute,
                KeyBindingScope.Global);
        });
        return true;
    }

    /// <summary>
    /// On success the id is freed. On failure the entry stays, already marked inactive by the
    /// caller, and keeps the error. It then appears in GetCleanupFailures and makes Attach throw.
    /// </summary>
    private void TryRelease(Entry entry)
    {
        var result = _backend.Unregister(entry.Id);
        if (result.Success)
        {
            _entries.Remove(entry.Id);
            return;
        }

        entry.CleanupError = result.Error;
        DiagnosticsLogger.Warn(
            "GlobalHotkey",
            $"Unregister failed: id={entry.Id}, error={result.Error}");
    }

    private void ReleaseEntries()
    {
        foreach (var entry in _entries.Values.ToArray())
        {
            entry.Active = false;
            TryRelease(entry);
        }
    }

    /// <summary>
    /// Also runs when not attached, for example from Dispose. Clearing _attached first makes queued
    /// refreshes and received hotkeys ignore the service. The final Refresh leaves statuses showing
    /// NotRegistered or Failed.
    /// </summary>
    public void Detach()
    {
        Dispatcher.UIThread.VerifyAccess();
        Interlocked.Increment(ref _revision);
        _attached = false;
        _bindings.BindingsChanged -= OnBindingsChanged;
        _windowScope?.Dispose();
        _windowScope = null;
        ReleaseEntries();
        _backend.Detach();
        _canExecute = null;
        _blocked = null;
        if (!_disposed)
        {
            Refresh();
        }
    }

    public void Dispose()
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }
        Dispatcher.UIThread.VerifyAccess();
        // Detach runs while _disposed is still false, so its final Refresh still happens. Setting
        // the flag afterwards turns later Dispose calls into no-ops.
        Detach();
        Volatile.Write(ref _disposed, true);
    }

    public async ValueTask DisposeAsync()
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            Dispose();
            return;
        }
        // Off the UI thread, disposal is marshalled to it and awaited.
        await Dispatcher.UIThread.InvokeAsync(Dispose);
    }
}

/// <summary>
/// Reports changes that may affect whether hotkeys should be blocked, and the closing of the owner.
/// Owned windows are tracked recursively.
/// </summary>
internal sealed class GlobalHotkeyWindowScope : IDisposable
{
    private readonly Window _owner;
    private readonly Action _changed;
    private readonly Action _closed;
    private readonly HashSet<Window> _windows = [];
    /// <summary>
    /// Keeps each hook delegate so the same instance can be removed in Untrack.
    /// </summary>
    private readonly Dictionary<Window, Win32Properties.CustomWndProcHookCallback>
        _nativeHooks = [];
    private readonly IDisposable[] _handlers;

    internal GlobalHotkeyWindowScope(
        Window owner,
        Action changed,
        Action closed)
    {
        _owner = owner;
        _changed = changed;
        _closed = closed;
        Track(owner);
        // These class handlers fire for every window and top level in the app. Opened windows are
        // tracked whatever their owner, and IsBlocked filters by the owner chain at query time.
        _handlers =
        [
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
            {
                Track(window);
                _changed();
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble),
            Window.WindowClosedEvent.AddClassHandler<Window>((window, _) =>
            {
                if (window == _owner)
                {
                    _closed();
                }
                else if (_windows.Remove(window))
                {
                    Untrack(window);
                    _changed();
                }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble),
            InputElement.GotFocusEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true),
            InputElement.LostFocusEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true),
            InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true),
            InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true),
            InputElement.KeyUpEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true),
            SceneCanvas.InputContextChangedEvent.AddClassHandler<TopLevel>(
                (_, _) => _changed(),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: true)
        ];
    }

    /// <summary>
    /// Blocks when any visible window in the owner's chain is a dialog or is blocked by the backend
    /// check. It also blocks when such a window is active with text entry focused.
    /// </summary>
    internal bool IsBlocked => _windows.Any(window =>
        BelongsToOwner(window) &&
        window.IsVisible &&
        (window.IsDialog ||
         WindowsGlobalHotkeyBackend.IsWindowInputBlocked(window) ||
         (window.IsActive &&
          KeyboardShortcutInputGuard.IsTextEntry(
              window.FocusManager?.GetFocusedElement()))));

    private bool BelongsToOwner(Window window)
    {
        // Walks up the owner chain, starting with the window itself.
        for (WindowBase? candidate = window; candidate is not null;
            candidate = candidate.Owner)
        {
            if (candidate == _owner)
            {
                return true;
            }
        }
        return false;
    }

    private void Track(Window window)
    {
        // A window already tracked returns here, which also stops repeated recursion through owned
        // windows.
        if (!_windows.Add(window))
        {
            return;
        }
        window.PropertyChanged += OnWindowPropertyChanged;
        if (OperatingSystem.IsWindows())
        {
            Win32Properties.CustomWndProcHookCallback callback = (nint hwnd, uint message, nint wParam,
                nint lParam, ref bool handled) =>
            {
                // Only this message triggers a change. Exceptions are logged rather than allowed
                // out of the window procedure.
                if (message == 0x000A)
                {
                    try
                    {
                        _changed();
                    }
                    catch (Exception ex)
                    {
                        global::CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error(
                            nameof(GlobalHotkeyWindowScope), ex);
                    }
                }
                // Returns zero and leaves handled unchanged, so the message is processed as usual.
                return nint.Zero;
            };
            Win32Properties.AddWndProcHookCallback(window, callback);
            _nativeHooks.Add(window, callback);
        }
        foreach (var owned in window.OwnedWindows.OfType<Window>())
        {
            Track(owned);
        }
    }

    private void OnWindowPropertyChanged(
        object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.IsActiveProperty ||
            e.Property == WindowBase.OwnerProperty ||
            e.Property == Visual.IsVisibleProperty)
        {
            _changed();
        }
    }

    private void Untrack(Window window)
    {
        window.PropertyChanged -= OnWindowPropertyChanged;
        if (_nativeHooks.Remove(window, out var callback))
        {
            Win32Properties.RemoveWndProcHookCallback(window, callback);
        }
    }

    /// <summary>
    /// Removes the app-wide class handlers first, then the per-window handlers and hooks.
    /// </summary>
    public void Dispose()
    {
        foreach (var handler in _handlers)
        {
            handler.Dispose();
        }
        foreach (var window in _windows)
        {
            Untrack(window);
        }
        _windows.Clear();
    }
}
