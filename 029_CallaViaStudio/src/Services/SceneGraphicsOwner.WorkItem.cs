namespace CallaVia.Studio.Services;

internal sealed partial class SceneGraphicsOwner
{
    private sealed partial class WorkItem
    {
        /// <summary>
        /// Runs on the graphics thread. A failing command faults only its own task; the worker
        /// keeps serving the queue.
        /// </summary>
        internal void Execute()
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                Cancel(_cancellationToken);
                return;
            }
            try
            {
                using (new ExecutionScope(_owner))
                    _operation();
                _completion.TrySetResult();
            }
            catch (OperationCanceledException cancellation) when (_expectedCancellation?.Invoke(cancellation) == true)
            {
                _completion.TrySetCanceled(cancellation.CancellationToken);
            }
            catch (Exception failure)
            {
                Fail(failure);
            }
        }
    }
}
