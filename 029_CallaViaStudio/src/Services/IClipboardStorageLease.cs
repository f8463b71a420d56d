namespace CallaVia.Studio.Services;

/// <summary>
/// Owns one clipboard payload's scratch storage, stream ownership marker, and
/// source-handle registry. Disposing the lease releases those process resources
/// without marking the clipboard generation as stale.
/// </summary>
public interface IClipboardStorageLease : IDisposable
{
    /// <summary>
    /// The context is the storage the lease owns.
    /// </summary>
    ProjectStorageContext Context { get; }
}
