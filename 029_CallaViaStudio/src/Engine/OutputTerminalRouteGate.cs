namespace CallaVia.Studio.Engine;

/// <summary>
/// Routes an output's first terminal failure to its owner. Until <see cref="Publish"/> gives the
/// output id the gate is closed: the first failure is kept (and raised through <see cref="Yield"/>)
/// and routed when the id is published. After <see cref="Abandon"/> nothing is routed.
/// </summary>
internal sealed class OutputTerminalRouteGate
{
    private readonly Lock _lock = new();
    private readonly Action<int, Exception> _route;
    private Exception? _pending;
    private int _outputId;
    private bool _published;
    private bool _routed;
    private bool _abandoned;

    internal OutputTerminalRouteGate(Action<int, Exception> route)
    {
        _route = route ?? throw new ArgumentNullException(nameof(route));
    }

    /// <summary>Raised for a failure that arrives before the output id is published.</summary>
    internal event Action<Exception>? Yield;

    internal void Observe(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        int id = 0;
        lock (_lock)
        {
            if (_abandoned || _routed) return;
            if (_published)
            {
                _routed = true;
                id = _outputId;
            }
            else if (_pending is null) _pending = failure;
            else return;
        }
        if (id != 0) _route(id, failure);
        else Yield?.Invoke(failure);
    }

    internal void Publish(int outputId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputId);
        Exception? pending;
        lock (_lock)
        {
            if (_abandoned || _published) return;
            _published = true;
            _outputId = outputId;
            pending = _pending;
            _pending = null;
            if (pending is not null) _routed = true;
        }
        if (pending is not null) _route(outputId, pending);
    }

    internal void Abandon()
    {
        lock (_lock)
        {
            _abandoned = true;
            _pending = null;
        }
    }
}
