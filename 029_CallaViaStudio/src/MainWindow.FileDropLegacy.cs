/*
 * Handles a drop onto the main window in one of two ways. When no prepared drop data is held, a
 * browser address in the drag data opens a scene browser. Otherwise each dropped file, already
 * classified into `_fileDropFiles`, runs the matching layer command and then adds a named layer to
 * the active scene. `_fileDropBusy` is raised for the whole handler. A failing file is reported
 * and skipped, while any other exception ends the import with one warning.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls.Dialogs;

namespace CallaVia.Studio;

// An earlier version of MainWindow.OnFileDrop (layer import through the scene service); the
// handler in MainWindow.FileDrop.axaml.cs replaces it. Kept out of the build.
public partial class MainWindow
{
    /// <summary>
    /// Being async void, the handler relies on its outer catch to keep exceptions from escaping to
    /// the UI dispatcher.
    /// </summary>
    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        _fileDropBusy = true;
        try
        {
            // Acceptance/classification reads the native DataTransfer. The async HTML
            // snapshot runs below after the transfer has finished.
            var files = _fileDropFiles;
            // A browser address is read only when no prepared drop data is held; finding one
            // handles the drop and ignores the file list.
            var browserUrl = _fileDropData is null
                ? Services.BrowserDropRouting.ReadAddress(e.DataTransfer)
                : null;
            // The local `files` reference keeps the file list usable after the shared drop state
            // is cleared.
            ClearFileDrop();
            if (browserUrl is not null)
            {
                await CreateSceneBrowserFromDropAsync(browserUrl);
                e.Handled = true;
                return;
            }
            var sceneId = viewModel.Scene.ActiveScene?.Id;
            // With no active scene or an empty list the drop returns without being marked handled.
            if (sceneId is null || files.Length == 0) return;

            // A drop of 65 files is rejected whole and none are imported, while exactly 64
            // proceed.
            const int maximumDropFiles = 64;
            if (files.Length > maximumDropFiles)
            {
                Engine.Diagnostics.DiagnosticsLogger.Warn("FileDrop", $"Rejected {files.Length} dropped files; maximum is {maximumDropFiles}.");
                _notificationService.ShowWarning(Localization.LocalizationManager.Instance.Get("MainWindow.DropTooManyFiles"));
                return;
            }

            foreach (var (filePath, kind) in files)
            {
                // Avalonia gives COM shortcut paths. A drop consumes only its file path; shortcut
                // metadata, targets, arguments, and working directory are never inspected here.
                if (kind == Services.FileDropKind.Unsupported) continue;

                string layerName;

                // Image layers are gated by CanExecute; a refused file is skipped without adding a
                // scene layer or marking the drop handled.
                if (kind == Services.FileDropKind.Image)
                {
                    layerName = Path.GetFileName(filePath);
                    if (viewModel.AddImageLayerCommand.CanExecute(filePath))
                        viewModel.AddImageLayerCommand.Execute(filePath);
                    else continue;
                }
                else if (kind == Services.FileDropKind.SplatVideo)
                {
                    layerName = Path.GetFileName(filePath);
                    viewModel.AddGaussianSplatVideoLayerCommand?.Execute(filePath);
                }
                else if (kind == Services.FileDropKind.Video)
                {
                    // A file classified as video may still be an animated image, which goes
                    // through the image layer command instead.
                    if (DetectedMediaDecoderFactory.IsAnimatedImage(IMediaDecoderFactory.ExtensionBackend, filePath))
                    {
                        layerName = Path.GetFileName(filePath);
                        if (viewModel.AddImageLayerCommand.CanExecute(filePath))
                            viewModel.AddImageLayerCommand.Execute(filePath);
                        else continue;
                    }
                    else
                    {
                        var info = IMediaDecoderFactory.ExtensionBackend.GetInfo(filePath);
                        layerName = Path.GetFileName(filePath);
                        viewModel.AddVideoLayerCommand.Execute(filePath);
                    }
                }
                else
                {
                    // Any remaining kind, after Unsupported has been skipped, is treated as audio.
                    layerName = Path.GetFileName(filePath);
                    viewModel.AddAudioLayerCommand.Execute(filePath);
                }

                try
                {
                    // Joins the ambient operation when one exists, otherwise starts a
                    // project-mutation scope for this drop.
                    var operation = OperationScopeContext.Current ?? new OperationScope(OperationKind.ProjectMutation, "MainWindow.FileDrop").Operation;
                    // The placement resolver is active only until the end of this try block, so it
                    // covers just this file's AddLayer.
                    using var activation = Core.Parameters.ParameterInheritanceResolver.WithPlacementResolver(new Services.SlideStartPlacementResolver(viewModel.Scene, sceneId.Value));
                    if (CommandBus is { } commandBus)
                    {
                        // Complete runs only if AddLayer returns; a throw disposes the packet
                        // without completing it.
                        using var packet = commandBus.BeginNotificationPacket(operation);
                        viewModel.Scene.AddLayer(sceneId.Value, layerName);
                        packet.Complete();
                    }
                    else viewModel.Scene.AddLayer(sceneId.Value, layerName);
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    // Only argument and invalid-operation failures are caught per file; any other
                    // exception jumps to the outer catch and stops the remaining files.
                    Engine.Diagnostics.DiagnosticsLogger.Warn("FileDrop", $"Dropped layer import {filePath} failed: {exception.Message}");
                    _notificationService.ShowWarning(
                        Localization.LocalizationManager.Instance.Get("MainWindow.CommandFailed"),
                        exception.Message);
                }
                // Set once per processed file, including one whose AddLayer failed.
                e.Handled = true;
            }
        }
        catch (Exception exception)
        {
            Engine.Diagnostics.DiagnosticsLogger.Warn("FileDrop", $"Dropped file import failed: {exception.Message}");
            _notificationService.ShowWarning(
                Localization.LocalizationManager.Instance.Get("MainWindow.CommandFailed"),
                exception.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the busy flag never stays
            // raised.
            _fileDropBusy = false;
        }
    }
}
