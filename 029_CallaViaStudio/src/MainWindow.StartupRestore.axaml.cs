/*
 * Startup helpers for the main window: one reactivates the remembered kiosk scenario, the other
 * brings up the GPU scene preview. The scenario restore refreshes the catalog and finds the
 * preferred path, ignoring case. It activates that file through the kiosk runtime and, on success,
 * marks it active and refreshes the studio panel. The preview setup resolves the compositor and
 * picks canvas and scene sizes with 1920x1080 fallbacks. It wires up the preview control and
 * detach scope, then awaits the renderer before attaching the device and starting the preview
 * loop. Both stop quietly once the window's lifetime token is cancelled.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls;
using ProjectModel = CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mini;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio;

public partial class MainWindow
{
    private async Task RestoreActiveScenarioAsync()
    {
        string preferredPath = _miniScenarioCatalog.PreferredPath;
        ImmutableArray<MiniScenarioCatalogEntry> entries =
            await _miniScenarioCatalog.RefreshAsync(_lifetimeCancellation.Token);
        MiniScenarioCatalogEntry? entry = entries.FirstOrDefault(
            candidate => string.Equals(candidate.Path, preferredPath, StringComparison.OrdinalIgnoreCase));
        // A null entry makes IsAvailable null, which also fails this check, so a missing or
        // unavailable scenario and an absent kiosk runtime all end the restore silently.
        if (entry?.IsAvailable != true || _miniKioskRuntime == null)
        {
            return;
        }

        try
        {
            MiniScenarioFileActivationOutcome outcome =
                await _miniKioskRuntime.ActivateScenarioFileAsync(entry.Path, _lifetimeCancellation.Token);
            // Only an Activated outcome updates the catalog and panel; any other outcome leaves
            // them unchanged.
            if (outcome == MiniScenarioFileActivationOutcome.Activated)
            {
                _miniScenarioCatalog.MarkRuntimeActive(entry.Path);
                _studioPanelViewModel?.RefreshKioskState();
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidDataException
            || ex is MiniScenarioStoreException
            || ex is VlScenarioContractException)
        {
            // Only the exception type name is logged; exception types not listed above propagate
            // to the caller.
            DiagnosticsLogger.Warn("MiniScenarioPool", "Active scenario restore failed with " + ex.GetType().Name + ".");
        }
    }

    private async Task InitializeScenePreviewAsync()
    {
        // Skips initialization entirely once shutdown or cancellation has begun.
        if (_terminalCanvasShutdownStarted || _lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }

        RecordSettingsViewModel? recordSettings = null;
        // Stays true for the whole attempt; the finally block clears it on every exit, including
        // early returns and exceptions.
        _scenePreviewInitializing = true;
        try
        {
            try
            {
                SceneCompositorService? compositor = App.Services?.GetService<SceneCompositorService>();
                if (compositor == null)
                {
                    DiagnosticsLogger.Warn("ScenePreviewInitialization", "Scene compositor service is unavailable.");
                    return;
                }

                // These are requested and discarded so the container creates them now; the
                // instances are not used here.
                _ = App.Services?.GetService<AudioMonitoringController>();
                _ = App.Services?.GetService<LocalAudioTopologyPublisher>();

                ScenePreviewControl? scenePreview = this.FindControl<ScenePreviewControl>("ScenePreview");
                if (scenePreview is null)
                {
                    DiagnosticsLogger.Warn("ScenePreviewInitialization", "ScenePreview control was not found.");
                    return;
                }

                recordSettings = App.Services?.GetService<RecordSettingsViewModel>();
                recordSettings?.ConfigureCanvasResolutionApply(ApplyCanvasResolutionAsync);

                int canvasWidth = recordSettings?.SelectedWidth ?? 1920;
                int canvasHeight = recordSettings?.SelectedHeight ?? 1080;
                // Invalid sizes fall back as a pair, e.g. 0x720 becomes 1920x1080, not 1920x720.
                if (canvasWidth <= 0 || canvasHeight <= 0)
                {
                    canvasWidth = 1920;
                    canvasHeight = 1080;
                }

                ProjectModel.Project? project = viewModel?.Project?.Project;
                // With a null project the lifted comparison is false, so scene stays null and the
                // size defaults apply.
                ProjectModel.Scene? scene = project?.Scenes.Count > 0
                    ? project.Scenes[project.CurrentSceneIndex]
                    : null;
                // The cast truncates toward zero, e.g. a scene width of 1280.7 gives 1280.
                int sceneWidth = (int)(scene?.Metadata.Size.Width ?? 1920d);
                int sceneHeight = (int)(scene?.Metadata.Size.Height ?? 1080d);
                if (sceneWidth <= 0 || sceneHeight <= 0)
                {
                    sceneWidth = 1920;
                    sceneHeight = 1080;
                }

                if (project != null)
                {
                    compositor.EnsureBridge(project, sceneWidth, sceneHeight);
                }

                SceneNavigator?.GetCurrentSceneCanvas()?.SetScenePreviewControl(scenePreview);
                viewModel?.Workspace.ConfigureActiveDocumentDetachScope(AcquirePortablePreviewDetachScopeAsync);

                bool rendererReady = await compositor.EnsureRendererAsync(canvasWidth, canvasHeight, sceneWidth, sceneHeight);
                // Checked again after the await because shutdown may have started while the
                // renderer was being prepared.
                if (_terminalCanvasShutdownStarted || _lifetimeCancellation.IsCancellationRequested)
                {
                    return;
                }

                if (!rendererReady)
                {
                    recordSettings?.ReportCanvasInitializationFailure();
                    DiagnosticsLogger.Warn("ScenePreviewInitialization", "GPU renderer is unavailable; preview uses the fallback route.");
                    return;
                }

                // The device is attached only when the compositor exposes one; the preview loop
                // starts either way.
                if (compositor.D3D11Device != null)
                {
                    scenePreview.AttachDevice(compositor.D3D11Device, canvasWidth, canvasHeight);
                }

                compositor.StartPreviewLoop();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("ScenePreviewInitialization", ex);
                // A failure during shutdown is logged but not reported to the record settings.
                if (!_terminalCanvasShutdownStarted && !_lifetimeCancellation.IsCancellationRequested)
                {
                    recordSettings?.ReportCanvasInitializationFailure();
                }
            }
        }
        finally
        {
            _scenePreviewInitializing = false;
        }
    }
}
