/*
 * Holds a selection of scene elements along with the project, scene and active document current at
 * construction. Resolve later turns it into the elements to edit, or returns an empty array once
 * that context has changed.
 */
using System;
using System.Linq;

using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Controls.Properties;

internal sealed class ElementPropertySelection
{
    private SceneElement[] _elements;
    private readonly object _document;

    public ElementPropertySelection(ProjectViewModel project, SceneElement[] selected)
    {
        _elements = selected;
        Owner = project;
        this.Project = project.Project;
        Scene = project.CurrentScene;
        _document = project.ActiveDocument;
    }

    internal ProjectViewModel Owner { get; }

    internal CallaVia.Studio.Domain.Project.Project Project { get; }

    internal Scene Scene { get; }

    internal SceneElement[] Resolve()
    {
        // Comparing by reference makes the snapshot stale after any switch of project, scene or
        // document, even to an equal object.
        if (!ReferenceEquals(Owner.Project, this.Project)
            || !ReferenceEquals(Owner.CurrentScene, Scene)
            || !ReferenceEquals(Owner.ActiveDocument, _document)
            || Scene is null
            || _elements.Length == 0)
        {
            return Array.Empty<SceneElement>();
        }

        var documentMembers = Scene.Elements.Concat(this.Project.PinnedElements).ToArray();
        // If even one selected element has left both the scene and the pinned list, the whole
        // selection is dropped.
        if (_elements.Any(element => !documentMembers.Contains(element)))
        {
            return Array.Empty<SceneElement>();
        }

        var groups = _elements
            .Where(element => element.GroupId is not null)
            .Select(element => element.GroupId!)
            .ToHashSet(StringComparer.Ordinal);
        // Selecting one element in group "a" also returns every document member in "a"; Distinct
        // removes the repeats.
        return _elements
            .Concat(documentMembers.Where(element => element.GroupId is string groupId && groups.Contains(groupId)))
            .Distinct()
            .ToArray();
    }
}
