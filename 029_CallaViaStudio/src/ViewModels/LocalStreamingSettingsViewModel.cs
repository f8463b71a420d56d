/*
 * Drives the settings screen for a local streaming server, which can be started only on 64-bit x64
 * Windows, and shows its publish address and viewer URLs. A toggle either stops a session this
 * process owns or starts one on a worker thread with a cancellation source. While the start is
 * pending, that source is published under a lock so a cancel command or disposal can signal it.
 * The server's state events may arrive on any thread, and they are coalesced into a single refresh
 * posted to the UI thread. The refresh rebuilds the address text and raises change notifications.
 * Ports edited here are saved to settings only after a start finishes without an error.
 */
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.ViewModels;

public sealed class LocalStreamingSettingsViewModel : BaseViewModel, IDisposable
{
    private readonly LocalStreamingServer _server;
    private readonly AppSettings _settings;
    /// <summary>
    /// Guards _starting so a cancel never touches the source after the start path has cleared and
    /// disposed it.
    /// </summary>
    private readonly Lock _cancellationGate = new();
    private int _publishPort;
    private int _viewerPort;
    private bool _busy;
    private CancellationTokenSource? _starting;
    /// <summary>
    /// Set to 1 while a UI refresh is posted and not yet run, so bursts of server events queue only
    /// one.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// Kept as an int flag, 0 or 1, so Interlocked and Volatile can set it once across threads.
    /// </summary>
    private int _disposed;
    private string _error = "";
    private string _addresses = "";
    private string _publishAddress = "";

    public LocalStreamingSettingsViewModel(
        LocalStreamingServer server,
        AppSettings settings)
    {
        _server = server;
        _settings = settings;
        _publishPort = settings.LocalStreamingPublishPort;
        _viewerPort = settings.LocalStreamingViewerPort;
        // Stopping stays allowed on an unsupported platform when a session is already running.
        ToggleCommand = new AsyncCommand(ToggleAsync, () => !_busy && Volatile.Read(ref _disposed) == 0
            && (IsSupported || IsRunning));
        CancelCommand = new Command(CancelStart);
        _server.StateChanged += OnStateChanged;
    }

    public ICommand ToggleCommand { get; }
    public ICommand CancelCommand { get; }
    public bool IsRunning => _server.HasOwnedSession;
    public bool IsReady => _server.Current is not null;
    public bool IsBusy => _busy;
    public bool IsSupported => OperatingSystem.IsWindows()
        && RuntimeInformation.ProcessArchitecture == Architecture.X64;
    public bool CanConfigure => IsSupported && !_busy && !IsRunning;
    public bool CanCancel => Volatile.Read(ref _starting) is not null;
    public string Error => _error;
    public string Addresses => _addresses;
    public string PublishAddress => _publishAddress;
    public int PublishPort
    {
        get => _publishPort;
        set
        {
            // Edits are kept in memory only; ToggleAsync writes them to settings after a start.
            if (CanConfigure && value is >= 1024 and <= 65535)
                SetProperty(ref _publishPort, value);
        }
    }

    public int ViewerPort
    {
        get => _viewerPort;
        set
        {
            if (CanConfigure && value is >= 1024 and <= 65535)
                SetProperty(ref _viewerPort, value);
        }
    }

    internal async Task ToggleAsync()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        if (_server.HasOwnedSession)
        {
            _busy = true;
            _error = "";
            RefreshState();
            try
            {
                // No catch on this path: an exception from StopAsync leaves the method after the
                // finally clears busy.
                await _server.StopAsync().ConfigureAwait(true);
            }
            finally
            {
                _busy = false;
                RefreshState();
            }
            return;
        }

