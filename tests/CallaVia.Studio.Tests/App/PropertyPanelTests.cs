/*
 * Drives settings panels in a headless Avalonia window and checks that controls and view models
 * stay in step. Typed text is written back to the streaming settings and a refused edit is put
 * back. Saved light devices drive a light service that records its calls, transition choices map
 * to stored kinds, and a saved microphone survives a device-list refresh. Show and Type give the
 * streaming tests a shown panel and a way to enter a value as a user would. RecordingLights keeps
 * each switch call, and Microphones lets a test change its input list and raise DevicesChanged.
 */
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.ViewModels;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class PropertyPanelTests
{
    /// <summary>
    /// Also returns the engine settings object, so tests can check that edits reach it through the
    /// view model and not just the view model itself.
    /// </summary>
    private static (Window Window, StreamingSettingsPanel Panel, CallaVia.Studio.Engine.StreamingSettings Settings) Show()
    {
        var settings = new CallaVia.Studio.Engine.StreamingSettings();
        var panel = new StreamingSettingsPanel { DataContext = new StreamingSettingsViewModel(settings) };
        var window = new Window { Content = panel };
        window.Show();
        return (window, panel, settings);
    }

    /// <summary>
    /// Focus and SelectAll make the typed text replace the whole field instead of adding to it.
    /// Enter is pressed after the text, and the tests read the bound values right after that.
    /// </summary>
    private static void Type(Window window, TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        window.KeyTextInput(text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
    }

    [Fact]
    public void SelectionPanelChoiceListsOfferEachValueOnce()
    {
        // Only geometric and line elements are checked. A field whose Choices repeats any Value
        // gives a distinct count smaller than its length, and the test fails.
        foreach (var type in new[] { CallaVia.Studio.Domain.Elements.ElementType.Geometric, CallaVia.Studio.Domain.Elements.ElementType.Line })
        foreach (var field in SelectionPropertyCatalog.For(type).Where(field => field.Choices.Length > 0))
            Assert.Equal(field.Choices.Length, field.Choices.Select(choice => choice.Value).Distinct().Count());
    }

    [AvaloniaFact]
    public void PanelShowsViewModelValueAndWritesEditedFrameRateBack()
    {
        var (window, panel, settings) = Show();
        var vm = (StreamingSettingsViewModel)panel.DataContext!;
        var input = panel.FindControl<TextBox>("FrameRateInput")!;
        // The box starts with the view model's frame rate as text, and the selected protocol is
        // one of the offered ones.
        Assert.Equal(vm.StreamingFrameRate.ToString(), input.Text);
        Assert.Contains(vm.SelectedProtocol, vm.AvailableProtocols);

        Type(window, input, "25");

        // The typed 25 must reach both the view model and the StreamingSettings it wraps.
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

        // A width of 1 is expected to be refused. The view model keeps its old width, and the box
        // shows that old value again.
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

        // Catches a height box bound to width: height becomes 600 and width keeps its earlier
        // value.
        Type(window, panel.FindControl<TextBox>("ResolutionHeightInput")!, "600");

        Assert.Equal(600, vm.StreamingHeight);
        Assert.Equal(width, vm.StreamingWidth);
    }

    [AvaloniaFact]
    public void CustomPlatformPanelShowsStoredResolutionAndFrameRate()
    {
        // Values set before the view model is made must appear as text in all three boxes.
        var settings = new CallaVia.Studio.Engine.StreamingSettings { StreamingWidth = 1920, StreamingHeight = 1080, StreamingFrameRate = 60 };
        var panel = new StreamingSettingsPanel { DataContext = new StreamingSettingsViewModel(settings) };
        new Window { Content = panel }.Show();

        Assert.Equal("1920", panel.FindControl<TextBox>("ResolutionWidthInput")!.Text);
        Assert.Equal("1080", panel.FindControl<TextBox>("ResolutionHeightInput")!.Text);
        Assert.Equal("60", panel.FindControl<TextBox>("FrameRateInput")!.Text);
        // Showing the panel must leave the stored frame rate unchanged.
        Assert.Equal(60, settings.StreamingFrameRate);
    }

    /// <summary>
    /// Records every TurnOnAsync and TurnOffAsync call as the device address and the requested
    /// state, and reports success. GetStateAsync returns null, meaning the state is unknown.
    /// </summary>
    private sealed class RecordingLights : ILightControlService
    {
        public List<(string Address, bool On)> Calls { get; } = [];
        public Task<bool> TurnOnAsync(LightDevice device, CancellationToken cancellationToken = default) { Calls.Add((device.IpAddress, true)); return Task.FromResult(true); }
        public Task<bool> TurnOffAsync(LightDevice device, CancellationToken cancellationToken = default) { Calls.Add((device.IpAddress, false)); return Task.FromResult(true); }
        public Task<bool?> GetStateAsync(LightDevice device) => Task.FromResult<bool?>(null);
    }

    [AvaloniaFact]
    public void LightPanelListsSavedDevicesAndItsPowerButtonSwitchesTheLight()
    {
        var lights = new RecordingLights();
        var settings = new AppSettings { LightDevices = [new LightDevice("Key light", "127.0.0.1")] };
        var vm = new LightControlViewModel(settings, lights);
        var panel = new LightControlPanel { DataContext = vm };
        var window = new Window { Content = panel };
        window.Show();
        // Loading refreshes the device states; the user's click comes after it.
        Dispatcher.UIThread.RunJobs();

        var texts = panel.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("Key light", texts);
        Assert.Contains("127.0.0.1", texts);

        // The power toggle is the one ToggleButton whose CommandParameter is a LightDevice. Its
        // command is run directly with that device.
        var power = panel.GetVisualDescendants().OfType<ToggleButton>().Single(toggle => toggle.CommandParameter is LightDevice);
        power.Command!.Execute(power.CommandParameter);

        // Exactly one call, switching the saved device on, and the device row's IsOn follows it.
        Assert.Equal([("127.0.0.1", true)], lights.Calls);
        Assert.True(vm.Devices[0].IsOn);
    }

    [AvaloniaFact]
    public void TransitionListPicksTheStoredTransitionKindItNames()
    {
        var project = SlideAndAnimationViewModelTests.NewProjectViewModel();
        // An anonymous object with a Project property is used as the panel's DataContext.
        var panel = new ProjectSettingsPanel { DataContext = new { Project = project } };
        var window = new Window { Content = panel };
        // The English string resources are merged so that TryFindResource can find the transition
        // names the list items show.
        window.Resources.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(new Uri("avares://BrireVia/"))
            { Source = new Uri("avares://BrireVia/Localization/Strings.en.axaml") });
        window.Show();
        var list = panel.GetVisualDescendants().OfType<ComboBox>().First();

        // For each kind, the item whose content equals the localized name is selected, and the
        // stored TransitionType must then equal that enum value as an int. FindIndex gives -1 when
        // no item matches, which clears the selection and fails the check.
        foreach (var kind in new[] { "Slide", "Fade", "Zoom", "Wipe", "ZoomAndSlide", "Scale" })
        {
            window.TryFindResource("Transition" + kind, out var name);
            list.SelectedIndex = list.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => Equals(item.Content, name));
            Assert.Equal((int)Enum.Parse<CallaVia.Studio.Domain.Project.SceneTransitionKind>(kind), project.Project!.TransitionType);
        }
    }

    /// <summary>
    /// InputDevices is settable so a test can swap the list. Refresh only raises DevicesChanged.
    /// </summary>
    private sealed class Microphones : IAudioDeviceService
    {
        public IReadOnlyList<AudioDevice> InputDevices { get; set; } = [new AudioDevice { Name = "USB Mic", IsInput = true }];
        public IReadOnlyList<AudioDevice> OutputDevices => [];
        public AudioDevice? DefaultInput => null;
        public AudioDevice? DefaultOutput => null;
        public void Refresh() => DevicesChanged?.Invoke();
        public event Action? DevicesChanged;
    }

    [AvaloniaFact]
    public void SavedMicrophoneStaysChosenWhenTheDeviceListChanges()
    {
        var settings = new AppSettings();
        settings.SubtitleSettings.MicrophoneDeviceName = "USB Mic";
        var devices = new Microphones();
        var vm = new SubtitleSettingsViewModel(settings, devices, new CallaVia.Studio.Engine.Subtitles.Registry.SubtitleModelStore(), null,
            new CallaVia.Studio.Engine.Subtitles.SileroVadModelStore(Path.Combine(Path.GetTempPath(), "callavia-no-vad")));
        var window = new Window { Content = new SubtitleSettingsPanel { DataContext = vm } };
        window.Show();
        var picker = window.GetVisualDescendants().OfType<ComboBox>().Single(box => box.Name == "MicrophoneComboBox");
        Assert.Equal("USB Mic", ((SubtitleMicrophoneOption)picker.SelectedItem!).DeviceName);

        // A new list is published that holds the same name plus another device. RunJobs lets any
        // work posted to the UI thread by DevicesChanged run before the checks.
        devices.InputDevices = [new AudioDevice { Name = "USB Mic", IsInput = true }, new AudioDevice { Name = "Headset", IsInput = true }];
        devices.Refresh();
        Dispatcher.UIThread.RunJobs();

        // Both the stored setting and the view model's selection must still name the saved
        // microphone.
        Assert.Equal("USB Mic", settings.SubtitleSettings.MicrophoneDeviceName);
        Assert.Equal("USB Mic", vm.SelectedMicrophone?.DeviceName);
    }
}
