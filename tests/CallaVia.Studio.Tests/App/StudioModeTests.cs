/*
 * Drives the studio-mode toolbar inside the running program window. It starts the countdown timer
 * through the toolbar buttons' own commands. It then opens the colour flyout and counts its items.
 * The test joins the shared app-profile collection, which xUnit runs one at a time, so it does not
 * overlap the other program-window tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class StudioModeTests
{
    [AvaloniaFact]
    public Task StudioToolbarTimerCountsDownAndItsPaletteHoldsThePresets() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var toolbar = window.GetVisualDescendants().OfType<StudioModeToolbar>().Single();
        var buttons = toolbar.GetLogicalDescendants().OfType<Button>().ToList();
        // The toolbar's DataContext is its panel view model. Buttons are found by comparing each
        // one's Command with the panel's commands, not by position.
        var panel = (ViewModels.StudioModePanelViewModel)toolbar.DataContext!;
        var toggle = buttons.Single(button => button.Command == panel.ToggleTimerCommand);
        // The start/stop toggle starts out disabled and only becomes usable once a time has been
        // set.
        Assert.False(toggle.IsEnabled);

        // A single press of the increase button is expected to give a time that reads 00:59 once
        // counting has begun.
        buttons.Single(button => button.Command == panel.IncreaseTimerCommand).Command!.Execute(null);
        toggle.Command!.Execute(null);
        // The test polls for up to 5 seconds, so at least one tick of the countdown must have
        // happened.
        await ProgramWindow.PumpUntil(() => panel.TimerText == "00:59", TimeSpan.FromSeconds(5));

        Assert.Equal("00:59", panel.TimerText);
        Assert.Contains("active", toggle.Classes);
        var colours = buttons.Single(button => button.Classes.Contains("color-button-wrapper"));
        colours.Flyout!.ShowAt(colours);
        // The condition never holds, so this just keeps the UI pumping for the full 200 ms while
        // the flyout opens.
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(200));
        // The flyout's content is a Border wrapping an ItemsControl. It must hold one item for
        // each entry in PresetColors.
        Assert.Equal(panel.PresetColors.Length, ((ItemsControl)((Border)((Flyout)colours.Flyout).Content!).Child!).ItemCount);
    });
}
