/*
 * Disposable calibration reset process: exit state, exit code, a cancellable wait, and kill.
 */
namespace CallaVia.Studio.Services;

interface ICalibrationResetProcess : IDisposable
{
    bool HasExited { get; }

    int ExitCode { get; }

    Task WaitForExitAsync(CancellationToken cancellationToken);

    void Kill(bool entireProcessTree);
}
