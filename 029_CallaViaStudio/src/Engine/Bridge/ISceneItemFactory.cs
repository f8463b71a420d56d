/*
 * CanHandle filters element types; Create builds a scene item result from a context.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Engine.Bridge;

public interface ISceneItemFactory
{
    bool CanHandle(ElementType type);

    SceneItemCreationResult Create(SceneItemCreationContext context);
}
