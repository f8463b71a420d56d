/*
 * Forces a layout pass and then waits until the compositor has rendered the resulting frame,
 * turning each failure into a SceneCommitException with a short code. Callers can tell a missing
 * compositor, a timeout and a render failure apart by Code, while their own cancellation still
 * surfaces as OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpUiSceneCommit
{
    internal static async Task CommitAsync(TopLevel root, CancellationToken ct)
    {
        root.UpdateLayout();
        var compositor = ElementComposition.GetElementVisual(root)?.Compositor
            ?? throw new SceneCommitException("UI_SCENE_UNAVAILABLE");
        var rendered = compositor.RequestCompositionBatchCommitAsync().Rendered;
        // Observes the exception of a faulted render, so it is not left unobserved when the wait
        // below has already given up.
        _ = rendered.ContinueWith(static failed => _ = failed.Exception,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            await Dispatcher.UIThread.AwaitWithPriority(
                rendered.WaitAsync(deadline.Token), DispatcherPriority.Input);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only cancellation that the caller did not request lands here, which includes the
            // two-second deadline firing.
            throw new SceneCommitException("UI_SCENE_TIMEOUT");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new SceneCommitException("UI_SCENE_FAILED");
        }
    }

    internal sealed class SceneCommitException(string code) : InvalidOperationException(code)
    {
        internal string Code { get; } = code;
    }
}
