/*
 * Runs the screen that starts and stops a file server sharing the recordings folder, and shows the
 * URLs other machines can use to reach it. A toggle shares the recording view model's current
 * output directory on the port stored in app settings, or stops a running server. After either
 * call, the running state is read back from the server's port rather than assumed. The port can
 * only be changed while the server is stopped and not mid-toggle, and each accepted change is
 * saved at once.
 */
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.LocalNetwork;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.ViewModels;

public sealed class LocalNetworkSettingsViewModel : BaseViewModel
{
    private readonly RecordingFileServer _server;
    private readonly RecordSettingsViewModel _record;
    private readonly AppSettings _settings;
    /// <summary>
    /// Mirrors whether the server reported a port after the last toggle; it is not updated from the
    /// server in between.
    /// </summary>
    private bool _running;
    private bool _busy;
    private string _addresses = "";
    private string _error = "";
    private string _sharedDirectory = "";

    public LocalNetworkSettingsViewModel(
        RecordingFileServer server,
        RecordSettingsViewModel record,
        AppSettings settings,
        LocalStreamingSettingsViewModel? streaming = null)
    {
        _server = server;
        _record = record;
        _settings = settings;
        Streaming = streaming;
        ToggleCommand = new AsyncCommand(ToggleAsync);
    }

    public ICommand ToggleCommand { get; }
    public LocalStreamingSettingsViewModel? Streaming { get; }
    public bool HasStreamingSettings => Streaming is not null;
    public bool IsRunning => _running;
    public bool CanConfigure => !_running && !_busy;
    public bool IsBusy => _busy;
    public string Addresses => _addresses;
    public string Error => _error;
    public string SharedDirectory => _sharedDirectory;
    public int FilePort
    {
        get => _settings.LocalFileServerPort;
        set
        {
            // Rejects edits while running or busy, ports outside 1024–65535, and repeats of the
            // current value, so 80 or 70000 are ignored while 8080 is stored and saved.
            if (!CanConfigure || value is < 1024 or > 65535 || value == FilePort) return;
            _settings.LocalFileServerPort = value;
            _settings.Save();
            OnPropertyChanged(nameof(FilePort));
        }
    }

    internal async Task ToggleAsync()
    {
        // Busy is raised and published first so the UI disables configuration during the await.
        _busy = true;
        _error = "";
        NotifyState();
        try
        {
            // Captured before the await so the shared path stays known if the server is still
            // running after a stop.
            string? activePath = _running ? _sharedDirectory : null;
            // The recordings folder is what the server shares; a stop shares nothing.
            string? directory = null;
            if (_running)
                await _server.StopAsync();
            else
            {
                directory = _record.OutputDirectory;
                await _server.StartAsync(directory, _settings.LocalFileServerPort);
            }
            // If StartAsync or StopAsync throws, this line is skipped and the previous running
            // state is kept.
            _running = _server.Port is not null;
            _sharedDirectory = _running ? directory ?? activePath ?? "" : "";
            _addresses = _running && directory is not null
                ? string.Join(Environment.NewLine,
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(i => i.OperationalStatus == OperationalStatus.Up)
                        .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                        .Select(i => i.Address)
                        .Where(i => i.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(i))
                        .Select(Url))
                : "";
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("LocalFileServer", ex);
            _error = ex.Message;
        }
        // The catch takes every exception, so this reset is always reached without a finally.
        _busy = false;
        NotifyState();
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(CanConfigure));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(Addresses));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(SharedDirectory));
    }

    /// <summary>
    /// Uses the port the server actually bound, not the configured setting.
    /// </summary>
    private string Url(IPAddress address) => $"http://{address}:{_server.Port}";
}
