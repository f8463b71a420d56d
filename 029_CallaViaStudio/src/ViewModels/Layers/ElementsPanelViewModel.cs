/*
 * Keeps the layer list for one slide, with a row for each element of the current scene plus each
 * element pinned in the project, in top-to-bottom stacking order. A grouped and search-filtered
 * display list is derived from that list. Binding to a project subscribes to scene navigation and
 * to pinned-element changes. Attaching to a scene subscribes to its element changes: added and
 * removed elements are reconciled row by row, and the other handled change types rebuild the whole
 * list. Row actions pick their targets Explorer-style and run through the undoable operations of
 * the attached document, which RequireOps demands. Selection is written to the shared
 * SelectionManager, and the manager's changes are mirrored back onto the rows' IsSelected flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels.Layers;

/// <summary>
/// Панель слоёв «Сцены»: корневая модель одного слайда.
///
/// Ответственность — список строк (элементы слайда и закреплённые элементы), выделение,
/// канонический порядок, группы, поиск и эксклюзивный inline-rename. Действия строк —
/// тонкие делегаты: <see cref="SelectRow"/> (выделение с модификаторами), <see cref="Clone"/>
/// (дубликат, селекция клонов), <see cref="ToggleVisibility"/>/<see cref="ToggleLock"/>,
/// <see cref="CommitRename"/>, <see cref="OpenFilters"/>.
///
/// Изменения порядка слоёв (<see cref="BringToFront"/>, <see cref="SendToBack"/>,
/// <see cref="ReorderByIndex"/>), имён, блокировки, групп и закрепления (<see cref="Pin"/>)
/// идут через обратимые операции истории документа; выделение записывается в
/// <see cref="SelectionManager.SelectedElements"/>.
/// </summary>
public sealed class ElementsPanelViewModel : INotifyPropertyChanged, IDisposable, IActiveDocumentConsumer
{
    private readonly ProjectViewModel _project;
    private readonly SelectionManager _selection;
    private readonly IFilterEditorLauncher? _filterLauncher;
    private readonly ElementClipboardSession? _clipboard;
    /// <summary>
    /// The bound project, compared by reference: BindProject ignores the same instance again, and
    /// DetachDocument accepts only the document whose project this is.
    /// </summary>
    private CallaVia.Studio.Domain.Project.Project? _activeProject;
    /// <summary>
    /// Taken from the project in the constructor, replaced by each attached document, and set to
    /// null on detach or dispose; RequireOps throws while it is null.
    /// </summary>
    private IUndoableSceneOperations? _undoableOps;
    /// <summary>
    /// The scene whose ElementsChanged is subscribed. It is null while no project or no current
    /// scene is bound, and rebuilding then leaves the list empty.
    /// </summary>
    private CallaVia.Studio.Domain.Project.Scene? _currentScene;
    private ElementLayerRowViewModel? _anchor; // последний выделенный — для диапазонного Shift
    /// <summary>
    /// Ids of groups the user has collapsed. Detaching from a scene does not clear it, so a group
    /// id collapsed earlier stays collapsed when it shows up again.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.Ordinal);
    private string _searchText = string.Empty;
    /// <summary>
    /// True while SelectRow writes to the manager, so that the manager's PropertyChanged echo does
    /// not re-apply the selection in the middle of the write; SelectRow applies the selection
    /// itself right after.
    /// </summary>
    private bool _suppressSelectionEcho;
    private bool _disposed;
    /// <summary>
    /// True while ApplySearch updates every row, so that each row's match callback does not rebuild
    /// the groups; one RefreshGroups follows the loop.
    /// </summary>
    private bool _applyingSearch;

    public ElementsPanelViewModel(
        ProjectViewModel project,
        SelectionManager selection,
        IFilterEditorLauncher? filterLauncher = null,
        ElementClipboardSession? clipboard = null)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _filterLauncher = filterLauncher;
        _clipboard = clipboard;
        _undoableOps = _project.UndoableOps;
        // Binding builds the rows and syncs them with the selection the manager already holds,
        // before this panel subscribes to later changes.
        BindProject(_project.Project);
        _selection.PropertyChanged += OnSelectionChanged;
    }

    /// <summary>Строки слоёв текущего слайда в порядке стекинга сверху-вниз.</summary>
    public ObservableCollection<ElementLayerRowViewModel> Rows { get; } = new();
    /// <summary>
    /// Holds the rows of Rows, regrouped so that all members of a group follow one another at the
    /// position of the group's first member.
    /// </summary>
    public ObservableCollection<ElementLayerRowViewModel> DisplayRows { get; } = new();

    public bool HasRows => Rows.Count > 0;

    /// <summary>Вызывается перед настройкой закреплённого элемента, чтобы открыть инспектор элемента.</summary>
    public Action? ActivateElementInspector { get; set; }

    // ── Поиск ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Фильтр строк по имени слоя. Внешние пробелы обрезаются.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes empty and outer spaces are dropped, so "logo " and "logo" are the same
            // filter and typing a trailing space does not filter again.
            var normalized = value?.Trim() ?? string.Empty;
            if (_searchText == normalized) return;
            _searchText = normalized;
            Notify();
            ApplySearch();
        }
    }

    /// <summary>
    /// False while the search is empty or there are no rows, so the empty-result state appears only
    /// for a real search that matches nothing.
    /// </summary>
    public bool HasNoMatches => SearchText.Length > 0 && Rows.Count > 0 && !Rows.Any(row => row.IsMatch);

    // ── Конструирование из сцены ────────────────────────────────────────────

    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The operations are swapped in before binding. If binding throws, the previous ones are
        // restored so the panel keeps working with the earlier history.
        var previousOps = _undoableOps;
        _undoableOps = document.UndoServices.UndoableOps;
        try
        {
            BindProject(document.Project);
        }
        catch
        {
            _undoableOps = previousOps;
            throw;
        }
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the bound document can be detached; afterwards the operations are null, so any
        // later row action fails in RequireOps.
        if (!ReferenceEquals(_activeProject, document.Project))
        {
            throw new InvalidOperationException("Нельзя отсоединить документ, который не привязан к панели элементов.");
        }
        UnbindProject();
        _undoableOps = null;
    }

    private void BindProject(CallaVia.Studio.Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Binding the same project again changes nothing, so rows and subscriptions survive.
        // AttachDocument still replaces the operations in that case.
        if (ReferenceEquals(_activeProject, project)) return;

        // Handlers on the previous project and scene are removed first, so no project ever sends
        // events to this panel twice.
        UnbindProject();
        _activeProject = project;
        _activeProject.SceneNavigated += OnSceneNavigated;
        _activeProject.PinnedElementsChanged += OnPinnedElementsChanged;
        AttachToCurrentScene();
        // AttachToCurrentScene has already built rows from the scene and the pinned elements; this
        // pass syncs the pinned flag of each row with the project.
        RebuildPinnedRows();
    }

    private void UnbindProject()
    {
        if (_activeProject is null) return;
        _activeProject.SceneNavigated -= OnSceneNavigated;
        _activeProject.PinnedElementsChanged -= OnPinnedElementsChanged;
        DetachFromCurrentScene();
        _activeProject = null;
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        // The old scene's rows are dropped and the anchor is reset before the new current scene is
        // attached.
        DetachFromCurrentScene();
        AttachToCurrentScene();
    }

    private void AttachToCurrentScene()
    {
        _currentScene = _activeProject?.CurrentScene;
        if (_currentScene is not null)
            _currentScene.ElementsChanged += OnSceneElementsChanged;
        RebuildRows();
    }

    private void DetachFromCurrentScene()
    {
        // The field is cleared before unsubscribing. The anchor is dropped because its row is
        // about to be disposed.
        var old = _currentScene;
        _currentScene = null;
        _anchor = null;
        if (old is not null)
            old.ElementsChanged -= OnSceneElementsChanged;
        ClearRows();
    }

    /// <summary>Добавленные и удалённые элементы сверяются со строками точечно; смена порядка
    /// слоёв, имён или всего списка элементов пересобирает список целиком. Прочие изменения обновляет сама
    /// <see cref="ElementLayerRowViewModel"/>.</summary>
    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Change types not listed here are left to the rows themselves.
        switch (e.ChangeType)
        {
            case SceneElementChangeType.Added:
                ReconcileAdded(e.AffectedElements);
                break;
            case SceneElementChangeType.Removed:
                ReconcileRemoved(e.AffectedElements);
                break;
            case SceneElementChangeType.LayerOrderChanged:
            case SceneElementChangeType.ElementNameChanged:
            case SceneElementChangeType.BulkUpdate:
                RebuildRows();
                break;
        }
    }

    private void ClearRows()
    {
        // Each row is disposed before the list is emptied.
        foreach (var row in Rows) row.Dispose();
        Rows.Clear();
        NotifyRowsChanged();
    }

    private void RebuildRows()
    {
        foreach (var row in Rows) row.Dispose();
        Rows.Clear();

        var scene = _currentScene;
        if (scene is not null)
        {
            // Pinned elements are appended, and Distinct gives an element that is both in the
            // scene and pinned a single row. A non-null scene always comes from the bound project,
            // so the project is set here.
            var elements = scene.Elements.Concat(_activeProject!.PinnedElements).Distinct().ToArray();
            // Type ordinals are counted over the combined set, so pinned elements are numbered
            // too.
            var ordinals = ElementDisplayNames.TypeOrdinals(elements);
            foreach (var element in OrderTopToBottom(elements))
                Rows.Add(CreateRow(element, scene, ordinals[element]));
        }

        NotifyRowsChanged();
        // The selection is re-applied because every row instance is new.
        SyncSelectionFromManager();
    }

    /// <summary>
    /// Добавляет строки для новых элементов сцены, не пересоздавая существующие. Новая строка
    /// получает порядковый номер своего типа, затем номера обновляются у всех строк и список
    /// пересортировывается в канонический порядок; текущий поиск применяется к новым строкам.
    /// </summary>
    private void ReconcileAdded(IReadOnlyList<SceneElement> added)
    {
        var scene = _currentScene;
        if (scene is null || added.Count == 0) return;

        // Ordinals come from the scene's elements only, so an added element that is not in the
        // scene finds no ordinal and gets no row.
        var ordinals = ElementDisplayNames.TypeOrdinals(scene.Elements);
        foreach (var element in added)
        {
            if (FindRow(element) is null && ordinals.TryGetValue(element, out var ordinal))
                Rows.Insert(Rows.Count, CreateRow(element, scene, ordinal));
        }

        // Inserting elements can shift the type numbers of existing rows, so every row is updated.
        RefreshOrdinals(ordinals);
        SortRows();
        NotifyRowsChanged();
        SyncSelectionFromManager();
    }

    private void ReconcileRemoved(IReadOnlyList<SceneElement> removed)
    {
        if (removed.Count == 0) return;
        foreach (var element in removed)
        {
            // A pinned element keeps its row even when it leaves the scene.
            if (_activeProject?.PinnedElements.Contains(element) is true) continue;

            var row = FindRow(element);
            if (row is null) continue;
            // The anchor is cleared so that a later Shift-range does not start from a disposed
            // row.
            if (ReferenceEquals(_anchor, row)) _anchor = null;
            Rows.Remove(row);
            row.Dispose();
        }

        var scene = _currentScene;
        // Ordinals are counted over the scene only; rows whose elements are outside the scene keep
        // the number they had.
        if (scene is not null) RefreshOrdinals(ElementDisplayNames.TypeOrdinals(scene.Elements));
        NotifyRowsChanged();
        SyncSelectionFromManager();
    }

    private ElementLayerRowViewModel CreateRow(SceneElement element, CallaVia.Studio.Domain.Project.Scene scene, int ordinal)
    {
        // The callbacks tie the row to the panel: a z-index change re-sorts the rows and a match
        // change regroups them.
        var row = new ElementLayerRowViewModel(element, scene, ordinal, OnRowZIndexChanged, OnRowMatchChanged);
        row.SetPinned(_activeProject?.PinnedElements.Contains(element) ?? false);
        // A new row starts out with the filter that is already in effect.
        row.ApplySearch(SearchText);
        return row;
    }

    private void RefreshOrdinals(Dictionary<SceneElement, int> ordinals)
    {
        foreach (var row in Rows)
            if (ordinals.TryGetValue(row.Element, out var ordinal)) row.TypeOrdinal = ordinal;
    }

    /// <summary>Пересортировывает строки после смены ZIndex, не пересоздавая их,
    /// и обновляет представление групп.</summary>
    private void OnRowZIndexChanged(ElementLayerRowViewModel row)
    {
        SortRows();
        RefreshGroups();
    }

    public void ToggleGroup(ElementLayerRowViewModel row)
    {
        var groupId = row.Element.GroupId;
        if (string.IsNullOrEmpty(groupId)) return;
        // Add returns false when the group is already collapsed, so the same call removes it and
        // the toggle expands the group.
        if (!_collapsedGroups.Add(groupId)) _collapsedGroups.Remove(groupId);
        RefreshGroups();
    }

    private void RefreshGroups()
    {
        // Members of each group, in the order of Rows.
        var members = Rows.Where(row => !string.IsNullOrEmpty(row.Element.GroupId))
            .GroupBy(row => row.Element.GroupId!).ToDictionary(group => group.Key, group => group.ToArray());
        var announced = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<ElementLayerRowViewModel>(Rows.Count);
        var groupOrdinal = 0;

        foreach (var row in Rows)
        {
            var groupId = row.Element.GroupId;
            if (string.IsNullOrEmpty(groupId))
            {
                row.SetGroupPresentation(false, string.Empty, false, true, false, false);
                ordered.Add(row);
                continue;
            }

            // Only the first member met emits the whole group, and later members are skipped. For
            // Rows A(g1), B, C(g1), the display order is A, C, B.
            if (!announced.Add(groupId)) continue;
            groupOrdinal++;
            var grouped = members[groupId];
            // The first non-null GroupName among the members is used; otherwise the localized
            // label plus a counter. The counter counts every group in the order met, so an unnamed
            // second group ends in 2 even when the first group has a name.
            var name = grouped.Select(member => member.Element.GroupName).FirstOrDefault(name => name is not null)
                ?? $"{LocalizationManager.Instance.Get("ElementsGroupName")} {groupOrdinal}";
            // An active search forces every group open so that matching members stay reachable.
            var expanded = SearchText.Length > 0 || !_collapsedGroups.Contains(groupId);
            bool anyVisible = grouped.Any(member => member.Element.IsVisible);
            bool allLocked = grouped.All(member => member.Element.IsLocked);
            bool anyMatch = grouped.Any(member => member.IsMatch);
            for (var index = 0; index < grouped.Length; index++)
            {
                // Only the first member carries the group header, and only when at least one
                // member matches the search.
                grouped[index].SetGroupPresentation(index == 0 && anyMatch, name, true, expanded, anyVisible, allLocked);
                ordered.Add(grouped[index]);
            }
        }

        // When the order is unchanged the collection is left alone, which saves the Clear and Add
        // notifications.
        if (DisplayRows.SequenceEqual(ordered)) return;
        DisplayRows.Clear();
        foreach (var row in ordered) DisplayRows.Add(row);
    }

    /// <summary>
    /// Переупорядочивает <see cref="Rows"/> в канонический порядок через
    /// `ObservableCollection.Move`, а не Remove/Insert, чтобы сохранить те же экземпляры строк.
    /// </summary>
    private void SortRows()
    {
        // For each element in the wanted order, its row is searched at or after scan and moved to
        // scan. Rows [C, A, B] with wanted order [A, B, C]: A moves from 1 to 0 giving [A, C, B],
        // B moves from 2 to 1 giving [A, B, C], and C is already at 2.
        if (_currentScene is null || Rows.Count < 2) return;

        // Идентификация ведётся по ссылке на модель, а не по equals'у строк, чтобы старые и
        // новые строки-дубликаты (например при undo/redo вставки) никогда не спутались.
        var desired = OrderTopToBottom(Rows.Select(row => row.Element).ToArray()).ToList();
        var scan = 0;
        foreach (var element in desired)
        {
            var match = -1;
            for (var i = scan; i < Rows.Count; i++)
                if (ReferenceEquals(Rows[i].Element, element)) { match = i; break; }
            // An element without a row is skipped and does not advance scan.
            if (match < 0) continue;
            if (match != scan) Rows.Move(match, scan);
            scan++;
        }
    }

    private static IEnumerable<SceneElement> OrderTopToBottom(IReadOnlyList<SceneElement> elements)
        => ElementLayerOrder.TopToBottom(elements);

    private ElementLayerRowViewModel? FindRow(SceneElement element)
    {
        foreach (var row in Rows)
            if (ReferenceEquals(row.Element, element)) return row;
        return null;
    }

    private void ApplySearch()
    {
        _applyingSearch = true;
        try { foreach (var row in Rows) row.ApplySearch(SearchText); }
        finally { _applyingSearch = false; }
        RefreshGroups();
        Notify(nameof(HasNoMatches));
    }

    private void OnRowMatchChanged()
    {
        if (!_applyingSearch) RefreshGroups();
        Notify(nameof(HasNoMatches));
    }

    private void NotifyRowsChanged()
    {
        RefreshGroups();
        Notify(nameof(HasRows));
        Notify(nameof(HasNoMatches));
    }

    // ── Выделение (Explorer-парадигма) ──────────────────────────────────────

    /// <summary>
    /// Выделяет строку с учётом модификаторов и записывает результат в
    /// <see cref="SelectionManager"/>: <c>Replace</c> — только цель; <c>Toggle</c> —
    /// добавляет/убирает (Ctrl+клик); <c>Range</c> — видимые строки между последним
    /// выделенным и этой (Shift+клик), свёрнутые группы попадают целиком.
    /// </summary>
    public void SelectRow(ElementLayerRowViewModel row, LayerSelectionMode mode)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Rows that are not in this panel's display list are ignored.
        var visibleIndex = DisplayRows.IndexOf(row);
        if (visibleIndex < 0) return; // строка уже не в этой модели

        IReadOnlyList<SceneElement> selection;
        switch (mode)
        {
            case LayerSelectionMode.Toggle:
                // Ctrl-click removes the row from the current selection when it is selected and
                // appends it otherwise. In both cases the row becomes the anchor.
                selection = row.IsSelected
                    ? SelectedRows().Where(selected => !ReferenceEquals(selected, row)).Select(r => r.Element).ToArray()
                    : SelectedRows().Append(row).Select(r => r.Element).ToArray();
                _anchor = row;
                break;
            // Range applies only while the anchor is still in the display list; otherwise it falls
            // through to the default and acts like Replace. The anchor does not move on a range,
            // so repeated Shift-clicks extend from the same row.
            case LayerSelectionMode.Range when _anchor is not null && DisplayRows.IndexOf(_anchor) is var anchorIndex and >= 0:
                var from = Math.Min(anchorIndex, visibleIndex);
                var to = Math.Max(anchorIndex, visibleIndex);
                // Display positions from anchor to clicked row are taken inclusively: an anchor at
                // 1 and a click at 4 give positions 1 to 4. Rows that are visible or that head a
                // collapsed group are kept, and a collapsed header brings in every member of its
                // group from Rows.
                selection = DisplayRows.Skip(from).Take(to - from + 1)
                    .Where(candidate => candidate.IsRowVisible || (candidate.HasGroupHeader && !candidate.IsGroupExpanded))
                    .SelectMany(candidate => candidate.HasGroupHeader && !candidate.IsGroupExpanded
                        ? Rows.Where(member => member.Element.GroupId == candidate.Element.GroupId).Select(member => member.Element)
                        : new[] { candidate.Element })
                    .Distinct().ToArray();
                break;
            default:
                // Replace, или Range без действующего якоря.
                selection = new[] { row.Element };
                _anchor = row;
                break;
        }

        // The echo guard is lowered in finally, so a throwing setter does not leave the panel deaf
        // to later selection changes.
        _suppressSelectionEcho = true;
        try
        {
            _selection.SelectedElements = selection;
        }
        finally
        {
            _suppressSelectionEcho = false;
        }
        // The selection is applied directly because the echo through SyncSelectionFromManager was
        // suppressed.
        ApplySelection(selection);
    }

    public IReadOnlyList<ElementLayerRowViewModel> SelectedRows()
        => Rows.Where(row => row.IsSelected).ToArray();

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SelectionManager.SelectedElements)) return;
        SyncSelectionFromManager();
    }

    private void SyncSelectionFromManager()
    {
        if (_suppressSelectionEcho) return;
        // A null selection from the manager is treated as empty.
        ApplySelection(_selection.SelectedElements?.ToArray() ?? Array.Empty<SceneElement>());
    }

    private void ApplySelection(IReadOnlyCollection<SceneElement> selected)
    {
        var set = selected.ToHashSet();
        // Rows whose element is not in the selection are cleared.
        foreach (var row in Rows) row.IsSelected = set.Contains(row.Element);
    }

    /// <summary>
    /// Цели действия по правилу Explorer: строка внутри выделения действует на всё
    /// выделение, вне его — только на себя.
    /// </summary>
    private IReadOnlyList<SceneElement> ActionTargets(ElementLayerRowViewModel row) =>
        !row.IsSelected ? new[] { row.Element } : SelectedRows().Select(selected => selected.Element).ToArray();

    // ── Clipboard/clone ─────────────────────────────────────────────────────

    /// <summary>Сериализует указанную/выделенную ветку и пишет её через OS clipboard.</summary>
    public Task<bool> CopyAsync(
        ElementLayerRowViewModel row,
        Func<string, Task> writeTextAsync)
    {
        var scene = _currentScene;
        // Copying is refused when the row is not in this panel, there is no active document, or
        // the active document belongs to a different project than the one bound.
        if (scene is null || !Rows.Contains(row) || _project.ActiveDocument is not { } document
            || !ReferenceEquals(document.Project, _activeProject))
            return Task.FromResult(false);
        // A missing clipboard session throws only after these checks have passed.
        return (_clipboard ?? throw new InvalidOperationException("Element clipboard is unavailable.")).CopyAsync(
            document.Project, document.StorageContext,
            scene, ActionTargets(row), writeTextAsync, document.StorageContext.LifetimeToken);
    }

    /// <summary>Дублирует цели действия; дубликаты становятся выделением.</summary>
    public void Clone(ElementLayerRowViewModel row)
    {
        var scene = _currentScene;
        if (scene is null || _activeProject is null || !Rows.Contains(row)) return;
        // When duplicates were inserted they replace the selection; the anchor stays unchanged.
        var inserted = RequireOps().DuplicateElements(_activeProject.AudioRouting, scene, ActionTargets(row));
        if (inserted.Count > 0) _selection.SelectedElements = inserted.ToArray();
    }

    /// <summary>Выделяет всех сестёр строки по её идентификатору группы.</summary>
    public void SelectGroup(ElementLayerRowViewModel row)
    {
        var groupId = row.Element.GroupId;
        if (string.IsNullOrEmpty(groupId)) return;
        // Group members are taken from Rows, so only elements that have a row in this panel are
        // selected.
        _selection.SelectedElements = Rows.Where(member => member.Element.GroupId == groupId)
            .Select(member => member.Element).ToArray();
        _anchor = row;
    }

    public void RenameGroup(ElementLayerRowViewModel row, string? name)
    {
        // Acts only with a scene and a non-empty group id; the name is passed on as given,
        // including null.
        if (_currentScene is { } scene && row.Element.GroupId is { Length: > 0 } id)
            RequireOps().RenameElementGroup(scene, id, name);
    }

    public void GroupSelection(ElementLayerRowViewModel row) => RequireOps().GroupElements(ActionTargets(row));

    public void Ungroup(ElementLayerRowViewModel row)
    {
        if (_currentScene is { } scene) RequireOps().UngroupElements(scene, ActionTargets(row));
    }

    public void ToggleGroupVisibility(ElementLayerRowViewModel row)
    {
        // For a row with no group id the member list is empty.
        var members = Rows.Where(member => member.Element.GroupId == row.Element.GroupId && !string.IsNullOrEmpty(row.Element.GroupId)).Select(member => member.Element).ToArray();
        // If any member is visible every member is hidden, and if none is visible every member is
        // shown.
        RequireOps().SetElementsLayerState(members, !members.Any(member => member.IsVisible));
    }

    public void ToggleGroupLock(ElementLayerRowViewModel row)
    {
        var members = Rows.Where(member => member.Element.GroupId == row.Element.GroupId && !string.IsNullOrEmpty(row.Element.GroupId)).Select(member => member.Element).ToArray();
        // Visibility is passed as null. Every member is locked unless all of them are already
        // locked, in which case all are unlocked.
        RequireOps().SetElementsLayerState(members, null, !members.All(member => member.IsLocked));
    }

    // ── Действия строки (тонкие делегаты в модели) ──────────────────────────

    /// <summary>
    /// Инвертирует видимость элемента строки.
    /// </summary>
    public void ToggleVisibility(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // This action sets the property on the element directly, whereas the other row actions go
        // through the undoable operations.
        row.Element.IsVisible = !row.Element.IsVisible;
    }

    /// <summary>
    /// Для закреплённой строки снимает закрепление; иначе инвертирует блокировку элемента
    /// обратимой операцией.
    /// </summary>
    public void ToggleLock(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // On a pinned row the lock button removes the pin and does not touch the lock state.
        if (row.IsPinned)
        {
            UnpinPinned(row.Element);
            return;
        }
        RequireOps().SetElementLocked(row.Element, !row.Element.IsLocked);
    }

    /// <summary>
    /// Переводит строку в эксклюзивный режим редактирования имени: одновременно
    /// редактируется самое большее одна строка — предыдущее редактирование отменяется.
    /// </summary>
    public void BeginRename(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // All other rows leave rename mode before this one enters it.
        foreach (var other in Rows)
            if (!ReferenceEquals(other, row)) other.IsRenaming = false;
        row.IsRenaming = true;
    }

    /// <summary>
    /// Записывает имя (пустая строка — сброс к типовому), единичная обратимая операция.
    /// Устаревшие подтверждения (строка уже не в режиме редактирования) игнорируются.
    /// </summary>
    public void CommitRename(ElementLayerRowViewModel row, string text)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A commit for a row that has already left rename mode, for example after a cancel,
        // changes nothing.
        if (!row.IsRenaming) return;
        row.IsRenaming = false;

        var normalized = SceneElement.NormalizeName(text);
        // An unnamed element whose text equals its shown computed name, such as "Text 2", gets no
        // explicit name and keeps following its type ordinal.
        if (row.Element.Name is null && string.Equals(normalized, row.DisplayName, StringComparison.Ordinal))
        {
            return; // сброс неназванного в его текущий показанный вид — нечего менять
        }
        RequireOps().SetElementName(row.Element, normalized);
    }

    /// <summary>Отменяет редактирование; имя не меняется.</summary>
    public void CancelRename(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        row.IsRenaming = false;
    }

    /// <summary>Сброс явного имени к вычисляемому «Тип N» единой обратимой командой.</summary>
    public void ResetName(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        RequireOps().SetElementName(row.Element, null);
    }

    public void OpenFilters(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Without a filter launcher nothing happens.
        _filterLauncher?.OpenFor(row.Element, row.DisplayName);
    }

    public void BringToFront(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_currentScene is null) return;
        RequireOps().BringElementsToFront(_currentScene, ActionTargets(row));
    }

    public void SendToBack(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_currentScene is null) return;
        RequireOps().SendElementsToBack(_currentScene, ActionTargets(row));
    }
    public void Delete(ElementLayerRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_currentScene is null) return;
        // The project is passed as it is, including null.
        RequireOps().RemoveElements(_currentScene, ActionTargets(row), _activeProject);
    }

    /// <summary>
    /// Закрепляет элемент строки в проекте с указанной подсказкой слоя.
    /// </summary>
    public void Pin(ElementLayerRowViewModel row, int layerHint)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_activeProject is not { } project) return;
        // The layer hint is passed through unchanged.
        RequireOps().PinElement(project, row.Element, layerHint);
    }

    /// <summary>Слайды, в которые можно перенести элементы текущего слайда.</summary>
    public IReadOnlyList<LayerMoveTarget> GetMoveTargets()
        => _activeProject is { } project && _currentScene is { } current ? BuildMoveTargets(project, current) : [];

    public static IReadOnlyList<LayerMoveTarget> BuildMoveTargets(CallaVia.Studio.Domain.Project.Project project, CallaVia.Studio.Domain.Project.Scene current)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(current);
        // The localized label is a format string that takes the slide number.
        var label = LocalizationManager.Instance.Get("LayersSlideNumber");
        var targets = new List<LayerMoveTarget>(project.Scenes.Count);
        for (var i = 0; i < project.Scenes.Count; i++)
        {
            var scene = project.Scenes[i];
            if (ReferenceEquals(scene, current)) continue;
            // Slide numbers are 1-based for display: the scene at index 2 is labeled with 3, while
            // the target keeps index 2.
            var name = string.Format(CultureInfo.CurrentCulture, label, i + 1);
            // A non-blank title is appended after a middle dot, with its outer spaces trimmed.
            if (scene.Metadata.Title is { } title && !string.IsNullOrWhiteSpace(title)) name += " · " + title.Trim();
            targets.Add(new LayerMoveTarget(scene, i, name));
        }
        return targets;
    }

    public void MoveToSlide(ElementLayerRowViewModel row, CallaVia.Studio.Domain.Project.Scene target)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(target);
        // Moving to the current slide, or to a scene that is not in the bound project, is ignored.
        if (_currentScene is not { } current || ReferenceEquals(current, target)) return;
        if (_activeProject is not { } project || !project.Scenes.Contains(target)) return;
        var moved = ActionTargets(row);
        // The selection is cleared before the move, so the manager holds none of the elements
        // leaving this slide.
        _selection.SelectedElements = Array.Empty<SceneElement>();
        RequireOps().MoveElementsToScene(current, target, moved);
    }

    /// <summary>
    /// Перенос слоя перетаскиванием: индексы строк пересчитываются без учёта закреплённых
    /// строк, и новый порядок элементов сцены записывается обратимой операцией.
    /// </summary>
    public void ReorderByIndex(int srcIdx, int tgtIdx)
    {
        var scene = _currentScene;
        if (scene is null) return;
        // Only a row that exists and is not pinned can be dragged.
        if (srcIdx < 0 || srcIdx >= Rows.Count || Rows[srcIdx].IsPinned) return;
        // Both indices are converted to counts of non-pinned rows before them, because the scene's
        // element order does not include pinned elements. Rows [P, A, B] with P pinned, dragging A
        // (1) to 3: the target becomes 2 and the source becomes 0.
        tgtIdx = Rows.Take(Math.Clamp(tgtIdx, 0, Rows.Count)).Count(row => !row.IsPinned);
        srcIdx = Rows.Take(srcIdx).Count(row => !row.IsPinned);
        // A null result means there is no new order to write.
        if (ElementLayerOrder.Move(scene.Elements, srcIdx, tgtIdx) is { } order)
            RequireOps().SetElementsLayerOrder(scene, order);
    }

    // ── Pinned elements ──────────────────────────────────────────────────────
    private void OnPinnedElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // The event arguments are not used; the rows are always matched against the project's full
        // pinned list.
        RebuildPinnedRows();
    }

    private void RebuildPinnedRows()
    {
        var scene = _currentScene;
        // Without a scene there are no rows to update.
        if (scene is null || _activeProject is not { } project) return;

        var current = scene.Elements;
        var elements = current.Concat(project.PinnedElements).Distinct().ToArray();
        var ordinals = ElementDisplayNames.TypeOrdinals(elements);

        // A snapshot is iterated because rows are removed inside the loop.
        foreach (var row in Rows.ToArray())
        {
            // Rows whose element is neither in the scene nor pinned any more are removed and
            // disposed.
            if (!elements.Contains(row.Element))
            {
                Rows.Remove(row);
                row.Dispose();
                continue;
            }
            row.SetPinned(project.PinnedElements.Contains(row.Element));
        }
        foreach (var element in elements)
        {
            if (FindRow(element) is null)
                Rows.Add(CreateRow(element, scene, ordinals[element]));
        }
        RefreshOrdinals(ordinals);
        NotifyRowsChanged();
        SyncSelectionFromManager();
    }

    /// <summary>Вызывается pinned-строкой при нажатии на значок настройки (⚙):
    /// открывает инспектор элемента и выделяет закреплённый элемент.</summary>
    public void ConfigurePinned(SceneElement element)
    {
        // The inspector is opened before the selection changes.
        ActivateElementInspector?.Invoke();
        _selection.SelectedElements = new[] { element };
    }

    private void UnpinPinned(SceneElement element)
    {
        // The scene is read from the project's CurrentScene rather than from the attached scene
        // field.
        if (_activeProject is not { } project || project.CurrentScene is not { } scene) return;
        RequireOps().UnpinElement(project, scene, element);
    }

    private IUndoableSceneOperations RequireOps() =>
        _undoableOps ?? throw new InvalidOperationException("Панель элементов не подключена к истории документа.");

    // INotifyPropertyChanged ———————————————————————————————————————————————————

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills the name in, so the SearchText setter raises a change for SearchText.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        UnbindProject();
        _undoableOps = null;
        // The selection subscription is removed last, after the project and scene have been
        // unbound.
        _selection.PropertyChanged -= OnSelectionChanged;
    }
}
