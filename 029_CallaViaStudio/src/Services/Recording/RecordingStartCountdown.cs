/*
 * Counts down whole seconds before recording, reporting each remaining value and then waiting one
 * second on the given TimeProvider. PublishAsync is one such reporter: it writes the value to the
 * status view model on the Avalonia UI thread.
 */
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Recording;

internal static class RecordingStartCountdown
{
    internal static async Task PublishAsync(
        RecordingStatusViewModel status, int seconds, CancellationToken token) =>
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => status.CountdownSeconds = seconds,
            Avalonia.Threading.DispatcherPriority.Render,
            token);

    internal static async Task RunAsync(
        int seconds,
        TimeProvider timeProvider,
        Func<int, CancellationToken, Task>? report,
        CancellationToken cancellationToken)
    {
        // For example, 3 seconds reports 3, 2 and 1, with a delay after each. Zero or negative
        // values skip the loop.
        for (var remaining = seconds; remaining > 0; remaining--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (report is not null) await report(remaining, cancellationToken).ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(1), timeProvider, cancellationToken).ConfigureAwait(false);
        }

        // This check after the last delay makes a cancellation near the end still throw.
        cancellationToken.ThrowIfCancellationRequested();
    }
}
