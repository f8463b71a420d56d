/*
 * Holds a projection window until disposed; the first disposal starts the release callback once,
 * and repeat disposals await that same task.
 */
namespace CallaVia.Studio.ViewModels.Managers;

internal sealed class CalibrationProjectionLease : IAsyncDisposable
{
   private readonly Func<Task> _release;
   private Task? _releaseTask;

   public CalibrationProjectionLease(Controls.ProjectionWindow window, Func<Task> release)
   {
      _release = release;
      Window = window;
   }

   internal Controls.ProjectionWindow Window { get; }

   public ValueTask DisposeAsync()
      => new(_releaseTask ?? (_releaseTask = ReleaseAsync()));

   private async Task ReleaseAsync()
   {
      // Yielding first runs the callback as a continuation instead of inside the DisposeAsync
      // call.
      await Task.Yield();
      await _release();
   }
}
