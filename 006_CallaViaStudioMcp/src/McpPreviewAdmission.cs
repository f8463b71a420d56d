/*
 * Admits one preview at a time: TryEnter atomically claims a 0-to-1 flag, returning a lease whose
 * disposal resets it, or null if it is held.
 */
namespace CallaVia.Studio.Mcp;

public sealed class McpPreviewAdmission
{
    private int _active;

    public IDisposable? TryEnter()
    {
        return Interlocked.CompareExchange(ref _active, 1, comparand: 0) == 0 ? new Lease(this) : null;
    }

    private sealed class Lease(McpPreviewAdmission owner) : IDisposable
    {
        public void Dispose()
        {
            // Nulling the owner makes a repeated Dispose a no-op, so it cannot clear a later
            // holder's flag.
            var current = Interlocked.Exchange(ref owner, null);
            if (current is not null) Volatile.Write(ref current._active, 0);
        }
    }
}
