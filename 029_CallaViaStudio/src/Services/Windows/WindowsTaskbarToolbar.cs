/*
 * Keeps a three-button Windows taskbar thumbnail toolbar in step with app state. A
 * window-procedure hook watches for the registered button-created message, enable and DPI changes,
 * and button clicks. Clicks are posted to the UI thread, checked with CanExecute, executed, and
 * followed by a refresh. Refresh coalesces requests through _pending so at most one Publish is
 * queued, and Publish rebuilds the icons, labels and enabled flags through the native wrapper.
 * Dispose runs when the window closes and detaches the hook and the events subscribed here.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services.Windows;

internal sealed class WindowsTaskbarToolbar : IDisposable
{
    private readonly Window _window;
    private readonly Func<TaskbarToolbarState> _getState;
    private readonly Action<TaskbarToolbarAction> _execute;
    private readonly Win32Properties.CustomWndProcHookCallback _hook;
    private readonly uint _createdMessage;
    private TaskbarToolbarNative? _native;
    private IntPtr _handle;
    private bool _ready;
    private bool _added;
    private bool _recreate;
    private int _pending;
    private int _disposed;

    internal WindowsTaskbarToolbar(Window window, Func<TaskbarToolbarState> getState, Action<TaskbarToolbarAction> execute)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();

        _window = window;
        _getState = getState;
        _execute = execute;
        // A zero result means registration failed, so the last P/Invoke error is thrown.
        _createdMessage = TaskbarToolbarNative.RegisterWindowMessageW("TaskbarButtonCreated");
        if (_createdMessage == 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());

        // Stored in a field so the same delegate instance can be removed in Dispose.
        _hook = OnWindowMessage;
        Win32Properties.AddWndProcHookCallback(_window, _hook);
        _window.Closed += OnClosed;
        _window.PropertyChanged += OnWindowPropertyChanged;
        LocalizationManager.Instance.CultureChanged += Refresh;
    }

    internal void Refresh()
    {
        // Exchange returns the previous flag, so a call while a Publish is already queued is
        // absorbed.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _pending, 1) != 0)
            return;
        Dispatcher.UIThread.Post(Publish);
    }

    private nint OnWindowMessage(nint handle, uint message, nint wParam, nint lParam, ref bool handled)
    {
        const uint WmEnable = 0x000A;
        const uint WmDpiChanged = 0x02E0;

        if (Volatile.Read(ref _disposed) != 0)
            return 0;

        if (message == _createdMessage)
        {
            // The taskbar button was created or recreated, so the handle is stored and the native
            // wrapper is rebuilt so buttons are added again.
            _handle = handle;
            _ready = true;
            _recreate = true;
            Refresh();
        }
        else if (message is WmEnable or WmDpiChanged)
        {
            Refresh();
        }
        else if (TaskbarToolbarNative.TryGetAction(message, wParam, out TaskbarToolbarAction action))
        {
            // Marked handled and posted, so the action runs on the UI thread after the window
            // procedure returns.
            handled = true;
            Dispatcher.UIThread.Post(() => Execute(action));
        }

        return 0;
    }

    private void Execute(TaskbarToolbarAction action)
    {
        // The window's enabled state is rechecked when the posted action runs, since it can change
        // between the click and dispatch.
        if (_disposed != 0 || !_ready || !TaskbarToolbarNative.IsWindowEnabled(_handle))
            return;

        try
        {
            if (_getState().CanExecute(action))
                _execute(action);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(WindowsTaskbarToolbar), ex);
        }
        // Refreshes even after a failure so the buttons match whatever state resulted.
        Refresh();
    }

    private void Publish()
    {
        // Cleared first so a Refresh during this pass queues another Publish instead of being
        // lost.
        Interlocked.Exchange(ref _pending, 0);
        if (_disposed != 0 || !_ready)
            return;

        nint[] icons = new nint[3];
        try
        {
            if (_recreate)
            {
                _native?.Dispose();
                _native = null;
                _added = false;
                _recreate = false;
            }
            _native ??= new TaskbarToolbarNative();
            TaskbarToolbarState state = _getState();
            bool enabled = TaskbarToolbarNative.IsWindowEnabled(_handle);
            // The DPI passed is 96 times the render scaling, so scaling 1.5 gives 144. The clamp
            // keeps the size in the 16 to 256 range that Render accepts.
            int iconSize = Math.Clamp(TaskbarToolbarNative.GetSystemMetricsForDpi(11, (uint)Math.Round(96 * _window.RenderScaling)), 16, 256);

            TaskbarToolbarAction[] actions = [TaskbarToolbarAction.Recording, TaskbarToolbarAction.Streaming, TaskbarToolbarAction.Settings];
            string[] labels =
            [
                state.Recording ? "Taskbar_StopRecording" : "Taskbar_StartRecording",
                state.Streaming ? "Taskbar_StopStreaming" : "Taskbar_StartStreaming",
                "Settings"
            ];
            TaskbarToolbarNative.ThumbButton[] buttons = new TaskbarToolbarNative.ThumbButton[3];
            for (int i = 0; i < buttons.Length; i++)
            {
                // Recording drives button 0 and streaming drives button 1, while settings is never
                // active.
                bool active = i == 0 ? state.Recording : i == 1 && state.Streaming;
                using var bitmap = TaskbarToolbarVisuals.Render(actions[i], active, iconSize);
                icons[i] = TaskbarToolbarNative.CreateIcon(bitmap);
                buttons[i] = TaskbarToolbarNative.CreateButton(actions[i], icons[i], LocalizationManager.Instance.Get(labels[i]), enabled && state.CanExecute(actions[i]));
            }
            // The flag is true only on the first call after the wrapper is created or recreated.
            _native.SetButtons(_handle, buttons, !_added);
            _added = true;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(WindowsTaskbarToolbar), ex);
            _native?.Dispose();
            _native = null;
        }
        finally
        {
            // Icon handles made in this pass are released whether or not SetButtons succeeded, and
            // zero entries were never created.
            foreach (nint icon in icons)
            {
                if (icon != 0 && !TaskbarToolbarNative.DestroyIcon(icon))
                    DiagnosticsLogger.Error(nameof(WindowsTaskbarToolbar), $"DestroyIcon failed: {Marshal.GetLastPInvokeError()}");
            }
        }
    }

    private void OnWindowPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property.Name is nameof(Window.RenderScaling) or nameof(Window.IsEnabled))
            Refresh();
    }

    private void OnClosed(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Exchange makes Dispose run its teardown only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Win32Properties.RemoveWndProcHookCallback(_window, _hook);
        _window.Closed -= OnClosed;
        _window.PropertyChanged -= OnWindowPropertyChanged;
        LocalizationManager.Instance.CultureChanged -= Refresh;
        _native?.Dispose();
        _native = null;
    }
}
