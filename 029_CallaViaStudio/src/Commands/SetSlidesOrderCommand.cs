/*
 * Reorders a project's existing scene objects without rebuilding them. The constructor snapshots
 * the current order, a validated target order, the active scene and the selected ids. Execute and
 * Undo both go through Apply, which reorders the slides, returns the cursor to the captured scene
 * and restores the captured selection.
 */
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Commands;

/// <summary>Move only existing slides without recreating/copying their element graph.</summary>
public sealed class SetSlidesOrderCommand(
	Project project,
	IReadOnlyList<Scene> order,
	string description,
	SlideSelectionModel? selection = null) : IUndoRedoCommand, IDisposable
{
	private readonly Project _project = project ?? throw new ArgumentNullException(nameof(project));
	private readonly Scene[] _before = [.. project?.Scenes
		?? throw new ArgumentNullException(nameof(project))];
	/// <summary>
	/// ValidateOrder copies the order after checking it holds exactly the current scenes, so a bad
	/// order throws here rather than when the command runs.
	/// </summary>
	private readonly Scene[] _after = ValidateOrder(project, order);
	private readonly Scene? _active = project.CurrentScene;
	private readonly SlideSelectionModel? _selection = selection;
	private readonly Guid[] _selected = [.. selection?.SelectedSceneIds ?? (IReadOnlyCollection<Guid>)Array.Empty<Guid>()];

	public string Description { get; } = description;
	public DateTime Timestamp { get; } = DateTime.UtcNow;

	public void Execute() => Apply(_after);
	public void Undo() => Apply(_before);

	private void Apply(Scene[] order)
	{
		var current = _project.Scenes.ToHashSet();
		var known = order.ToHashSet();
		// Only target scenes still present are queued, so each slot held by a target scene gets
		// exactly one of them; for project [A, B, X] and order [B, A], A's slot takes B and B's
		// slot takes A, giving [B, A, X] with X unmoved.
		var remaining = new Queue<Scene>(order.Where(current.Contains));
		var exact = _project.Scenes.Select(scene => known.Contains(scene)
			? remaining.Dequeue()
			: scene).ToArray();
		_project.ReorderSlides(exact);
		if (_active is not null)
		{
			// The cursor follows the previously active identity when it survives undo/redo.
			var index = _project.Scenes.IndexOf(_active);
			if (index >= 0) _project.Navigate(index, NavigationKind.JumpToSlide);
		}
		_selection?.RestoreSelection(_selected);
	}

	public bool CanMergeWith(IUndoRedoCommand other) => false;
	public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
	public void Dispose() { }

	private static Scene[] ValidateOrder(Project project, IReadOnlyList<Scene> order)
	{
		ArgumentNullException.ThrowIfNull(project);
		ArgumentNullException.ThrowIfNull(order);
		// The count check catches a list with the same distinct scenes plus repeats, which the set
		// comparison alone would accept.
		if (order.Count != project.Scenes.Count
			|| order.Distinct().Count() != order.Count
			|| !order.ToHashSet().SetEquals(project.Scenes))
			throw new ArgumentException("Order must contain exactly the current slides.", nameof(order));
		return [.. order];
	}
}
