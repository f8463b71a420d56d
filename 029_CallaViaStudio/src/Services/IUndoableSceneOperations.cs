using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// IUndoRedoManager 的可撤销场景操作服务接口
/// </summary>
public interface IUndoableSceneOperations
{
    /// <summary>
    /// Add + remove in one undoable step, for a pending element whose typed properties are
    /// applied to the scene only after its first (possibly slow) render. Cancel undoes the
    /// addition; Commit registers a single CreateElementsCommand.
    /// </summary>
    IElementCreationScope BeginElementCreation(Scene scene, SceneElement element);

    /// <summary>
    /// Remove one or more elements in a single undoable step; Cancel restores them.
    /// </summary>
    IElementRemovalScope BeginElementRemoval(Scene scene);

    /// <summary>
    /// Erase a straight-line contour from vector nodes in one undoable step. Cancel restores
    /// the element exactly; Commit registers one before/after geometry command.
    /// </summary>
    IVectorEraseScope BeginVectorErase(Scene scene);

    /// <summary>添加元素到场景</summary>
    void AddElement(Scene scene, SceneElement element);

    /// <summary>添加一组已由目标项目构造好的元素（复制粘贴使用；AddElement 的多元素版本）。</summary>
    void AddElements(
        Scene scene,
        IEnumerable<SceneElement> elements,
        IReadOnlyList<AnimationEntryDto>? animations = null,
        Action? commitAction = null,
        Project? routingProject = null,
        IReadOnlyList<AudioBusDefinition>? audioBuses = null);

    /// <summary>从场景移除元素</summary>
    void RemoveElement(Scene scene, SceneElement element);

    /// <summary>同一命令内把 current 换成 replacement（保留轨道与关键帧）。</summary>
    void ReplaceElement(Scene scene, SceneElement current, SceneElement replacement);

    /// <summary>同一命令内把 pinned 元素属性面板的写回替换成 replacement（保留它的 ScopedKey）。</summary>
    void ReplacePinnedElement(Project project, SceneElement current, SceneElement replacement);

    /// <summary>批量移除多个元素</summary>
    void RemoveElements(Scene scene, IEnumerable<SceneElement> elements, Project? project = null);

    /// <summary>清空场景中所有元素</summary>
    void ClearElements(Scene scene);

    /// <summary>清空场景中所有队座墨迹</summary>
    void ClearAnnotations(Scene scene);

    /// <summary>
    /// Pin an element project-wide: removes any in-scene projection sharing its
    /// ScopedKey from scenes other than the source scene (keeping the
    /// source scene's own projection) and registers a PinElementCommand; Undo restores
    /// the same elements, animations and pinned order.
    /// </summary>
    void PinElement(Project project, SceneElement element, int layerHint);

    /// <summary>
    /// Unpin: back to the source scene at its current projection or original position.
    /// </summary>
    void UnpinElement(Project project, Scene targetScene, SceneElement element);

    /// <summary>Remove a pinned element entirely; undo restores it at its layer hint.</summary>
    void RemovePinnedElement(Project project, SceneElement element);

    /// <summary>Set an element's locked flag through one undoable Scene command.</summary>
    void SetElementLocked(SceneElement element, bool locked);

    /// <summary>Set visibility and/or locked flags for currently surfaced elements as one undoable step.</summary>
    void SetElementsLayerState(IReadOnlyList<SceneElement> elements, bool? visible = null, bool? locked = null);

    /// <summary>Set an element's non-empty user rename through one undoable Scene command.</summary>
    void SetElementName(SceneElement element, string name);

    /// <summary>Move selected elements from one scene into another as one undoable step.</summary>
    void MoveElementsToScene(Scene source, Scene target, IReadOnlyList<SceneElement> elements);

    /// <summary>
    /// Layer changes for in-scene elements; each call is one undoable step.
    /// </summary>
    void BringElementsToFront(Scene scene, IReadOnlyList<SceneElement> elements);
    void SendElementsToBack(Scene scene, IReadOnlyList<SceneElement> elements);
    /// <summary>
    /// Pinned elements are layered project-wide, so these take the Project rather than a Scene.
    /// </summary>
    void BringPinnedElementsToFront(Project project, IReadOnlyList<SceneElement> elements);
    void SendPinnedElementsToBack(Project project, IReadOnlyList<SceneElement> elements);

    /// <summary>Reorder selected normal elements in one batch to the complete top-to-bottom order.</summary>
    void SetElementsLayerOrder(Scene scene, IReadOnlyList<SceneElement> orderedElements);

    /// <summary>Create a selection membership containing at least two grouped elements.</summary>
    void GroupElements(IReadOnlyList<SceneElement> elements);

    /// <summary>Rename the non-empty, trimmed display name of an existing ordinary element group.</summary>
    void RenameElementGroup(Scene scene, string groupId, string name);

    /// <summary>Remove selected element groups, preserving ungrouped stack membership.</summary>
    void UngroupElements(Scene scene, IReadOnlyList<SceneElement> elements);

    /// <summary>深层复制元素：新 Id + 场景内唯一 ScopedKey（熔断文字块在新键下重建 state.json）。</summary>
    IReadOnlyList<SceneElement> DuplicateElements(
        AudioRoutingConfiguration routing,
        Scene scene,
        IReadOnlyList<SceneElement> elements);
}
