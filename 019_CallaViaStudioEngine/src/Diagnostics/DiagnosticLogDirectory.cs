using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Holds a handle on the diagnostics directory and opens its files for reading.
/// Dispose releases the handle; later reads are refused.
/// </summary>
public sealed class DiagnosticLogDirectory : IDisposable
{
    private readonly RecordingDirectoryAuthority _authority;
    private readonly Lock _gate = new();
    private bool _disposed;

    public DiagnosticLogDirectory(string directory)
    {
        // createIfMissing is false, so a missing diagnostics directory makes construction fail
        // instead of creating the folder.
        _authority = RecordingDirectoryAuthority.Acquire(Path.GetFullPath(directory), createIfMissing: false);
    }

    public FileStream OpenRead(string fileName)
    {
        using var _ = _gate.EnterScope();
        // Use-after-close cannot reopen diagnostics from the held OS handle.
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _authority.OpenRead(fileName);
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_disposed)
        {
            return;
        }

        // The flag is set before the handle is released, and repeated calls return early, so the
        // handle is disposed only once.
        _disposed = true;
        _authority.Dispose();
    }
}
