using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Synchronizes element changes across PDF pages within the same group.
/// When one PDF page element is modified, all other pages with the same group ID are updated.
/// </summary>
public class PdfPageSynchronizationService
{
    /// <summary>
    /// Synchronizes move/bounds changes across all grouped PDF pages.
    /// </summary>
    /// <param name="changedElements">The elements that were changed.</param>
    /// <param name="project">The current project.</param>
    /// <param name="currentSlide">The current slide being edited.</param>
    public void SynchronizeMoveInGroup(IReadOnlyList<SceneElement> changedElements, Project project, Scene currentSlide)
    {
        // Null or empty input and a missing project are ignored rather than thrown, so callers can
        // pass any edit notification without checking it first.
        if (changedElements == null || changedElements.Count == 0 || project == null)
        {
            return;
        }

        foreach (var element in changedElements)
        {
            // Elements outside a document group carry no shared placement and are left as they
            // are; only grouped page images spread their bounds.
            if (!TryGetPageGroupId(element, out var groupId) || string.IsNullOrEmpty(groupId))
            {
                continue;
            }

            // Get the new bounds from the changed element
            var newBounds = element.Bounds;

            // Find all elements with the same group ID and type in other slides
            var groupedElements = FindGroupedElements(project, currentSlide, element.Type, groupId);

            // Each changed element writes its bounds into every match. If two changed elements
            // share a group, the later one in the list decides the final bounds.
            foreach (var (_, groupedElement) in groupedElements)
            {
                // The same bounds value goes to every match, so all pages of a group end up at one
                // position and size, whatever each held before.
                ApplyBounds(groupedElement, newBounds);
            }
        }
    }

    /// <summary>
    /// Synchronizes scale changes across all grouped PDF pages.
    /// </summary>
    /// <param name="changedElements">The elements that were changed.</param>
    /// <param name="project">The current project.</param>
    /// <param name="currentSlide">The current slide being edited.</param>
    public void SynchronizeScaleInGroup(IReadOnlyList<SceneElement> changedElements, Project project, Scene currentSlide)
    {
        // Scale is handled through bounds change
        SynchronizeMoveInGroup(changedElements, project, currentSlide);
    }

    /// <summary>
    /// Synchronizes property changes across all grouped PDF pages.
    /// </summary>
    /// <param name="changedElement">The element that was changed.</param>
    /// <param name="project">The current project.</param>
    /// <param name="currentSlide">The current slide being edited.</param>
    /// <param name="propertyName">The name of the property that changed.</param>
    public void SynchronizePropertyInGroup(SceneElement changedElement, Project project, Scene currentSlide, string propertyName)
    {
        // A null element or project is a silent no-op, the same as in the move path.
        if (changedElement == null || project == null)
        {
            return;
        }

        // Get the group ID from the changed element
        if (!TryGetPageGroupId(changedElement, out var groupId) || string.IsNullOrEmpty(groupId))
        {
            return;
        }

        // Find all elements with the same group ID and type in other slides
        var groupedElements = FindGroupedElements(project, currentSlide, changedElement.Type, groupId);

        foreach (var (_, groupedElement) in groupedElements)
        {
            // Only the property named by the caller is copied. Other differences between grouped
            // pages stay as they are.
            ApplyProperty(changedElement, groupedElement, propertyName);
        }
    }

    /// <summary>
    /// Checks if an element is part of a Document-backed document group.
    /// </summary>
    /// <param name="element">The element to check.</param>
    /// <returns>True if the element belongs to a document group.</returns>
    public bool IsPartOfPdfGroup(SceneElement element)
    {
        // TryGetPageGroupId already fails on a null or empty id, so the extra check here only
        // repeats that rule.
        return TryGetPageGroupId(element, out var groupId) && !string.IsNullOrEmpty(groupId);
    }

    /// <summary>
    /// Gets the number of elements in the same document group across the entire project.
    /// </summary>
    /// <param name="element">The element whose group to count.</param>
    /// <param name="project">The project to search in.</param>
    /// <returns>The number of elements in the group, or 0 if not part of a group.</returns>
    public int GetGroupSize(SceneElement element, Project project)
    {
        if (!TryGetPageGroupId(element, out var groupId) || string.IsNullOrEmpty(groupId))
        {
            return 0;
        }

        // The count covers every scene, including the one holding the element, so a grouped
        // element always counts itself at least once.
        return FindAllGroupedElements(project, element.Type, groupId).Count();
    }

