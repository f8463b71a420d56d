/*
 * Records a structural slide change, the audio routing and optional teleprompter text as two full
 * scene lists, so redo applies the after state and undo the before state. Apply replaces scenes by
 * metadata id: it drops the affected ids that the target lacks, appends the missing ones and puts
 * the snapshot objects in the wanted slots. It then commits everything through one
 * ProjectSlideReplacement batch. After each commit a selection is restored; a failure there is
 * only traced, because the change has already been made.
 */
using System.Diagnostics;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Undoable structural change to the project's slide collection
/// (duplicate/delete/move) and/or the audio routing configuration.
/// Holds full snapshots of both scene sets so undo/redo restores
/// text, animations, keyframes, positions, etc. — not
/// just an order. Execute and Undo each swap wholesale.
/// </summary>
internal sealed class SlideCollectionChangeCommand(
	Project project,
	IReadOnlyList<Scene> before,
	IReadOnlyList<Scene> after,
	Scene? previousActive,
	AudioRoutingConfiguration beforeRouting,
	string description,
	Scene? nextActive = null,
	SlideSelectionModel? selection = null,
	IReadOnlyCollection<Guid>? previousSelection = null,
	Action<bool>? validateBeforeFirstCommit = null,
	AudioRoutingConfiguration? afterRouting = null,
	string? beforeTeleprompterText = null,
	string? afterTeleprompterText = null) : IUndoRedoCommand, IDisposable
{
	private readonly Project _project = project;
	private readonly Scene[] _before = [.. before];
	private readonly Scene[] _after = [.. after];
	private readonly Scene? _previousActive = previousActive;
	private Scene? _nextActive = nextActive;
	private readonly AudioRoutingConfiguration _beforeRouting = beforeRouting;
	/// <summary>
	/// Without an explicit after routing, the routing the project holds when the command is built
	/// is used.
	/// </summary>
	private readonly AudioRoutingConfiguration _afterRouting = afterRouting ?? project.AudioRouting;
	private readonly SlideSelectionModel? _selection = selection;
	private readonly Guid[] _beforeSelection = [.. previousSelection ?? selection?.SelectedSceneIds ?? (IReadOnlyCollection<Guid>)Array.Empty<Guid>()];
	/// <summary>
	/// When after gains scenes that before lacks, as in a duplicate, those new scenes become the
	/// selection. Otherwise the earlier selection is kept, minus any ids no longer in after.
	/// </summary>
	private readonly Guid[] _afterSelection = after.Except(before).ToArray() is { Length: > 0 } inserted
		? [.. inserted.Select(scene => scene.Metadata.Id)]
		: [.. (previousSelection ?? selection?.SelectedSceneIds ?? (IReadOnlyCollection<Guid>)Array.Empty<Guid>())
			.Where(id => after.Any(scene => scene.Metadata.Id == id))];
	private Action<bool>? _validateBeforeFirstCommit = validateBeforeFirstCommit;
	private readonly string? _beforeTeleprompterText = beforeTeleprompterText;
	private readonly string? _afterTeleprompterText = afterTeleprompterText;

	public string Description { get; } = description;
	public DateTime Timestamp { get; } = DateTime.UtcNow;
	/// <summary>
	/// Only scenes found in just one of the two lists count toward the estimate.
	/// </summary>
	public long EstimatedRetainedBytes { get; } = ElementMemoryEstimate.Of(
		before.Except(after).Concat(after.Except(before)).SelectMany(scene => scene.Elements).ToArray());

	public void Execute()
	{
		Apply(_after, _afterRouting, _nextActive, _afterTeleprompterText);
		CompleteInitialPublication();
	}
	internal void CompleteInitialPublication()
	{
		_validateBeforeFirstCommit = null;
		// Apply fell back to the project's current scene when no next scene was given, so
		// recording it here makes later redos land on the same slide. Clearing the callback first
		// means only the first commit validates.
		_nextActive ??= _project.CurrentScene;
		RestoreSelectionAfterCommit(_afterSelection);
	}
	public void Undo()
	{
		Apply(_before, _beforeRouting, _previousActive, _beforeTeleprompterText);
		RestoreSelectionAfterCommit(_beforeSelection);
	}

	private void Apply(
		Scene[] scenes,
		AudioRoutingConfiguration routing,
		Scene? active,
		string? teleprompterText)
	{
		var wanted = scenes.Select(scene => scene.Metadata.Id).ToHashSet();
		var affected = _before.Concat(_after).Select(scene => scene.Metadata.Id).ToHashSet();
		// Example: with before [A, B, C] and after [A, C], executing keeps [A, C]. Undoing keeps
		// [A, C], appends B to give [A, C, B], and then fills every wanted slot in queue order,
		// which yields [A, B, C].
		var retained = _project.Scenes
			.Where(scene => !affected.Contains(scene.Metadata.Id) || wanted.Contains(scene.Metadata.Id))
			.ToList();
		var existing = retained.Select(scene => scene.Metadata.Id).ToHashSet();
		retained.AddRange(scenes.Where(scene => !existing.Contains(scene.Metadata.Id)));
		var ordered = new Queue<Scene>(scenes);
		var exact = retained.Select(scene => wanted.Contains(scene.Metadata.Id)
			? ordered.Dequeue()
			: scene).ToArray();
		// If the requested scene is gone, the current index is clamped to the new list, so index 2
		// in a two-slide result picks slide 1. An empty result has no active id.
		var activeId = active?.Metadata.Id ?? _project.CurrentScene?.Metadata.Id;
		if (!exact.Any(scene => scene.Metadata.Id == activeId))
			activeId = exact.Length == 0
				? null
				: exact[Math.Min(_project.CurrentSceneIndex, exact.Length - 1)].Metadata.Id;
		// The callback passed here is null after the first commit, so only the first commit runs
		// the validation.
		Project.ReplaceSlidesBatch(
		[
			new ProjectSlideReplacement(
				_project,
				exact,
				activeId,
				routing,
				_validateBeforeFirstCommit,
				teleprompterText)
		]);
	}

	public bool CanMergeWith(IUndoRedoCommand other) => false;

	private void RestoreSelectionAfterCommit(Guid[] selection)
	{
		try
		{
			// The mutation has already committed; collection notifications and diagnostic
			// handlers must not make its opposite history action impossible or repeatable.
			_selection?.RestoreSelection(selection);
		}
		catch (Exception exception)
		{
			Trace.TraceError("[SlideCollectionChangeCommand] Committed selection notification failed: {0}", exception);
		}
	}

	public IUndoRedoCommand MergeWith(IUndoRedoCommand other)
		=> throw new NotSupportedException();

	public void Dispose()
	{
	}
}
