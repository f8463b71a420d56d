using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// 将动画预设应用到场景。
/// 包含领域逻辑：在新入场预设应用前移除旧的入场动画。
/// </summary>
public interface ISceneAnimationPresetService
{
    /// <summary>
    /// 将预设动画应用到指定的动画条目。
    /// 如果是新的入场预设，先移除旧的入场条目（及其关联的MasterTrigger），
    /// 然后添加新的预设关键帧。
    /// </summary>
    void ApplyPresetToEntry(Scene scene, AnimationEntry entry, IAnimationPreset preset);
}
