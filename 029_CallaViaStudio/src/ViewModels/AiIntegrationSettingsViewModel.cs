/*
 * Drives the settings page for the bundled MCP server: a persisted start/stop switch, two
 * persisted UI toggles, a status line, and a command that opens the folder holding the server's
 * JSON config. Each change to the switch is saved at once and then applied in the background by
 * ApplyDesiredStateAsync. A one-slot semaphore serializes those runs, and each run loops until the
 * host has been driven to the latest switch value. The host is resolved from the service provider
 * on first use and may be missing; the page then reports the server as unavailable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using AppSettings = CallaVia.Studio.Services.AppSettings;
using Directory = System.IO.Directory;
using InvalidOperationException = System.InvalidOperationException;
using LocalizationManager = CallaVia.Studio.Localization.LocalizationManager;
using McpServerHost = CallaVia.Studio.Mcp.McpServerHost;
using Process = System.Diagnostics.Process;
using SemaphoreSlim = System.Threading.SemaphoreSlim;
using StringComparison = System.StringComparison;

#pragma warning disable CS0618

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Settings for the bundled MCP server: the start/stop switch, the UI
/// diagnostics and control toggles, and access to the config folder.
/// </summary>
public sealed class AiIntegrationSettingsViewModel : BaseViewModel
{
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Lazy, so the service provider is queried only on first access. It holds null when no
    /// McpServerHost is resolved.
    /// </summary>
    private readonly Lazy<McpServerHost?> _host;
    private bool _enableMcpServer;
    private bool _isApplying;
    private string? _runtimeError;
    /// <summary>
    /// One slot, so at most one apply loop runs at a time; later toggles wait behind it.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);

    public AiIntegrationSettingsViewModel(AppSettings appSettings, IServiceProvider serviceProvider)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // The host is resolved lazily from the service provider.
        _host = new Lazy<McpServerHost?>(() => serviceProvider.GetService(typeof(McpServerHost)) as McpServerHost);
        // Initial state comes from saved settings; the licensed start applies it (ApplySavedStateAsync).
        _enableMcpServer = _appSettings.EnableMcpServer;
        // The status text depends on the culture, so it is re-announced whenever the culture
        // changes.
        LocalizationManager.Instance.CultureChanged += () => OnPropertyChanged(nameof(StatusDescription));

        // No predicate is passed, so the command can always execute.
        OpenMcpJsonFolderCommand = new RelayCommand(_ => OpenMcpJsonFolder(), null);
    }

    /// <summary>
    /// Start/stop switch. The setter persists the value and applies it
    /// through a serialized loop.
    /// </summary>
    public bool EnableMcpServer
    {
        get => _enableMcpServer;
        set
        {
            if (_enableMcpServer == value)
                return;

            _enableMcpServer = value;
            _appSettings.EnableMcpServer = value;
            _appSettings.Save();
            OnPropertyChanged(nameof(EnableMcpServer));
            OnPropertyChanged(nameof(StatusDescription));
            // Not awaited: the setter returns at once, and failures surface through RuntimeError
            // rather than to the caller.
            _ = ApplyDesiredStateAsync();
            // Diagnostics availability follows the server switch directly.
            OnPropertyChanged(nameof(CanEnableMcpUiControl));
        }
    }

    public bool IsApplying => _isApplying;

    public bool EnableMcpUiDiagnostics
    {
        get => _appSettings.EnableMcpUiDiagnostics;
        set
        {
            if (_appSettings.EnableMcpUiDiagnostics == value)
                return;

            _appSettings.EnableMcpUiDiagnostics = value;
            _appSettings.Save();
            OnPropertyChanged(nameof(EnableMcpUiDiagnostics));
            OnPropertyChanged(nameof(CanEnableMcpUiControl));
        }
    }

    /// <summary>
    /// Needs both the server switch and diagnostics on, so both setters raise this property.
    /// </summary>
    public bool CanEnableMcpUiControl => EnableMcpServer && EnableMcpUiDiagnostics;

    public bool EnableMcpUiControl
    {
        get => _appSettings.EnableMcpUiControl;
        set
        {
            if (_appSettings.EnableMcpUiControl == value)
                return;

            _appSettings.EnableMcpUiControl = value;
            _appSettings.Save();
            OnPropertyChanged(nameof(EnableMcpUiControl));
        }
    }

    public bool HasRuntimeError => _runtimeError is not null;
    public string RuntimeError => _runtimeError ?? string.Empty;
    public string McpJsonPath => _host.Value?.McpJsonPath ?? string.Empty;
    public string McpJsonFolder => Path.GetDirectoryName(McpJsonPath) ?? string.Empty;
    public string StatusDescription
    {
        get
        {
            // While applying, the text follows the desired switch value rather than the host; for
            // example, it reads Starting right after the switch turns on.
            if (_isApplying)
                return GetLocalized(_enableMcpServer ? "AiIntegration_StatusStarting" : "AiIntegration_StatusStopping");
            var host = _host.Value;
            // A bound port means the host is listening, and the port is shown in the running text.
            if (host?.BoundPort is { } port)
                return string.Format(GetLocalized("AiIntegration_StatusRunning"), port);
            // Reads Unavailable only when the server is wanted but no host was resolved; every
            // other idle case reads Stopped.
            return GetLocalized(_enableMcpServer && host is null ? "AiIntegration_StatusUnavailable" : "AiIntegration_StatusStopped");
        }
    }

    /// <summary>At the licensed start, starts the server when the saved setting has it on.</summary>
    internal Task ApplySavedStateAsync() => _enableMcpServer ? ApplyDesiredStateAsync() : Task.CompletedTask;

    private async Task ApplyDesiredStateAsync()
    {
        await _applyGate.WaitAsync();
        try
        {
            SetApplying(true);
            SetRuntimeError(null);
            while (true)
            {
                // The switch is read fresh on each pass. Turning it on, then off during
                // StartAsync, fails the check below once, so the loop runs again and calls
                // StopAsync.
                var desired = _enableMcpServer;
                var host = _host.Value;
                if (host is null)
                    throw new InvalidOperationException(GetLocalized("AiIntegration_StatusUnavailable"));
                if (desired)
                    await host.StartAsync();
                else
                    await host.StopAsync();

                // Repeat if the switch changed while the transition ran.
                if (desired == _enableMcpServer)
                    break;
            }
        }
        catch (Exception ex)
        {
            SetRuntimeError(ex.Message);
        }
        finally
        {
            // Clears the applying state and releases the gate even after an error, so a queued
            // loop can proceed.
            SetApplying(false);
            _applyGate.Release();
            OnPropertyChanged(nameof(StatusDescription));
        }
    }

    private void SetApplying(bool value)
    {
        if (_isApplying == value)
            return;
        _isApplying = value;
        OnPropertyChanged(nameof(IsApplying));
        OnPropertyChanged(nameof(StatusDescription));
    }

    private void SetRuntimeError(string? value)
    {
        if (string.Equals(_runtimeError, value, StringComparison.Ordinal))
            return;
        _runtimeError = value;
        OnPropertyChanged(nameof(RuntimeError));
        OnPropertyChanged(nameof(HasRuntimeError));
    }

    /// <summary>
    /// Looks up the key in the Avalonia application resources for the current theme variant. It
    /// falls back to the key itself when there is no application or no string resource, or when the
    /// lookup throws.
    /// </summary>
    private static string GetLocalized(string key)
    {
        try
        {
            var app = Application.Current;
            if (app is not null &&
                app.Resources.TryGetResource(key, app.ActualThemeVariant, out var value) &&
                value is string text)
                return text;
            return key;
        }
        catch
        {
            return key;
        }
    }

    public ICommand OpenMcpJsonFolderCommand { get; }

    private void OpenMcpJsonFolder()
    {
        try
        {
            // Empty when no host is resolved, in which case nothing is opened.
            var folder = McpJsonFolder;
            if (string.IsNullOrEmpty(folder))
                return;

            // The folder is created first so the file browser has a directory to open.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Windows opens the folder through the shell; macOS uses the open command, and other
            // systems use xdg-open.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
                {
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { folder });
            }
            else
            {
                Process.Start("xdg-open", new[] { folder });
            }
        }
        catch (Exception)
        {
            // Ignore if directory doesn't exist or can't be opened
        }
    }

    // ------------------------------------------------------------------
    // RelayCommand - simple ICommand implementation
    // ------------------------------------------------------------------

    private sealed class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are discarded, so CanExecuteChanged is never raised and bound controls never
        /// requery.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
