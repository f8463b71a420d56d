/*
 * Carries out slide-list edits through the shared document mutation service. Each public method
 * passes a callback that snapshots the project's scenes, builds the new list and wraps it in a
 * command plan. ApplyGeneratedSlides uses the caller's document token and expected revision and
 * returns the result as it is. The other methods target the current context and throw when the
 * mutation is not applied. CollectionPlan is the shared step for list changes: it rejects null
 * scenes and duplicate IDs and reports whether the list actually changed.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpSlideDocumentService
{
    private McpDocumentMutationService _mutations;
    public McpSlideDocumentService(McpDocumentMutationService mutations) { _mutations = mutations; }

    public McpMotionApplyResult ApplyGeneratedSlides(
        string documentToken, long expectedRevision, IReadOnlyList<Scene> scenes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        // The scenes are copied before execution, so later changes to the caller's list do not
        // affect the plan.
        Scene[] additions = scenes.ToArray();
        return _mutations.Execute(new McpDocumentMutationRequest(documentToken, expectedRevision, null, "generate_from_spec", string.Empty, null), (document, validate) =>
        {
            Scene[] before = document.Project.Scenes.ToArray();
            // New slides are appended after the existing ones, and only their IDs are reported as
            // affected.
            return CollectionPlan(document, before, before.Concat(additions).ToArray(), "Generate slides", validate, additions.Select(scene => scene.Metadata.Id).ToArray());
        }, cancellationToken);
    }

    public void AddSlide(Scene scene, int? insertIndex, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ExecuteCurrent("add_slide", (document, validate) =>
        {
            Scene[] before = document.Project.Scenes.ToArray();
            List<Scene> after = before.ToList();
            // A null or out-of-range index appends the slide; for example, with 3 slides an index
            // of 5 inserts at position 3.
            after.Insert(insertIndex >= 0 && insertIndex <= before.Length ? insertIndex.Value : before.Length, scene);
            return CollectionPlan(document, before, after.ToArray(), "Add slide", validate, [scene.Metadata.Id]);
        }, cancellationToken);
    }

    public bool RemoveSlide(int index, CancellationToken cancellationToken = default) =>
        ExecuteCurrent("remove_slide", (document, validate) =>
        {
            Scene[] before = document.Project.Scenes.ToArray();
            // An invalid index leaves the list unchanged and reports no affected IDs.
            Scene[] after = index >= 0 && index < before.Length
                ? before.Where((_, position) => position != index).ToArray() : before;
            return CollectionPlan(document, before, after, "Remove slide", validate, index >= 0 && index < before.Length ? [before[index].Metadata.Id] : []);
        }, cancellationToken).Changed;

    public bool MoveSlide(int from, int to, CancellationToken cancellationToken = default) =>
        ExecuteCurrent("move_slide", (document, validate) =>
        {
            Scene[] before = document.Project.Scenes.ToArray();
            List<Scene> after = before.ToList();
            if (from >= 0 && from < before.Length)
            {
                Scene moved = after[from];
                after.RemoveAt(from);
                // After the removal, the target is clamped to the last valid position. For
                // example, with 4 slides, moving from 0 to 9 places the slide at index 3.
                after.Insert(Math.Clamp(to, 0, before.Length - 1), moved);
            }
            return CollectionPlan(document, before, after.ToArray(), "Move slide", validate, from >= 0 && from < before.Length ? [before[from].Metadata.Id] : []);
        }, cancellationToken).Changed;

    public void SetSlideTitle(Scene scene, string title, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ExecuteCurrent("set_slide_title", (document, validate) =>
        {
            // A scene that is not in the active project is rejected before any command is built.
            if (!document.Project.Scenes.Contains(scene))
                throw new McpDocumentMutationRejectedException("SLIDE_MISSING", "$.slideId", "scene in the active document", "scene absent");
            return new McpDocumentMutationPlan(new SetSceneTitleCommand(
                document.Project, scene, title ?? string.Empty, "Rename slide", validate), [scene.Metadata.Id], true);
        }, cancellationToken);
    }

    private McpMotionApplyResult ExecuteCurrent(
        string kind, Func<PresentationDocumentSession, Action<bool>, McpDocumentMutationPlan> createPlan,
        CancellationToken cancellationToken)
    {
        McpMotionContext context = _mutations.GetContext();
        // The token and revision are read just before execution, so these edits always target the
        // current revision and never carry a stale expectation from the caller.
        McpMotionApplyResult result = _mutations.Execute(new McpDocumentMutationRequest(context.DocumentToken, context.Revision, null, kind, string.Empty, null), createPlan, cancellationToken);
        if (!result.Applied) throw new McpDocumentMutationRejectedException(result.Findings);
        return result;
    }

    private static McpDocumentMutationPlan CollectionPlan(
        PresentationDocumentSession document, Scene[] before, Scene[] after,
        string description, Action<bool> validate, Guid[] affectedIds)
    {
        HashSet<Guid> ids = [];
        // HashSet.Add returns false for a repeated ID, which also catches generated slides that
        // reuse an existing ID.
        if (after.Any(scene => scene is null || !ids.Add(scene.Metadata.Id)))
            throw new McpDocumentMutationRejectedException("SLIDE_ID_CONFLICT", "$.slides", "non-null scenes with unique native slide IDs", "duplicate slide ID or missing scene");
        return new McpDocumentMutationPlan(new SlideCollectionChangeCommand(
            document.Project, before, after, document.Project.CurrentScene, document.Project.AudioRouting,
            description, document.Project.CurrentScene, document.SlideSelection, null, validate, null, null, null),
            affectedIds, !before.SequenceEqual(after));
    }
}
