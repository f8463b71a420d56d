using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels;

/// <summary>视频常用分辨率预设。宽高均为 null 表示「自定义」（不固定分辨率）。</summary>
public sealed record VideoResolutionPreset(int? Width, int? Height)
{
    /// <summary>是否为「自定义」（不固定分辨率）。</summary>
    public bool IsCustom => Width is null || Height is null;

    /// <summary>ComboBox 显示文本（本地化）。</summary>
    public string DisplayName => IsCustom
        ? LocalizationManager.Instance.Get("VideoPresetCustom")
        : $"{Width}×{Height}";
}
