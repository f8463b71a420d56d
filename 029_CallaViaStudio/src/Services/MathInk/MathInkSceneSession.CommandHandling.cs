/*
 * Hooks on the undo manager's commands. A command that starts cancels queued recognition. A
 * command that finishes or fails drops candidates that are gone, refreshes subscriptions and
 * schedules an immediate pass.
 */
using Avalonia.Threading;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.MathInk;

internal sealed partial class MathInkSceneSession
{
    private void OnCommandStarting(object? sender, CommandExecutedEventArgs args)
    {
        if (_disposed || _mutating != 0) return;
        // Any command may change groups or styles that pending work has already read.
        CancelWork();
    }

    private void OnCommandCompleted(object? sender, CommandExecutedEventArgs args)
    {
        if (_disposed || _mutating != 0) return;
        if (args.Action == CommandAction.Execute)
            _candidates.RemoveWhere(candidate => !_scene.Elements.Contains(candidate));
        RefreshSubscriptions();
        Schedule(immediate: true, includeNew: _candidates.Count > 0);
    }

    private void CancelWork()
    {
        // Raising the generation makes work that is already past its token checks drop its result,
        // because BuildRequests, CanApply and ReportErrorAsync all compare it.
        _generation++;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
    }
}
