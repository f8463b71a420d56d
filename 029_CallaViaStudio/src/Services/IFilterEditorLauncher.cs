using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.ViewModels.Filters;

namespace CallaVia.Studio.Services;

/// <summary>
/// Opens the shared Filter Editor for an existing element or for any host that
/// exposes an ordered, persistent Filter chain.
/// </summary>
public interface IFilterEditorLauncher
{
    /// <summary>
    /// elementName is optional and defaults to null.
    /// </summary>
    void OpenFor(SceneElement element, string? elementName = null);

    /// <summary>
    /// Opens the shared editor for a non-<see cref="SceneElement"/> owner, such
    /// as a capture source. <paramref name="windowKey"/> identifies the
    /// presentation session or scene state that owns the returned host.
    /// </summary>
    void OpenForHost(
        Func<IFilterChainHost?> hostFactory,
        object windowKey);
}
