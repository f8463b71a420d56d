/*
 * Tracks whether capture is recovering from a recoverable fault or holds a terminal failure. Once
 * a fatal failure is recorded it prevails: IsRecovering reads false, and ThrowIfFatal rethrows it
 * with its original stack trace. ClearAfterPacket resets only the recovering flag, never the
 * terminal failure.
 */
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed class WasapiCaptureFaultState
{
    private int _recovering;
    private ExceptionDispatchInfo? _terminalFailure;

    internal bool IsRecovering => Volatile.Read(ref _recovering) != 0 && Volatile.Read(ref _terminalFailure) is null;
    internal bool HasFailure => IsRecovering || Volatile.Read(ref _terminalFailure) is not null;

    internal void ReportRecoverable(WasapiCaptureUnavailableException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Volatile.Write(ref _recovering, 1);
    }

    internal void ReportFatal(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Volatile.Write(ref _terminalFailure, ExceptionDispatchInfo.Capture(failure));
        Volatile.Write(ref _recovering, 0);
    }

    internal void ClearAfterPacket() => Volatile.Write(ref _recovering, 0);

    internal void ThrowIfFatal() => Volatile.Read(ref _terminalFailure)?.Throw();
}