        _busy = true;
        _error = "";
        RefreshState();
        using CancellationTokenSource starting = new();
        // Published before the worker starts so CancelStart can reach the source immediately.
        lock (_cancellationGate)
            _starting = starting;
        OnPropertyChanged(nameof(CanCancel));
        LocalStreamingStartOptions options = new(PublishPort, ViewerPort);
        string message = "";
        bool saveSettings = false;
        try
        {
            // Starting runs off the UI thread, and failures are returned instead of thrown so
            // logging and error text are handled back on the UI context.
            Exception? exception = await Task.Run(async () =>
            {
                try
                {
                    message = Text("LocalStream_Started");
                    await _server.StartAsync(options, starting.Token);
                    // A cancel that arrives after StartAsync has already returned still stops the
                    // new session, so a canceled start never leaves one running.
                    if (starting.IsCancellationRequested)
                    {
                        await _server.StopAsync();
                        message = Text("LocalStream_Canceled");
                    }
                    return null;
                }
                catch (OperationCanceledException)
                {
                    await _server.StopAsync();
                    message = Text("LocalStream_Canceled");
                    return null;
                }
                catch(Exception ex) { return ex; }
            }).ConfigureAwait(true);
            // A canceled start also returns null here, so the ports are still saved in that case.
            if (exception is null)
                saveSettings = true;
            else
            {
                DiagnosticsLogger.Error("LocalStreaming", exception);
                _error = exception.Message;
                message = Text("LocalStream_StartFailed");
            }
        }
        finally
        {
            _busy = false;
            // _starting is cleared under the lock before Dispose, so CancelStart either sees null
            // or cancels a source that has not yet been disposed.
            lock (_cancellationGate)
                _starting = null;
            starting.Dispose();
            RefreshState();
        }
        if (saveSettings)
        {
            _settings.LocalStreamingPublishPort = PublishPort;
            _settings.LocalStreamingViewerPort = ViewerPort;
            AppSettingsSaveResult save = await _settings.SaveAsync().ConfigureAwait(true);
            if (!save.Succeeded)
            {
                // An error is taken from the failure's message, otherwise from the diagnostic
                // code, otherwise it is empty.
                _error = save.Failure?.Message ?? save.DiagnosticCode ?? string.Empty;
                message = Text("LocalStream_StartFailed");
            }
        }
        // The level depends only on whether _error is empty, so an address error left by
        // RefreshState also turns a success into a warning.
        await Dispatcher.UIThread.InvokeAsync(() =>
            BroadcastRoom.TryAdd(BroadcastEvent.Message(
                message, _error.Length == 0 ? BroadcastLevel.Success : BroadcastLevel.Warning)),
            DispatcherPriority.Background);
    }

    private void CancelStart()
    {
        using (_cancellationGate.EnterScope())
        {
            CancellationTokenSource? starting = _starting;
            if (starting is null)
                return;
            starting.Cancel();
        }
    }

    /// <summary>
    /// Can fire on any thread. CompareExchange lets only the first event of a burst post a refresh.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _disposed) != 0
            || Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before refreshing, so an event raised during the refresh posts a
            // fresh one.
            Volatile.Write(ref _refreshQueued, 0);
            if (Volatile.Read(ref _disposed) == 0)
                RefreshState();
        });
    }

    private void RefreshState()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        LocalStreamingSession? session = _server.Current;
        // _error is not cleared here, so an earlier message stays until the next toggle resets it.
        _publishAddress = session?.PublishAddress ?? "";
        _addresses = "";
        if (session is not null)
        {
            try
            {
                IPAddress[] addresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .Select(address => address.Address)
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(address))
                    .Distinct()
                    .ToArray();
                _addresses = string.Join(Environment.NewLine,
                    (addresses.Length == 0 ? [IPAddress.Loopback] : addresses)
                        .Select(session.GetViewerAddress));
            }
            catch (NetworkInformationException ex)
            {
                DiagnosticsLogger.Error("LocalStreamingAddresses", ex);
                _addresses = session.GetViewerAddress(IPAddress.Loopback);
                _error = Text("LocalStream_AddressError");
            }
        }
        // Suppressed while busy, since a stop or start in progress would otherwise be reported as
        // a crash.
        if (!_busy && _server.DidExitUnexpectedly)
            _error = Text("LocalStream_UnexpectedExit");
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanConfigure));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(Addresses));
        OnPropertyChanged(nameof(PublishAddress));
        ((AsyncCommand)ToggleCommand).RaiseCanExecuteChanged();
    }

    private static string Text(string key) => LocalizationManager.Instance.Get(key);

    /// <summary>
    /// The Exchange makes repeat calls no-ops. Any start in progress is canceled, and later
    /// refreshes return early once the flag is set.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _server.StateChanged -= OnStateChanged;
        using (_cancellationGate.EnterScope())
        {
            CancellationTokenSource? starting = _starting;
            if (starting is null)
                return;
            starting.Cancel();
        }
    }
}
