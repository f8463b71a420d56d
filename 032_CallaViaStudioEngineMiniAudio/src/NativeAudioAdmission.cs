/*
 * Admission state that moves Closed to Starting to Active and back to Closed through atomic swaps.
 * BeginStart throws unless the state is Closed, and TryActivate succeeds only from Starting, so a
 * Close in between makes activation fail.
 */
namespace CallaVia.Studio.Engine.MiniAudio;

internal sealed class NativeAudioAdmission
{
    private const int Closed = 0;
    private const int Starting = 1;
    private const int Active = 2;
    private int _state;

    internal bool IsActive => Volatile.Read(ref _state) == Active;

    internal void BeginStart()
    {
        if (Interlocked.CompareExchange(ref _state, Starting, Closed) != Closed)
            throw new InvalidOperationException("The previous native audio epoch has not closed admission.");
    }

    internal bool TryActivate() => Interlocked.CompareExchange(ref _state, Active, Starting) == Starting;

    internal void Close() => Interlocked.Exchange(ref _state, Closed);
}
