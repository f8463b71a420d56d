using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// 字幕 Tab 面板：字幕开关、输出选项、模型 / 识别语言 / 翻译 / 麦克风选择，以及 VAD 参数浮窗。
/// 下拉项文本通过 SubtitleSettingsText 的 ValueConverter 本地化（键 <c>Subtitles_*</c>）。
/// </summary>
public partial class SubtitleSettingsPanel : UserControl
{

    public SubtitleSettingsPanel()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Unsubscribed in OnUnloaded, so the singleton does not keep an unloaded panel alive.
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        // 每次加载面板时刷新一次已安装模型。
        // DataContext 是 object?，故做类型检查。
        if (DataContext is SubtitleSettingsViewModel vm) vm.RefreshInstalledModels();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        base.OnUnloaded(e);
    }

    /// <summary>
    /// ItemTemplate 里的 ValueConverter 只在容器生成时求值，切换语言后已生成的项文本
    /// 会停留在旧语言上。这里监听 CultureChanged，清空再重设 ItemTemplate 触发容器重新生成，
    /// 生成时会按新 culture 重新走 converter。</summary>
    private void OnCultureChanged()
    {
        // Only these three ComboBoxes localize item text through a converter; MicrophoneComboBox
        // uses DynamicResource, which updates by itself, so it is left out.
        foreach (var name in new[] { "ModelComboBox", "LanguageComboBox", "TranslationComboBox" })
        {
            if (this.FindControl<ComboBox>(name) is { } cb)
            {
                var tpl = cb.ItemTemplate;
                // Setting ItemTemplate to null and back drops the generated containers; assigning
                // the same template alone would not change the value or regenerate anything.
                cb.ItemTemplate = null;
                cb.ItemTemplate = tpl;
            }
        }
    }
}
