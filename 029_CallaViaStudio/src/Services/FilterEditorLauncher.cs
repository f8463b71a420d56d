using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Filters;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.ViewModels.Filters;

namespace CallaVia.Studio.Services;

/// <summary>Opens the filter editor window for an element's <c>Filters</c> chain. Uses the
/// main window as Avalonia owner when there is one.</summary>
public sealed class FilterEditorLauncher : IFilterEditorLauncher
{
    private readonly FilterRegistry _registry;
    /// <summary>
    /// One window per key; entries are removed when their window closes.
    /// </summary>
    private readonly Dictionary<object, FilterEditorWindow> _open = new();

    public FilterEditorLauncher(FilterRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <summary>Convenience over <see cref="OpenForHost"/> for a scene element (keyed by the element, the
    /// host bound to it). Null element → no-op.</summary>
    public void OpenFor(SceneElement element, string? elementName = null)
    {
        if (element is null)
        {
            return;
        }

        // The element itself is the key, so reopening for the same element reuses its window.
        OpenForHost(() => new SceneElementFilterHost(element, elementName), element);
    }

    public void OpenForHost(Func<IFilterChainHost> hostFactory, object windowKey)
    {
        if (hostFactory is null || windowKey is null)
        {
            return;
        }

        // One window per key — bring the open one to the front instead of stacking duplicates.
        if (_open.TryGetValue(windowKey, out var existing))
        {
            // A hidden window left in the map is dropped and replaced by a new one.
            if (existing.IsVisible) { WindowActivation.BringToFront(existing); return; }
            _open.Remove(windowKey);
        }

        var vm = new FilterEditorViewModel(hostFactory.Invoke(), _registry);
        var window = new FilterEditorWindow(vm);
        _open[windowKey] = window;
        // Closing removes the key before disposing the view model, so a reopen after close builds
        // a fresh window.
        window.Closed += (_, _) =>
        {
            _open.Remove(windowKey);
            vm.Dispose();
        };

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            // Shown modal to the main window; the returned task is not awaited, so this method
            // returns at once.
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