    /// <summary>
    /// Gets all elements in the same document group across the project.
    /// </summary>
    /// <param name="element">An element belonging to the target group.</param>
    /// <param name="project">The project to search in.</param>
    /// <returns>Collection of elements in the same group (including the source element).</returns>
    public IReadOnlyList<SceneElement> GetGroupElements(SceneElement element, Project project)
    {
        if (!TryGetPageGroupId(element, out var groupId) || string.IsNullOrEmpty(groupId))
        {
            // An ungrouped element is returned as a group of one, so callers can treat both cases
            // alike.
            return [element];
        }

        var groupElements = FindAllGroupedElements(project, element.Type, groupId).ToList();
        // The element may not be found in the project, for example when it is not yet in any
        // scene. Putting it first keeps the rule that the result always holds the source element.
        if (!groupElements.Contains(element))
        {
            groupElements.Insert(0, element);
        }

        return groupElements;
    }

    /// <summary>
    /// Extracts the document group ID from an image element.
    /// </summary>
    private static bool TryGetPageGroupId(SceneElement element, out string? groupId)
    {
        groupId = null;

        if (element == null)
        {
            return false;
        }

        // Check if it's an image element (PDF pages and legacy document pages may be images)
        if (element.Properties is not ImageProperties imageProps)
        {
            return false;
        }

        // Two kinds of grouping exist. An image counts only when it has a page number above zero
        // and uses DocumentGroupId. A graphic uses PdfGroupId with no page-number check. Every
        // other element type never groups.
        groupId = element.Type switch
        {
            ElementType.Image when imageProps.PageNumber > 0 => imageProps.DocumentGroupId,
            ElementType.Graphic => imageProps.PdfGroupId,
            _ => null
        };

        // An empty id is treated the same as no id, so elements with a blank group id never group
        // with each other.
        return !string.IsNullOrEmpty(groupId);
    }

    /// <summary>
    /// Finds all elements in other slides that share the same document group.
    /// </summary>
    private static IEnumerable<(Scene Slide, SceneElement Element)> FindGroupedElements(
        Project project,
        Scene currentSlide,
        ElementType elementType,
        string groupId)
    {
        // The current slide is skipped by reference, so an element only propagates to other
        // slides, even when the same group appears twice on one slide.
        foreach (var scene in project.Scenes)
        {
            // Skip the current slide
            if (scene == currentSlide)
            {
                continue;
            }

            foreach (var element in scene.Elements)
            {
                if (element.Type != elementType)
                {
                    continue;
                }

                // The type check runs first, so an image and a graphic that share an id string
                // never sync with each other.
                if (TryGetPageGroupId(element, out var elementGroupId) && elementGroupId == groupId)
                {
                    yield return (scene, element);
                }
            }
        }
    }

    /// <summary>
    /// Finds all elements in all slides that share the same document group.
    /// </summary>
    private static IEnumerable<SceneElement> FindAllGroupedElements(
        Project project,
        ElementType elementType,
        string groupId)
    {
        foreach (var scene in project.Scenes)
        {
            foreach (var element in scene.Elements)
            {
                if (element.Type != elementType)
                {
                    continue;
                }

                if (TryGetPageGroupId(element, out var elementGroupId) && elementGroupId == groupId)
                {
                    yield return element;
                }
            }
        }
    }

    /// <summary>
    /// Applies bounds changes to an element.
    /// </summary>
    private static void ApplyBounds(SceneElement element, Domain.Rect2D bounds)
    {
        element.Bounds = bounds;
    }

    /// <summary>
    /// Applies property changes from source element to target element.
    /// </summary>
    private static void ApplyProperty(SceneElement source, SceneElement target, string propertyName)
    {
        // Both sides must hold image properties. Otherwise nothing is copied, even for Opacity,
        // which lives on the element itself.
        if (source.Properties is not ImageProperties sourceProps)
        {
            return;
        }

        if (target.Properties is not ImageProperties targetProps)
        {
            return;
        }

        switch (propertyName)
        {
            // Opacity is copied at element level, while Stretch and Rotation are copied on the
            // image properties.
            case "Opacity":
                target.Opacity = source.Opacity;
                break;
            case "Stretch":
                targetProps.Stretch = sourceProps.Stretch;
                break;
            case "Rotation":
                targetProps.Rotation = sourceProps.Rotation;
                break;
            // Property names are matched by exact, case-sensitive string. Any other name,
            // including a differently cased one, is ignored.
            default:
                break;
        }
    }
}
