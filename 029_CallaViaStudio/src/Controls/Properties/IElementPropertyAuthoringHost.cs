/*
 * Host that gets and sets the elements a property edit targets, looked up by scene and property
 * path, and raises an event when that authoring context is invalidated.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Controls.Properties;

interface IElementPropertyAuthoringHost
{
    event Action? AuthoringContextInvalidated;
    SceneElement[] GetAuthoringElements(Scene scene, string path);
    void SetAuthoringElements(
        IReadOnlyList<SceneElement> elements,
        string propertyPath);
}
