/*
 * Exposes the scene elements an implementer affects, as a read-only list.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

public interface IAffectsSceneElements
{
    IReadOnlyList<SceneElement> AffectedElements { get; }
}
