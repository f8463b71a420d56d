using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>
/// 幻灯片剪贴板：替代旧的 App.CopiedScene 单槽静态状态。
/// CopySlidesAsync 将选中页持久化到 app-local 存储，粘贴时
/// 跨文档恢复并带护栏（最多 50 页 / 80 MiB）。
/// </summary>
public interface ISlideClipboardService : IDisposable
{
    /// <summary>
    /// Becomes false after Clear; a copy that selects no pages leaves it unchanged.
    /// </summary>
    bool HasSlides { get; }
    /// <summary>
    /// At most 50, the paste cap.
    /// </summary>
    int SlideCount { get; }

    /// <summary>
    /// 将源文档中选中页的快照复制到剪贴板（替换之前的内容）。
    /// 返回实际复制的页数（0 表示未选中任何页，不会影响当前剪贴板）。
    /// </summary>
    Task<int> CopySlidesAsync(
        PresentationDocumentSession sourceDocument,
        IReadOnlyCollection<Guid> selectedSceneIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 从剪贴板粘贴到目标文档，插入锚点（插入到该页之后；找不到时追加末尾）。
    /// 返回实际插入的场景列表；剪贴板为空时返回空列表。
    /// 超过护栏时抛出 ClipboardCapExceededException。
    /// </summary>
    Task<IReadOnlyList<Scene>> PasteSlidesAsync(
        PresentationDocumentSession targetDocument,
        Guid insertionAnchorId,
        CancellationToken cancellationToken = default);

    /// <summary>清除剪贴板内容，释放托管的磁盘槽。</summary>
    void Clear();
}
