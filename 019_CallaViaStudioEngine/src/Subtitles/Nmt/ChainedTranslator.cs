/*
 * Runs translators in sequence as one translator, feeding each leg's output into the next, and
 * owns the legs, disposing each of them when the chain is disposed.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Subtitles.Nmt;

/// <summary>
/// Составной переводчик через универсальный язык: <c>src→pivot→dst</c> (напр. de→ru→uk).
/// Плечи идут по порядку; вывод предыдущего плеча — вход следующего.
/// Пустой результат любого плеча обрывает цепочку.
/// </summary>
public sealed class ChainedTranslator : ITranslator
{
    private readonly ITranslator[] _legs;
    private volatile bool _disposed;

    public ChainedTranslator(IReadOnlyList<ITranslator> legs)
    {
        ArgumentNullException.ThrowIfNull(legs);
        if (legs.Count == 0)
        {
            throw new ArgumentException("маршрут перевода пуст — нужно ≥1 плечо", nameof(legs));
        }
        _legs = new ITranslator[legs.Count];
        for (var i = 0; i < legs.Count; i++)
        {
            // The legs are copied into a private array, so later changes to the caller's list
            // don't alter the route; a null entry fails here with its index, e.g. "плечо 1 =
            // null".
            _legs[i] = legs[i] ?? throw new ArgumentException($"плечо {i} = null", nameof(legs));
        }
    }

    public string Translate(string text)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var current = text;
        foreach (var leg in _legs)
        {
            current = leg.Translate(current);
            // An empty or null result stops the chain. With de→ru→uk, if de→ru returns "" then
            // ru→uk is never called and "" is returned.
            if (string.IsNullOrEmpty(current))
            {
                return string.Empty;
            }
        }
        return current;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (var leg in _legs)
        {
            // Each leg is disposed in its own try, so a leg that throws is logged as a warning and
            // the remaining legs are still disposed.
            try { leg.Dispose(); }
            catch (Exception ex) { DiagnosticsLogger.Warn(nameof(ChainedTranslator), "сбой Dispose плеча: " + ex.Message); }
        }
    }
}
