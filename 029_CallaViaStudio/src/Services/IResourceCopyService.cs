using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// 批量资产复制：一个 <see cref="IResourceCopyBatch"/> 内同一源文件只拷贝一次，
/// 相同内容落到同一 CAS 对象；只有调用方提交后才更新清单。未提交即 Dispose 会中止这次复制，
/// 并挂起本次已创建的新对象，避免未全部成功的导入悄悄添加未引用项。
/// 薄包装 <see cref="IProjectResourceTransfer"/>：仅作为界面与服务调用方的存量入口。
/// </summary>
public interface IResourceCopyService
{
    /// <summary>
    /// Single-shot copy outside an explicit batch; a null base path means there is no source or
    /// target folder to resolve.
    /// </summary>
    Task<SceneElementDto> CopyElementResourcesAsync(SceneElementDto dto, string? sourceBasePath, string? targetBasePath);
    /// <summary>
    /// A null backgroundResource is returned as null; targetBasePath is required.
    /// </summary>
    Task<ResourceReference?> CopyBackgroundResourceAsync(ResourceReference? backgroundResource, string? sourceResourceBasePath, string targetBasePath);
    /// <summary>
    /// Callers must Commit the returned batch before disposing it, or every object it created is
    /// rolled back.
    /// </summary>
    IResourceCopyBatch BeginCopyBatch();
}

/// <summary>
/// 以 targetBasePath 作为一次性 Project 写入视图的一批复制。
/// </summary>
public interface IResourceCopyBatch : IAsyncDisposable
{
    /// <summary>
    /// The batch-scoped overload; cancellation aborts the batch, and disposing without Commit rolls
    /// it back.
    /// </summary>
    Task<SceneElementDto> CopyElementResourcesAsync(SceneElementDto dto, string? sourceBasePath, string? targetBasePath, CancellationToken cancellationToken);
    Task<ResourceReference?> CopyBackgroundResourceAsync(ResourceReference? backgroundResource, string? sourceResourceBasePath, string targetBasePath, CancellationToken cancellationToken);

    /// <summary>
    /// 提交复制批量。仅显式调用者的 using 块应在 Dispose 前调用；未提交批量的 Dispose 会中止并回滚。
    /// </summary>
    void Commit();
}
