using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Mini;

namespace CallaVia.Studio;

public partial class MainWindow
{
    /// <summary>
    /// Watches the active kiosk scenario file, which other sessions may edit, and re-activates it
    /// when its size or write time changes while the kiosk is idle.
    /// </summary>
    private void StartSharedScenarioPolling()
    {
        if (!_sharedScenarioPollingTask.IsCompleted)
            return;
        _sharedScenarioPollingTask = PollSharedScenarioAsync(_lifetimeCancellation.Token);
    }

    private async Task PollSharedScenarioAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(SharedScenarioRefreshInterval);
        try
        {
            // The continuations stay on the UI thread, where the kiosk runtime is driven.
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await RefreshSharedScenarioAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task RefreshSharedScenarioAsync(CancellationToken cancellationToken)
    {
        var runtime = _miniKioskRuntime;
        var path = runtime?.PrimaryScenarioPath;
        if (runtime is null || string.IsNullOrWhiteSpace(path))
        {
            _observedActiveScenarioPath = null;
            return;
        }

        var file = new FileInfo(path);
        if (!file.Exists)
            return;
        if (!string.Equals(path, _observedActiveScenarioPath, StringComparison.OrdinalIgnoreCase))
        {
            // A newly active scenario is only observed; its first change triggers a reload.
            RememberObservedScenario(path, file);
            return;
        }
        if (file.Length == _observedActiveScenarioLength &&
            file.LastWriteTimeUtc == _observedActiveScenarioWriteTimeUtc)
            return;
        // A take in progress keeps its scenario; the change is picked up once the kiosk is idle.
        if (_studioPanelViewModel is { IsKioskIdle: false } ||
            Interlocked.Exchange(ref _kioskScenarioOpening, 1) != 0)
            return;
        try
        {
            RememberObservedScenario(path, file);
            var outcome = await runtime.ActivateScenarioFileAsync(path, cancellationToken);
            if (outcome == MiniScenarioFileActivationOutcome.Activated)
                _studioPanelViewModel?.RefreshKioskState();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or Services.Mini.Scenarios.MiniScenarioStoreException)
        {
            DiagnosticsLogger.Warn("MiniScenarioPool", "Shared scenario reload failed with " + exception.GetType().Name + ".");
        }
        finally
        {
            Volatile.Write(ref _kioskScenarioOpening, 0);
        }
    }

    private void OpenKioskTakes() => OpenTakesWorkspace();

    /// <summary>
    /// Opens a search result in the editor: a scenario (.vlss) becomes the active kiosk scenario,
    /// a presentation opens as a document. Returns whether it was opened.
    /// </summary>
    private async Task<bool> OpenMaterialInStudioAsync(Avalonia.Controls.Window owner, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!string.Equals(Path.GetExtension(path), ".vlss", StringComparison.OrdinalIgnoreCase))
            return await viewModel.OpenPresentationFromExternalRequestAsync(path);
        if (_miniKioskRuntime is not { } runtime)
            return false;
        var outcome = await runtime.ActivateScenarioFileAsync(path, _lifetimeCancellation.Token);
        if (outcome != MiniScenarioFileActivationOutcome.Activated)
            return false;
        _miniScenarioCatalog.MarkRuntimeActive(path);
        _studioPanelViewModel?.RefreshKioskState();
        return true;
    }

    private void RememberObservedScenario(string path, FileInfo file)
    {
        _observedActiveScenarioPath = path;
        _observedActiveScenarioLength = file.Length;
        _observedActiveScenarioWriteTimeUtc = file.LastWriteTimeUtc;
    }
}
