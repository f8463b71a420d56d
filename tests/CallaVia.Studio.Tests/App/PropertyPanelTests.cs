using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.ViewModels;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class PropertyPanelTests
{
    private static (Window Window, StreamingSettingsPanel Panel, CallaVia.Studio.Engine.StreamingSettings Settings) Show()
    {
        var settings = new CallaVia.Studio.Engine.StreamingSettings();
        var panel = new StreamingSettingsPanel { DataContext = new StreamingSettingsViewModel(settings) };
        var window = new Window { Content = panel };
        window.Show();
        return (window, panel, settings);
    }

    private static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        window.KeyTextInput(text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
    }

    [AvaloniaFact]
    public void PanelShowsViewModelValueAndWritesEditedFrameRateBack()
    {
        var (window, panel, settings) = Show();
        var vm = (StreamingSettingsViewModel)panel.DataContext!;
        var input = panel.FindControl<TextBox>("FrameRateInput")!;
        Assert.Equal(vm.StreamingFrameRate.ToString(), input.Text);

        Type(window, input, "25");

        Assert.Equal(25, vm.StreamingFrameRate);
        Assert.Equal(25, settings.StreamingFrameRate);
    }

    [AvaloniaFact]
    public void RejectedEditIsReplacedByCurrentValue()
    {
        var (window, panel, _) = Show();
        var vm = (StreamingSettingsViewModel)panel.DataContext!;
        var before = vm.StreamingWidth;
        var width = panel.FindControl<TextBox>("ResolutionWidthInput")!;

        Type(window, width, "1");

        Assert.Equal(before, vm.StreamingWidth);
        Assert.Equal(before.ToString(), width.Text);
    }

    [AvaloniaFact]
    public void HeightFieldWritesHeightNotWidth()
    {
        var (window, panel, _) = Show();
        var vm = (StreamingSettingsViewModel)panel.DataContext!;
        var width = vm.StreamingWidth;

        Type(window, panel.FindControl<TextBox>("ResolutionHeightInput")!, "600");

        Assert.Equal(600, vm.StreamingHeight);
        Assert.Equal(width, vm.StreamingWidth);
    }
}
