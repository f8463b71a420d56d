namespace CallaVia.Studio.Services;

/// <summary>
/// Lets one native 3D import run at a time; the others wait their turn or give up when cancelled.
/// </summary>
internal sealed class NativeModel3DImportAdmission
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal async Task<T> RunAsync<T>(Func<Task<T>> import, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(import);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await import().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
