/*
 * Configures, at most once, a wrapper that GPU preparation work runs inside, then freezes that
 * choice with Seal. Execute refuses to run before sealing. After sealing it calls the preparation
 * directly if no wrapper was set, or passes it to the wrapper. The wrapper is read under _gate but
 * invoked outside it, so preparation never holds the lock.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Processing that starts D3D work owns the device for its full submission span.
/// It does not own final readback or encoder mutation.
/// </summary>
internal sealed class NativeGpuPreparationScope
{
    private readonly Lock _gate = new();
    private Action<Action>? _scope;
    private bool _sealed;

    internal void Set(Action<Action> scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        using (_gate.EnterScope())
        {
            // A second Set, or any Set after Seal, throws. Sealing without ever calling Set is
            // allowed.
            if (_sealed || _scope is not null)
            {
                throw new InvalidOperationException(
                    "GPU preparation scope must be configured once before output start.");
            }
            _scope = scope;
        }
    }

    internal void Seal()
    {
        using (_gate.EnterScope())
        {
            _sealed = true;
        }
    }

    internal void Execute(Action preparation)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        Action<Action>? scope;
        using (_gate.EnterScope())
        {
            if (!_sealed)
            {
                throw new InvalidOperationException(
                    "GPU preparation cannot execute before output start seals its ownership scope.");
            }
            scope = _scope;
        }
        if (scope is null) preparation();
        else scope(preparation);
    }
}
