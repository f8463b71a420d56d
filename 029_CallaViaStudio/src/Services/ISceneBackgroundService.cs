using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// 场景背景服务接口：处理当前页或整个项目背景的填充方式设置。
/// </summary>
public interface ISceneBackgroundService
{
    /// <summary>设置当前场景背景的填充方式（None 表示清除）。</summary>
    void SetBackgroundAlignment(Scene scene, string align);
    /// <summary>将同一填充方式应用到项目中每一页的背景。</summary>
    void ApplyBackgroundAlignmentToAll(Project project, string align);
    /// <summary>当前场景是否有可操作的背景。</summary>
    bool CanAlignBackground(Scene scene);
}
