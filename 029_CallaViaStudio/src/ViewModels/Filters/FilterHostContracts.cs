/*
 * Hosts that hold a replaceable list of filters and raise FiltersChanged, plus virtual camera
 * hosts that report whether content can be edited.
 */
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.ViewModels.Filters;

public interface IFilterChainHost : IDisposable {
    string DisplayName { get; }
    IReadOnlyList<FilterConfig> Filters { get; }
    void ReplaceFilters(IEnumerable<FilterConfig> filters);
    event Action? FiltersChanged;
}

public interface IVirtualCameraFilterHost {
    bool CanEditContent { get; }
    event Action? ContentChanged;
}
