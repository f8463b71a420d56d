/*
 * Adapts a SceneElement to the filter chain host interface: reads and replacements go straight to
 * the element, and its ElementChanged event is narrowed to FiltersChanged. The constructor
 * subscribes to the element and Dispose unsubscribes, so the host must be disposed to release that
 * handler.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.ViewModels.Filters;

namespace CallaVia.Studio.ViewModels.Filters;

/// <summary>
/// Хост цепочки фильтров над <see cref="SceneElement.Filters"/>: коммит проходит через
/// <see cref="SceneElement.ReplaceFilters"/>, изменения объекта извне доходят до редактора событием.
/// </summary>
public sealed class SceneElementFilterHost : IFilterChainHost, IDisposable
{
    private readonly SceneElement _element;

    public SceneElementFilterHost(SceneElement element, string? displayName = null)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
        // Without a given name, the element's type name is used.
        DisplayName = displayName ?? element.Type.ToString();
        _element.ElementChanged += OnElementChanged;
    }

    public string DisplayName { get; }

    public IReadOnlyList<FilterConfig> Filters => _element.Filters;

    public void ReplaceFilters(IEnumerable<FilterConfig> filters) => _element.ReplaceFilters(filters);

    public event Action? FiltersChanged;

    private void OnElementChanged(SceneElement sender, string property)
    {
        // Only changes to the Filters and Batch properties are forwarded. The event carries no
        // details, so listeners read Filters again.
        if (property is "Filters" or "Batch")
        {
            FiltersChanged?.Invoke();
        }
    }

    public void Dispose() => _element.ElementChanged -= OnElementChanged;
}
