using Avalonia.Threading;

namespace CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// Marshals Cloud status projection mutation to the workspace's Avalonia UI thread.
/// </summary>
public sealed class AvaloniaCloudSyncUiDispatcher : ICloudSyncUiDispatcher
{
    /// <summary>
    /// A private constructor means Instance is the only way to obtain this bridge.
    /// </summary>
    private AvaloniaCloudSyncUiDispatcher()
    {
    }

    /// <summary>Gets the production Avalonia dispatcher marshaling bridge.</summary>
    public static AvaloniaCloudSyncUiDispatcher Instance { get; } = new();

    /// <inheritdoc />
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    /// <inheritdoc />
    public void Post(Action action)
    {
        // Null is rejected here rather than when the queued item runs later on the UI thread.
        ArgumentNullException.ThrowIfNull(action);
        Dispatcher.UIThread.Post(action);
    }
}
