/*
 * Remembers an object by reference without keeping it alive, and reports whether a later candidate
 * is that same, still-live object.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

internal readonly struct WeakIdentity<T> where T : class
{
    private readonly WeakReference<T>? _reference;

    private WeakIdentity(WeakReference<T> reference)
    {
        _reference = reference;
    }

    /// <summary>
    /// When previous still matches, it is returned unchanged and no new WeakReference is allocated.
    /// A default or collected previous is captured afresh.
    /// </summary>
    internal static WeakIdentity<T> Capture(T target, in WeakIdentity<T> previous)
    {
        ArgumentNullException.ThrowIfNull(target);
        return previous.Matches(target)
            ? previous
            : new WeakIdentity<T>(new WeakReference<T>(target));
    }

    internal bool Matches(T candidate) =>
        candidate is not null &&
        _reference is not null &&
        _reference.TryGetTarget(out T? referenced) &&
        ReferenceEquals(referenced, candidate);
}
