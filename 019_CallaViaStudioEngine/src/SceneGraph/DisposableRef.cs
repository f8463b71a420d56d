/*
 * Wraps one disposable resource in a reference count that starts at 1 and disposes the resource
 * once, when the count reaches zero. AddRef and Dispose both change the count in a
 * compare-and-swap loop, so concurrent callers cannot lose an update.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// 线程安全、引用计数资源句柄。
/// 用于跨管线段共享的已分配帧/Bitmap，避免 GC finalizer 竞争。
/// </summary>
public sealed class DisposableRef : IDisposable
{
    private IDisposable? _resource;
    private volatile int _refCount;
    private readonly string _debugName;

    public DisposableRef(IDisposable resource, string debugName = "")
    {
        _resource = resource ?? throw new ArgumentNullException(nameof(resource));
        _refCount = 1;
        _debugName = debugName;
    }

    /// <summary>引用计数（线程安全读取）。</summary>
    public int RefCount => _refCount;

    /// <summary>增加引用计数，返回 this 方便链式调用。</summary>
    public DisposableRef AddRef()
    {
        int oldCount, newCount;
        do
        {
            oldCount = _refCount;
            // A count at zero is final: after the last release, AddRef throws instead of reviving
            // a resource that is already disposed.
            if (oldCount <= 0)
                throw new ObjectDisposedException(
                    nameof(DisposableRef),
                    "Cannot AddRef on disposed ref: " + _debugName);
            newCount = oldCount + 1;
        } while (Interlocked.CompareExchange(ref _refCount, newCount, oldCount) != oldCount);
        return this;
    }

    /// <summary>释放一次引用，最后一次引用释放时销毁资源。</summary>
    public void Dispose()
    {
        int oldCount, newCount;
        do
        {
            oldCount = _refCount;
            // Extra Dispose calls after the count hits zero return quietly, so over-release never
            // goes negative.
            if (oldCount <= 0)
                return;
            newCount = oldCount - 1;
        } while (Interlocked.CompareExchange(ref _refCount, newCount, oldCount) != oldCount);

        // Only the call that moved the count from 1 to 0 gets here. For example, after one AddRef
        // the count is 2, and the resource is disposed on the second Dispose.
        if (oldCount == 1) // 最后一次 Dispose
        {
            var resource = _resource;
            _resource = null;
            resource?.Dispose();
        }
    }
}
