namespace CallaVia.Studio.Startup;

/// <summary>
/// A named system mutex held for the life of the primary instance. A later launch under the same
/// name gets a lease that is not primary and owns nothing.
/// </summary>
internal sealed class SingleInstanceLease : IDisposable
{
    internal const string DefaultName = "CallaVia.Studio.Instance";
    private Mutex? _mutex;

    private SingleInstanceLease(Mutex? mutex) => _mutex = mutex;

    internal bool IsPrimary => _mutex is not null;

    internal static SingleInstanceLease TryAcquire(string? name)
    {
        var mutex = new Mutex(true, string.IsNullOrEmpty(name) ? DefaultName : name, out var createdNew);
        if (createdNew)
            return new SingleInstanceLease(mutex);
        mutex.Dispose();
        return new SingleInstanceLease(null);
    }

    public void Dispose()
    {
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is null)
            return;
        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        mutex.Dispose();
    }
}

/// <summary>What a second launch hands to the running instance.</summary>
internal sealed record SingleInstanceLaunchRequest(string? StartupFilePath);
