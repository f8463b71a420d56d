/*
 * Keeps the rendered runtime log source's access flag in step with settings. Access is on only
 * while both EnableMcpServer and EnableMcpUiDiagnostics are true, and it is switched off on
 * dispose.
 */
using System;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpRuntimeLogTextAccess : IDisposable
{
    private readonly AppSettings _settings;
    private readonly RuntimeRenderedLogSource _source;
    private readonly object _gate = new();
    private bool _disposed;

    internal McpRuntimeLogTextAccess(
        AppSettings settings,
        RuntimeRenderedLogSource? source = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _source = source ?? DiagnosticsLogger.RenderedRuntimeLogText;
        _settings.McpUiDiagnosticsChanged += OnAccessChanged;
        // Applies the current settings at construction instead of waiting for the first change
        // event.
        OnAccessChanged(null, EventArgs.Empty);
    }

    private void OnAccessChanged(object? sender, EventArgs args)
    {
        // The lock and the _disposed check stop a change event that races Dispose from turning
        // access back on after Dispose has switched it off.
        lock (_gate)
        {
            if (!_disposed)
                _source.SetAccess(_settings.EnableMcpServer &&
                                  _settings.EnableMcpUiDiagnostics);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _settings.McpUiDiagnosticsChanged -= OnAccessChanged;
            // Disposing leaves access off whatever the settings say, and repeated calls return
            // early.
            _source.SetAccess(false);
        }
    }
}
