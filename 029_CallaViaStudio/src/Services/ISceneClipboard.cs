using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// 页面剪贴板服务接口，封装复制/粘贴页面的逻辑。
/// </summary>
public interface ISceneClipboard
{
    /// <summary>是否存在待粘贴的页面。</summary>
    bool HasCopiedScene { get; }

    /// <summary>复制当前场景（深度克隆）。</summary>
    void CopyCurrentScene(Project project);

    /// <summary>粘贴已复制的页面到项目末尾（重新生成 ID 并复制资源）。</summary>
    Task<Scene?> PasteSceneAsync(Project project, IResourceCopyService resourceCopy);

    /// <summary>
    /// 带版本校验和取消信号的受护粘贴：每次 await 资源复制的准备阶段后再次检查
    /// <paramref name="canCommit"/>；校验失败（文档已关闭或不再是目标）则中止，
    /// 不写目标项目、不改剪贴板状态，已复制的资源经批量 Dispose 回滚。
    /// <paramref name="cancellationToken"/> 随每次检查一起参与取消（依赖 IUD）。
    /// </summary>
    Task<Scene?> PasteSceneAsync(
        Project project,
        IResourceCopyService resourceCopy,
        Func<bool> canCommit,
        CancellationToken cancellationToken);

    /// <summary>当前是否可复制（有选中场景）。</summary>
    bool CanCopyScene(Scene? currentScene);

    /// <summary>当前是否可粘贴（暂存有且未超上限）。</summary>
    bool CanPasteScene(Project project);
}
