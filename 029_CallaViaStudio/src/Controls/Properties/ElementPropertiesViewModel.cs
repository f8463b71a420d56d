using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>Provides the editable properties view for one or more <see cref="SceneElement"/> instances.</summary>
public class ElementPropertiesViewModel : BaseViewModel
{
    private object? _element;
    private SceneElement? _selectedElement;

    /// <summary>Gets or sets the editable properties object for the current selection.</summary>
    public object? Element
    {
        get => _element;
        set => this.SetProperty(ref _element, value);
    }

    /// <summary>Gets or sets the primary selected <see cref="SceneElement"/> for the current selection.</summary>
    public SceneElement? SelectedElement
    {
        get => _selectedElement;
        set => SetProperty(ref _selectedElement, value);
    }

    /// <summary>Gets the project document that owns the current editing session.</summary>
    public CallaVia.Studio.ViewModels.Project.ProjectViewModel? Project { get; }

    /// <summary>Gets whether the view model is bound to a single element.</summary>
    internal bool HasSingleElement => _selectedElements.Count == 1;

    /// <summary>Gets the current list of selected scene elements.</summary>
    public IReadOnlyList<SceneElement> SelectedElements => _selectedElements;

    private List<SceneElement> _selectedElements = new();

    public ElementPropertiesViewModel(IEnumerable<SceneElement> elements, CallaVia.Studio.ViewModels.Project.ProjectViewModel project)
    {
        Project = project!;
        Initialise(elements);
    }

    /// <summary>Initializes the view model with the selected scene elements.</summary>
    public void Initialise(IEnumerable<SceneElement> elements)
    {
        var selection = elements?.ToList() ?? new List<SceneElement>();
        // A selection with the same elements in the same order keeps the current editor, so no
        // property change is raised.
        if (SelectionEquals(_selectedElements, selection))
        {
            return;
        }

        _selectedElements = selection;
        SelectedElement = _selectedElements.Count > 0 ? _selectedElements[0] : null;
        OnPropertyChanged(nameof(SelectedElements));

        if (_selectedElements.Count == 0)
        {
            Element = null;
            return;
        }

        // Every element is compared with the first one's Type, so a single element always takes
        // the one-element branch.
        var firstType = _selectedElements[0].Type;
        if (_selectedElements.All(e => e.Type == firstType))
        {
            if (_selectedElements.Count > 1)
            {
                // Several elements of one type are edited together, but only when a project
                // exists; without one, the first element is shown.
                Element = Project is { } project
                    ? new ElementPropertySelection(project, _selectedElements.ToArray())
                    : _selectedElements[0];
            }
            else
            {
                Element = _selectedElements[0].Properties;
                RefreshEditingProperties();
            }
        }
        else
        {
            // Mixed types show the element itself, which matches the SceneElement template and
            // displays the mixed-selection hint.
            Element = _selectedElements[0];
        }
    }

    /// <summary>
    /// Only a single text element is affected. It shows the active text draft's properties when
    /// that draft's source is this element, and otherwise the stored ones.
    /// </summary>
    internal void RefreshEditingProperties()
    {
        if (!HasSingleElement || SelectedElement?.Properties is not TextProperties)
        {
            return;
        }

        var draft = Project?.TextEditing?.Active;
        Element = draft is not null && ReferenceEquals(draft.Source, SelectedElement)
            ? draft.Properties
            : SelectedElement.Properties;
    }

    /// <summary>
    /// Compares by reference and position, so the same elements in a different order count as a new
    /// selection.
    /// </summary>
    private static bool SelectionEquals(List<SceneElement> a, List<SceneElement> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!ReferenceEquals(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }
}
