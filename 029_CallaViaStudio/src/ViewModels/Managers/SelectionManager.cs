/*
 * Holds the current selection and passes it to one lazily created properties view model. Moving
 * the selection away from the element being text-edited first tries to commit that edit, unless a
 * document command is running; if the commit fails, the old selection stays and a change
 * notification is raised so bindings re-read it. Changes to the project's active text-editing
 * properties are relayed to the properties view model, and Dispose detaches from the project.
 */
using System.ComponentModel;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels.Managers;

public sealed class SelectionManager : BaseViewModel, IDisposable
{
   private readonly ProjectViewModel _project;
   private ElementPropertiesViewModel? _elementViewModel;
   private IEnumerable<SceneElement> _selectedElements = [];

   public SelectionManager(ProjectViewModel project)
   {
      _project = project;
      _project.PropertyChanged += OnProjectPropertyChanged;
   }

   public IEnumerable<SceneElement> SelectedElements
   {
      get => _selectedElements;
      set
      {
         // Read once into an array so later checks and Initialise see the same items; null becomes
         // an empty selection.
         SceneElement[] selected = value?.ToArray() ?? [];
         RichTextDraftSession? activeText = _project.TextEditing?.Active;
         bool leavesActiveText = activeText is not null
                                 && !_project.TextEditing!.IsDocumentCommandExecuting
                                 && (selected.Length != 1 || !ReferenceEquals(selected[0], activeText.Source));
         if (leavesActiveText && !_project.TryCommitTextEditing())
         {
            OnPropertyChanged(nameof(SelectedElements));
            return;
         }
         SetProperty(ref _selectedElements, selected);
         _elementViewModel?.Initialise(selected);
         OnPropertyChanged(nameof(ElementViewModel));
      }
   }

   public ElementPropertiesViewModel ElementViewModel =>
      _elementViewModel ??= new(SelectedElements, _project);

   private void OnProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      if (e.PropertyName != nameof(ProjectViewModel.ActiveTextEditingProperties))
         return;

      _elementViewModel?.RefreshEditingProperties();
   }

   public void Dispose() => _project.PropertyChanged -= OnProjectPropertyChanged;
}
