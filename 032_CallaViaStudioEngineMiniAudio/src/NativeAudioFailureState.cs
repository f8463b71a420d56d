namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// The last failure of a device; an unavailable backend is recorded once until a start drains it.
/// </summary>
internal sealed class NativeAudioFailureState
{
    private Exception? _current;
    private int _unavailableReported;

    internal Exception? Current => Volatile.Read(ref _current);

    internal void Record(Exception failure) => Volatile.Write(ref _current, failure);

    internal bool TryRecordUnavailable(NativeAudioUnavailableException failure)
    {
        Record(failure);
        return Interlocked.Exchange(ref _unavailableReported, 1) == 0;
    }

    internal void ResetAfterDrain()
    {
        Volatile.Write(ref _current, null);
        Volatile.Write(ref _unavailableReported, 0);
    }
}
