/*
 * Turns scene edits into commands and runs each one through the injected undo/redo manager, so
 * every change the ViewModels make goes through one place. Edits include adding, removing,
 * replacing, pinning, locking, hiding, renaming, grouping, layer reordering, moving between scenes
 * and duplicating. Most methods check their arguments, then return early when the edit would
 * change nothing, so no empty step is recorded. The three Begin methods instead return scope
 * objects built with the manager and the optional history recorder. The layer helpers compute a
 * complete bottom-to-top order and issue it as a single command. Duplication round-trips elements
 * through ElementTransferService and stacks the copies above the scene's existing elements before
 * recording them.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// Production adapter for undo-aware scene mutations. ViewModels delegate all
/// command construction here.
/// </summary>
public sealed partial class UndoableSceneOperations(
	IUndoRedoManager manager,
	IHistoryRecorder? historyRecorder = null,
	Func<string, bool>? externalBusInUse = null) : IUndoableSceneOperations
{
	/// <summary>
	/// Required: a null manager throws at construction, so every later ExecuteCommand call can rely
	/// on it.
	/// </summary>
	private readonly IUndoRedoManager _manager = manager
		?? throw new ArgumentNullException(nameof(manager));
	/// <summary>
	/// Optional, and only handed to the three scope objects; the direct command methods never use
	/// it.
	/// </summary>
	private readonly IHistoryRecorder? _historyRecorder = historyRecorder;
	/// <summary>
	/// Optional check passed only to the command built by AddElements; DuplicateElements passes
	/// null in that position.
	/// </summary>
	private readonly Func<string, bool>? _externalBusInUse = externalBusInUse;

	/// <inheritdoc />
	public IElementCreationScope BeginElementCreation(Scene scene, SceneElement element)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(element);
		return new ElementCreationScope(scene, element, _manager, _historyRecorder);
	}

	/// <inheritdoc />
	public IElementRemovalScope BeginElementRemoval(Scene scene)
	{
		ArgumentNullException.ThrowIfNull(scene);
		return new ElementRemovalScope(scene, _manager, _historyRecorder);
	}

	/// <inheritdoc />
	public IVectorEraseScope BeginVectorErase(Scene scene)
	{
		ArgumentNullException.ThrowIfNull(scene);
		return new VectorEraseScope(scene, _manager, _historyRecorder);
	}

	/// <inheritdoc />
	public void AddElement(Scene scene, SceneElement element)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(element);
		_manager.ExecuteCommand(new Commands.AddedElementCommand(scene, element));
	}

	/// <inheritdoc />
	public void AddElements(
		Scene scene,
		IEnumerable<SceneElement> elements,
		IReadOnlyList<AnimationEntryDto>? animations = null,
		Action? commitAction = null,
		Project? routingProject = null,
		IReadOnlyList<AudioBusDefinition>? audioBuses = null)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(elements);
		// Materialising the sequence enumerates it once, and an empty batch returns before any
		// command, so no empty undo step is recorded.
		var batch = elements.ToList();
		if (batch.Count == 0) return;
		// The fourth argument is null here, while DuplicateElements passes its label text in that
		// position.
		_manager.ExecuteCommand(new Commands.AddedMultipleElementsCommand(
			scene,
			batch,
			animations,
			null,
			commitAction,
			routingProject,
			audioBuses,
			_externalBusInUse));
	}

	/// <inheritdoc />
	public void RemoveElement(Scene scene, SceneElement element)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(element);
		_manager.ExecuteCommand(new Commands.RemovedElementCommand(scene, element));
	}

	/// <inheritdoc />
	public void ReplaceElement(Scene scene, SceneElement current, SceneElement replacement)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(replacement);
		_manager.ExecuteCommand(new Commands.ReplacedElementCommand(scene, current, replacement));
	}

	/// <inheritdoc />
	public void ReplacePinnedElement(
		Project project,
		SceneElement current,
		SceneElement replacement)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(replacement);
		_manager.ExecuteCommand(new Commands.ReplacedPinnedElementCommand(
			project,
			current,
			replacement));
	}

	/// <inheritdoc />
	public void RemoveElements(Scene scene, IEnumerable<SceneElement> elements,
		Project? project = null)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(elements);
		var batch = elements.ToList();
		if (batch.Count == 0) return;
		_manager.ExecuteCommand(new Commands.RemovedMultipleElementsCommand(scene, batch, project));
	}

	/// <inheritdoc />
	public void ClearElements(Scene scene)
	{
		ArgumentNullException.ThrowIfNull(scene);
		var elements = scene.Elements;
		// An already empty scene yields no command.
		if (elements.Count == 0) return;
		_manager.ExecuteCommand(new Commands.ClearedElementsCommand(scene, elements));
	}

	/// <inheritdoc />
	public void ClearAnnotations(Scene scene)
	{
		ArgumentNullException.ThrowIfNull(scene);
		// ToList snapshots the matching annotations, so the removal command gets a fixed list
		// rather than a query over elements it is about to remove.
		var annotations = scene.Elements
			.Where(StudioAnnotationPolicy.IsAnnotation)
			.ToList();
		if (annotations.Count == 0) return;
		// Unlike RemoveElements, no project is passed here.
		_manager.ExecuteCommand(new Commands.RemovedMultipleElementsCommand(scene, annotations, null));
	}

	/// <inheritdoc />
	public void PinElement(Project project, SceneElement element, int layerHint)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(element);
		// Pinning an element that is already pinned is ignored, so it is never pinned twice and no
		// empty step is recorded.
		if (project.PinnedElements.Contains(element)) return;
		_manager.ExecuteCommand(new Commands.PinElementCommand(project, element, layerHint));
	}

	/// <inheritdoc />
	public void UnpinElement(Project project, Scene targetScene, SceneElement element)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(targetScene);
		ArgumentNullException.ThrowIfNull(element);
		// Unpinning only happens for an element that is currently pinned; the element goes back to
		// targetScene through the command.
		if (!project.PinnedElements.Contains(element)) return;
		_manager.ExecuteCommand(new Commands.UnpinElementCommand(project, targetScene, element));
	}

	/// <inheritdoc />
	public void RemovePinnedElement(Project project, SceneElement element)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(element);
		// Same guard as UnpinElement: elements that are not pinned are left alone.
		if (!project.PinnedElements.Contains(element)) return;
		_manager.ExecuteCommand(new Commands.RemovePinnedElementCommand(project, element));
	}

	public void SetElementLocked(SceneElement element, bool locked)
	{
		ArgumentNullException.ThrowIfNull(element);
		// No command when the element already has the requested lock state.
		if (element.IsLocked == locked) return;
		_manager.ExecuteCommand(new Commands.SetElementLockedCommand(element, locked));
	}

	public void SetElementsLayerState(IReadOnlyList<SceneElement> elements,
		bool? visible = null, bool? locked = null)
	{
		ArgumentNullException.ThrowIfNull(elements);
		// A null flag is ignored; an element is targeted only if a requested flag differs from its
		// state. With visible=true and locked=null, hidden elements are targeted and visible ones
		// skipped; with both null, nothing is targeted.
		var targets = elements.Where(element =>
			(visible is { } wantedVisible && element.IsVisible != wantedVisible)
			|| (locked is { } wantedLocked && element.IsLocked != wantedLocked)).ToArray();
		if (targets.Length == 0) return;
		// When locked is set, the lock hint is used even if visible is set too.
		_manager.ExecuteCommand(new Commands.SetElementsLayerStateCommand(targets, visible, locked,
			Localization.LocalizationManager.Instance.Get(
				locked.HasValue ? "LayersLockHint" : "ElementsVisibilityHint")));
	}

	public void SetElementName(SceneElement element, string name)
	{
		ArgumentNullException.ThrowIfNull(element);
		// Compares against the normalised form, so a name that normalises to the current one
		// records nothing; the command still receives the raw name.
		if (string.Equals(element.Name, SceneElement.NormalizeName(name), StringComparison.Ordinal))
			return;
		_manager.ExecuteCommand(new Commands.SetElementNameCommand(element, name));
	}

	public void BringElementsToFront(Scene scene, IReadOnlyList<SceneElement> elements) =>
		ApplyLayerOrder(scene, elements, true);

	public void SendElementsToBack(Scene scene, IReadOnlyList<SceneElement> elements) =>
		ApplyLayerOrder(scene, elements, false);

	/// <summary>
	/// Pinned elements are reordered within the project's pinned list rather than within a scene.
	/// </summary>
	public void BringPinnedElementsToFront(Project project, IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements);
		ArgumentNullException.ThrowIfNull(project);
		ApplyLayerOrder(project.PinnedElements, elements, true);
	}

	public void SendPinnedElementsToBack(Project project, IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements);
		ArgumentNullException.ThrowIfNull(project);
		ApplyLayerOrder(project.PinnedElements, elements, false);
	}

	public void SetElementsLayerOrder(Scene scene, IReadOnlyList<SceneElement> orderedElements)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(orderedElements);
		// The list must be a permutation of the scene's elements: equal count, no repeats, no
		// outsiders. For scene {A,B,C}, [A,A,B] fails the distinct check and [A,B,D] fails
		// membership.
		if (orderedElements.Count != scene.Elements.Count
			|| orderedElements.Distinct().Count() != orderedElements.Count
			|| orderedElements.Any(element => !scene.Elements.Contains(element)))
			throw new ArgumentException("Layer order must contain every scene element exactly once.",
				nameof(orderedElements));
		// Uses the same command that ApplyLayerOrder feeds with a bottom-to-top list; the label is
		// a fixed string, not looked up through LocalizationManager.
		_manager.ExecuteCommand(new Commands.SetElementsLayerOrderCommand(
			orderedElements, "Изменить порядок слоёв"));
	}

	public void GroupElements(IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements);
		// One element, or none, forms no group.
		if (elements.Count < 2) return;
		// Each call makes a fresh id, formatted as 32 hex digits without hyphens; elements already
		// in a group are moved into the new one.
		string groupId = Guid.NewGuid().ToString("N");
		_manager.ExecuteCommand(new Commands.SetElementsGroupCommand(elements, groupId));
	}

	public void RenameElementGroup(Scene scene, string groupId, string name)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentException.ThrowIfNullOrEmpty(groupId);
		var group = scene.Elements.Where(element => element.GroupId == groupId).ToArray();
		string normalized = SceneElement.NormalizeName(name);
		// Skipped when no scene element carries the id or every member already has the normalised
		// name.
		if (group.Length == 0 || group.All(element => element.GroupName == normalized)) return;
		_manager.ExecuteCommand(new Commands.SetElementGroupNameCommand(group, normalized));
	}

	public void UngroupElements(Scene scene, IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(elements);
		// Only selected elements that are on this scene contribute group ids, and ungrouped ones
		// (null id) are dropped.
		var groupIds = elements.Where(scene.Elements.Contains).Select(element => element.GroupId)
			.Where(groupId => groupId != null).ToHashSet(StringComparer.Ordinal);
		// Every scene member of a touched group is targeted, so selecting one member ungroups its
		// whole group. If A and B share g1 and C has g2, selecting [A] clears A and B and leaves
		// C.
		var targets = scene.Elements.Where(element =>
			element.GroupId != null && groupIds.Contains(element.GroupId)).ToList();
		if (targets.Count == 0) return;
		// Passing null as the group id clears it.
		_manager.ExecuteCommand(new Commands.SetElementsGroupCommand(targets, null));
	}

	private void ApplyLayerOrder(Scene scene, IReadOnlyList<SceneElement> elements, bool moveToFront)
	{
		ArgumentNullException.ThrowIfNull(elements);
		ArgumentNullException.ThrowIfNull(scene);
		ApplyLayerOrder((IReadOnlyList<SceneElement>)scene.Elements, elements, moveToFront);
	}

	/// <summary>
	/// Moves <paramref name="elements"/> above (or below) every other item of
	/// <paramref name="list"/>, keeping their relative order, as one layer-order command.
	/// </summary>
	private void ApplyLayerOrder(IReadOnlyList<SceneElement> list, IReadOnlyList<SceneElement> elements, bool moveToFront)
	{
		// Elements not in the list are ignored and repeats collapse.
		var moved = elements.Where(list.Contains).Distinct().ToHashSet();
		if (moved.Count == 0) return;
		// TopToBottom is reversed so that a position in this list can be compared with a ZIndex.
		var bottomToTop = ElementLayerOrder.TopToBottom(list).Reverse().ToList();
		var rest = bottomToTop.Where(element => !moved.Contains(element));
		var picked = bottomToTop.Where(moved.Contains);
		// Both Where calls keep list order, so moved elements keep their relative order. For
		// bottom-to-top A,B,C,D, moving B and D to the front gives A,C,B,D, and to the back gives
		// B,D,A,C.
		var ordered = (moveToFront ? rest.Concat(picked) : picked.Concat(rest)).ToList();
		// Nothing to do when the order and the z-indices already match.
		if (ordered.Select((element, index) => element.ZIndex == index).All(same => same)) return;
		_manager.ExecuteCommand(new Commands.SetElementsLayerOrderCommand(
			ordered, moveToFront ? "На передний план" : "На задний план"));
	}

	/// <inheritdoc />
	public void MoveElementsToScene(Scene source, Scene target, IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(target);
		ArgumentNullException.ThrowIfNull(elements);
		// An empty selection records nothing; membership in source is not checked here.
		if (elements.Count == 0) return;
		_manager.ExecuteCommand(new Commands.MoveElementsToSceneCommand(source, target, elements));
	}

	/// <summary>The ZIndex just above every element on the scene (0 on an empty one), where a new element goes.</summary>
	public static int TopZIndex(Scene scene) => scene.Elements.Select(element => element.ZIndex + 1).DefaultIfEmpty().Max();

	/// <summary>Stacks new elements above everything on the scene, keeping their own order.</summary>
	public static void StackOnTop(Scene scene, IEnumerable<SceneElement> elements)
	{
		// TopZIndex is the highest ZIndex plus one, or 0 for an empty scene, because
		// DefaultIfEmpty supplies 0.
		var zIndex = TopZIndex(scene);
		// OrderBy is stable, so elements with equal ZIndex keep their input order while taking
		// consecutive values from the starting index.
		foreach (var element in elements.OrderBy(element => element.ZIndex)) element.ZIndex = zIndex++;
	}

	public IReadOnlyList<SceneElement> DuplicateElements(
		AudioRoutingConfiguration routing,
		Scene scene,
		IReadOnlyList<SceneElement> elements)
	{
		ArgumentNullException.ThrowIfNull(scene);
		ArgumentNullException.ThrowIfNull(elements);
		// Locked elements and elements not on this scene are never copied, and repeats are
		// removed.
		var batch = elements.Where(element => !element.IsLocked && scene.Elements.Contains(element))
			.Distinct().ToList();
		// Nothing eligible returns an empty array and records no command.
		if (batch.Count == 0) return Array.Empty<SceneElement>();

		var logicalSize = scene.Metadata.Size;
		// Copies are made by capturing the batch with the given routing and then restoring that
		// package at the scene's logical size.
		var package = ElementTransferService.Default.Capture(routing, scene, batch, null);
		var restored = ElementTransferService.Default.Restore(
			package,
			logicalSize,
			new Vector2D(24, 24));
		// The restore can yield no elements, in which case nothing is added.
		if (restored.Elements.Count == 0) return Array.Empty<SceneElement>();
		// Copies are stacked above everything on the scene, keeping their originals' order, as new
		// elements are: with ZIndexes 0..4, copies of the elements at 1 and 3 get 5 and 6.
		StackOnTop(scene, restored.Elements);
		// The copies are stacked before this command runs and are not yet on the scene, so
		// TopZIndex counts only the existing elements. Restored animations go in with them, while
		// the commit action, routing project, buses and bus check are all null.
		_manager.ExecuteCommand(new Commands.AddedMultipleElementsCommand(
			scene,
			restored.Elements,
			restored.Animations,
			"Дублировать элементы",
			null,
			null,
			null,
			null));
		// Returns the same restored list that was handed to the add command.
		return restored.Elements;
	}

}
