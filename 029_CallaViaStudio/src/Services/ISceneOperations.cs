/*
 * Defines page-level operations on a Project: create, duplicate with resource copying through
 * IResourceCopyService, delete, clear and reorder. Each operation has a matching bool Can* query.
 */
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// 场景操作服务接口
/// </summary>
public interface ISceneOperations
{
    Scene CreateScene(Project project);
    /// <summary>
    /// This is the unguarded overload; the one below adds a canCommit check and cancellation. Both
    /// may return null.
    /// </summary>
    Task<Scene?> DuplicateCurrentSceneAsync(Project project, IResourceCopyService resourceCopy);

    /// <summary>
    /// 带版本校验和取消信号的受护复制：准备阶段（含资源复制）之后、持久化
    /// 之前通过 <paramref name="canCommit"/> 查询，失败则中止且不写入 Project；
    /// <paramref name="cancellationToken"/> 随每次检查一起参与取消（依赖 IUD）。
    /// </summary>
    Task<Scene?> DuplicateCurrentSceneAsync(
        Project project,
        IResourceCopyService resourceCopy,
        Func<bool> canCommit,
        CancellationToken cancellationToken);
    bool DeleteCurrentScene(Project project);
    void ClearCurrentScene(Project project);
    bool MoveSceneUp(Project project);
    bool MoveSceneDown(Project project);
    /// <summary>
    /// Moves a scene by explicit from and to indices rather than one step up or down.
    /// </summary>
    bool MoveSceneToIndex(Project project, int from, int to);
    bool CanCreateScene(Project project);
    bool CanDuplicateScene(Scene? currentScene);
    bool CanDeleteScene(Project project);
    bool CanMoveUp(Project project);
    bool CanMoveDown(Project project);
}
