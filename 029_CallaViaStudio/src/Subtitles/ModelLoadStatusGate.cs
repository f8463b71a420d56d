namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Serializes asynchronous model-load notifications with the owner's shutdown signal. A
/// progress callback already retaining its old delegate may call the gate after the viewer
/// model has been cleared; suppressing it there prevents closed-model UI access.
/// </summary>
public sealed class ModelLoadStatusGate
{
    private readonly Lock _lock = new();
    private bool _finished;

    public bool IsFinished
    {
        get
        {
            // Read under the lock so it agrees with the flag seen by publish calls.
            using (_lock.EnterScope()) return _finished;
        }
    }

    public bool TryPublishProgress(Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        using var scope = _lock.EnterScope();
        // Once the final status is published, later progress calls are dropped and report false.
        if (_finished) return false;
        publish();
        return true;
    }

    public void PublishFinal(Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        using var scope = _lock.EnterScope();
        // Set before publish, inside the lock, so no progress call can run after or interleave
        // with the final one.
        _finished = true;
        publish();
    }
}
