/*
 * Handles files dropped onto the main window, and provides helpers that pause and restore the
 * portable preview and stop recording outputs before workspaces close. A drop is checked, its file
 * list is snapshotted, and each entry is imported in order. Presentations and documents go through
 * the view model. Browser pages, 3D models, images and other media become undoable elements in the
 * current scene. Around each awaited step the loop checks that the same document and scene are
 * still active, and stops the rest of the batch if not. The detach scopes hand over what they hold
 * only on their first Dispose.
 */
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.AiImages;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.MediaPicker;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio;

public partial class MainWindow
{
    /// <summary>
    /// Disposable token that holds a preview scope and a projection scope and passes both to
    /// ReleasePortableDisplayScopes when disposed.
    /// </summary>
    private sealed class PortableDisplayDetachScope : IDisposable
    {
        private IDisposable? _preview;
        private IDisposable? _projections;

        internal PortableDisplayDetachScope(IDisposable? preview, IDisposable? projections)
        {
            _preview = preview;
            _projections = projections;
        }

        /// <summary>
        /// Interlocked.Exchange empties each field as it is read, so a second Dispose passes only
        /// nulls and cannot release the same scope twice.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.VerifyAccess();
            ReleasePortableDisplayScopes(
                Interlocked.Exchange(ref _preview, null),
                Interlocked.Exchange(ref _projections, null),
                null);
        }
    }

    /// <summary>
    /// Token returned by DetachPortablePreviewAsync that resumes the canvas preview when disposed.
    /// </summary>
    private sealed class PortablePreviewDetachScope : IDisposable
    {
        private SceneCanvas? _canvas;

        public PortablePreviewDetachScope(SceneCanvas? canvas)
        {
            _canvas = canvas;
        }

        public void Dispose()
        {
            // Exchanging the field with null means only the first Dispose resumes the canvas;
            // later calls find null and do nothing.
            Interlocked.Exchange(ref _canvas, null)?.ResumePortablePreview();
        }
    }

    /// <summary>
    /// Suspends the canvas preview and detaches the portable preview. If either
    /// step fails, the canvas preview is resumed before the failure surfaces.
    /// </summary>
    private static async Task<IDisposable> DetachPortablePreviewAsync(SceneCanvas? canvas, ScenePreviewControl? preview)
    {
        // The canvas and preview are touched directly, so this must start on the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        try
        {
            if (canvas != null)
                await canvas.SuspendPortablePreviewAsync();
            if (preview != null)
                await preview.DetachPortableAsync();
        }
        catch (Exception detachFailure)
        {
            try
            {
                canvas?.ResumePortablePreview();
            }
            catch (Exception resumeFailure)
            {
                // When both the detach and the recovery fail, both exceptions are kept so neither
                // cause is lost.
                throw new AggregateException("Portable preview retirement and resumption failed.", detachFailure, resumeFailure);
            }
            // When resuming succeeds, the original detach exception is rethrown with its stack
            // intact.
            throw;
        }

        // On success the caller owns this scope, and disposing it resumes the canvas preview that
        // was suspended above.
        return new PortablePreviewDetachScope(canvas);
    }

    /// <summary>
    /// Runs as an async void event handler, so every failure inside the loop is caught, logged and
    /// shown instead of escaping.
    /// </summary>
    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        // Drops that carry no file data and cannot be read are left unhandled for other handlers.
        if (!e.DataTransfer.Contains(DataFormat.File) && !ReadFileDrop(e))
            return;

        e.Handled = true;
        // From here on the event is marked handled; a drop the window cannot take now, or cannot
        // read, is refused with no effect and the pending drop state is cleared.
        if (!CanAcceptFileDrop() || !ReadFileDrop(e))
        {
            e.DragEffects = DragDropEffects.None;
            ClearFileDrop();
            return;
        }

        // The file list is captured before ClearFileDrop runs further down, so the loop works on
        // its own snapshot.
        var files = _fileDropFiles;
        var document = viewModel.Workspace.ActiveDocument;
        var dropScene = document?.Project.CurrentScene;
        // dropScene stays fixed as the scene under the cursor, while expectedScene moves forward
        // as imports change the current scene.
        var expectedScene = dropScene;
        // The cursor position is turned into scene coordinates only when a scene is open;
        // otherwise later inserts fall back to the scene centre.
        Vector2D? dropPoint = dropScene != null
            ? GetFileDropScenePoint(e.GetPosition(this), dropScene.Metadata.Size)
            : null;
        var token = _lifetimeCancellation.Token;
        // Link is shown only when every item is a browser entry and Copy is not already among the
        // effects; any other drop shows Copy.
        e.DragEffects = files.All(file => file.Item2 == FileDropKind.Browser) && !e.DragEffects.HasFlag(DragDropEffects.Copy)
            ? DragDropEffects.Link
            : DragDropEffects.Copy;
        ClearFileDrop();
        // _fileDropBusy stays true for the whole batch and is reset in the finally block, even on
        // failure or cancellation.
        _fileDropBusy = true;

        try
        {
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                // Stops the remaining files if the window is closing workspaces or the user
                // switched document or scene since the previous step.
                if (_workspacesClosing || document != viewModel.Workspace.ActiveDocument || expectedScene != document?.Project.CurrentScene)
                    break;

                try
                {
                    // Browser entries are not local paths, so only other kinds are checked;
                    // File.Exists runs off the UI thread.
                    if (file.Item2 != FileDropKind.Browser && !await Task.Run(() => File.Exists(file.Item1), token))
                        throw new FileNotFoundException(LocalizationManager.Instance.Get("FileDrop_FileMissing"), file.Item1);

                    // Checked again because the user may have changed the active document or scene
                    // during the await above.
                    if (document != viewModel.Workspace.ActiveDocument || expectedScene != document?.Project.CurrentScene)
                        break;

                    if (file.Item2 == FileDropKind.Presentation)
                    {
                        // If opening the presentation reports false, the rest of the batch is
                        // skipped; otherwise later files target the newly active document.
                        if (!await viewModel.OpenPresentationFromExternalRequestAsync(file.Item1))
                            break;
                        document = viewModel.Workspace.ActiveDocument;
                    }
                    else if (file.Item2 == FileDropKind.Document)
                    {
                        // An imported document can replace both the active document and its
                        // current scene, so both baselines are updated.
                        await viewModel.ImportDocumentFromPathAsync(file.Item1);
                        document = viewModel.Workspace.ActiveDocument;
                        expectedScene = document?.Project.CurrentScene;
                    }
                    else
                    {
                        // Media-like files need a document and scene to land in; if none is
                        // available after this call, the batch stops.
                        await viewModel.EnsureDocumentForImportAsync();
                        var targetDocument = viewModel.Workspace.ActiveDocument;
                        var targetScene = targetDocument?.Project.CurrentScene;
                        if (targetDocument == null || targetScene == null)
                            break;

                        document = targetDocument;
                        // The drop point is reused only when the target is the scene that was
                        // under the cursor. Otherwise the item is centred, for example at (960,
                        // 540) in a 1920x1080 scene.
                        var position = dropScene == targetScene && dropPoint.HasValue
                            ? dropPoint.Value
                            : new Vector2D(targetScene.Metadata.Size.Width / 2d, targetScene.Metadata.Size.Height / 2d);
                        var services = App.Services ?? throw new InvalidOperationException("Application services are unavailable.");

                        // The drop only lands while the same document and scene stay active.
                        Func<bool> isCurrentTarget = () =>
                            !token.IsCancellationRequested
                            && !_workspacesClosing
                            && targetDocument.State == default
                            && targetDocument == viewModel.Workspace.ActiveDocument
                            && targetScene == targetDocument.Project.CurrentScene;

                        bool applied;
                        if (file.Item2 == FileDropKind.Browser)
                        {
                            applied = isCurrentTarget();
                            if (applied)
                            {
                                // The browser element is placed at the drop position above every
                                // existing element and added through the undo stack.
                                var browser = BrowserDropRouting.CreateElement(file.Item1, targetScene.Metadata.Size, position);
                                browser.ZIndex = UndoableSceneOperations.TopZIndex(targetScene);
                                targetDocument.UndoServices.UndoableOps.AddElement(targetScene, browser);
                            }
                        }
                        else if (file.Item2 == FileDropKind.Model)
                        {
                            applied = isCurrentTarget();
                            if (applied)
                            {
                                // The model box is capped at 960x540 and never larger than the
                                // scene, centred on the position. A 1280x720 scene centred at
                                // (640, 360) gives Rect2D(160, 90, 960, 540).
                                double width = Math.Min(960d, targetScene.Metadata.Size.Width);
                                double height = Math.Min(540d, targetScene.Metadata.Size.Height);
                                targetDocument.UndoServices.UndoableOps.AddElement(
                                    targetScene,
                                    new SceneElement(
                                        Guid.NewGuid().ToString(),
                                        ElementType.Model3D,
                                        new Rect2D(position.X - width / 2d, position.Y - height / 2d, width, height),
                                        new Model3DProperties { SourcePath = file.Item1 })
                                    { ZIndex = UndoableSceneOperations.TopZIndex(targetScene) });
                            }
                        }
                        else if (file.Item2 == FileDropKind.Image)
                        {
                            // The image target gets isCurrentTarget so it can drop the insert if
                            // the document or scene changes while the file is processed, and posts
                            // its callbacks to the UI thread.
                            applied = await new SceneImageInsertTarget(
                                services.GetRequiredService<IEditorImageDownloader>(),
                                targetDocument.Project,
                                targetDocument.StorageContext.ResourceManager,
                                targetDocument.UndoServices.UndoableOps,
                                action => Dispatcher.UIThread.Post(action),
                                targetScene,
                                position,
                                isCurrentTarget,
                                true).ApplyFromFileAsync(file.Item1, token);
                        }
                        else
                        {
                            // Any kind not matched above is handled as other media through the
                            // media insert target.
                            applied = await new SceneMediaInsertTarget(
                                services.GetRequiredService<IEditorMediaDownloader>(),
                                targetDocument.Project,
                                targetDocument.StorageContext.ResourceManager,
                                targetDocument.UndoServices.UndoableOps,
                                action => Dispatcher.UIThread.Post(action),
                                targetScene,
                                position,
                                isCurrentTarget).ApplyFromFileAsync(file.Item1, token);
                        }

                        // A target that changed during the insert ends the batch quietly, without
                        // an error.
                        if (!isCurrentTarget())
                            break;
                        // The target is still current but nothing was inserted, so this is
                        // reported as an import failure for this file.
                        if (!applied)
                            throw new InvalidOperationException(LocalizationManager.Instance.Get("FileDrop_ImportFailed"));
                    }

                    // Resets the baseline so the next file is checked against the scene left by
                    // this import.
                    expectedScene = document?.Project.CurrentScene;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of the window lifetime token ends the loop; any other
                    // OperationCanceledException is reported below like other errors.
                    break;
                }
                catch (Exception ex)
                {
                    // A failure is logged and shown with the file name, and the loop moves on to
                    // the next file.
                    DiagnosticsLogger.Error("FileDrop", ex);
                    App.Services?.GetService<INotificationService>()?.ShowError(
                        LocalizationManager.Instance.Get("FileDrop_Error"),
                        Path.GetFileName(file.Item1) + ": " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            _fileDropBusy = false;
            ClearFileDrop();
        }
    }

    /// <summary>
    /// Stops every recording output before workspaces close. A finalization that
    /// outlasts the observation timeout is handed off and surfaces as a
    /// TimeoutException so the caller can keep the window open.
    /// </summary>
    private async Task<IDisposable?> StopAllRecordingOutputsForWorkspaceCloseAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Only the concrete RecordingService can stop outputs here; with any other service there
        // is nothing to stop and null is returned.
        if (_recordingService is not RecordingService recordingService)
            return null;

        // A finalization from an earlier close is still running, so this close fails at once with
        // a timeout.
        if (_pendingCloseOutputFinalization != null)
            throw new TimeoutException(LocalizationManager.Instance.Get("RecordingFinalizationDelayed"));

        var finalization = recordingService.StopAllOutputsForWorkspaceCloseAsync();
        // Kept in the field so a second close attempt during the wait hits the check above.
        _pendingCloseOutputFinalization = finalization;
        var releasedLate = false;
        try
        {
            try
            {
                // Returns the finalization result if it finishes within the observation timeout.
                return await finalization.WaitAsync(RecordingService.StopObservationTimeout);
            }
            catch (TimeoutException)
            {
            }

            // The TimeoutException may have come from the finalization itself, or it finished just
            // after the timeout; awaiting it again returns the result or rethrows its own error.
            if (finalization.IsCompleted)
            {
                try
                {
                    return await finalization;
                }
                catch (TimeoutException inner)
                {
                    throw new TimeoutException(LocalizationManager.Instance.Get("RecordingFinalizationDelayed"), inner);
                }
            }

            // The pending field is left set so later close attempts keep failing until the
            // handed-off finalization is released.
            releasedLate = true;
            ReleaseLateCloseOutputFinalizationAsync(finalization);
            throw new TimeoutException(LocalizationManager.Instance.Get("RecordingFinalizationDelayed"));
        }
        finally
        {
            // In every other outcome, including a result or an exception, the pending finalization
            // is cleared.
            if (!releasedLate)
                _pendingCloseOutputFinalization = null;
        }
    }
}
