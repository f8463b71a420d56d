using System.Globalization;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Input;
using CallaVia.Studio.Converters;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class ConverterTests
{
    [Fact]
    public void PriceConverterKeepsDecimalFormAndLeavesModelAloneForUnsetValues()
    {
        var converter = DoubleToNullableDecimalConverter.Instance;
        Assert.Equal(0.1m, converter.Convert(0.1, typeof(decimal?), null, CultureInfo.InvariantCulture));
        Assert.Equal(12.5, converter.ConvertBack(12.5m, typeof(double), null, CultureInfo.InvariantCulture));

        Assert.Same(BindingOperations.DoNothing, converter.Convert(double.NaN, typeof(decimal?), null, CultureInfo.InvariantCulture));
        Assert.Same(BindingOperations.DoNothing, converter.Convert(double.MaxValue, typeof(decimal?), null, CultureInfo.InvariantCulture));
        Assert.Same(BindingOperations.DoNothing, converter.ConvertBack(null, typeof(double), null, CultureInfo.InvariantCulture));
    }

    [AvaloniaFact]
    public void FontFamilyConverterShowsNameAndFallsBackToDefault()
    {
        var converter = new FontFamilyConverter();
        Assert.Equal("Arial", converter.Convert(null, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("Courier New", converter.Convert(new FontFamily("Courier New"), typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal(FontFamily.Default, converter.ConvertBack("", typeof(FontFamily), null, CultureInfo.InvariantCulture));
    }

    private enum Quality
    {
        [System.ComponentModel.Description("High quality")] High,
        [System.ComponentModel.Description("")] Low,
    }

    [Fact]
    public void EnumDescriptionUsesDescriptionElseMemberName()
    {
        var converter = EnumDescriptionConverter.Instance;
        Assert.Equal("High quality", converter.Convert(Quality.High, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("Low", converter.Convert(Quality.Low, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("5", converter.Convert((Quality)5, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal(42, converter.Convert(42, typeof(string), null, CultureInfo.InvariantCulture));
    }

    [AvaloniaFact]
    public void KeyCombinationIsSplitOnSpacedPlusOnly()
    {
        var converter = KeyCombinationInlinesConverter.Instance;
        var runs = Assert.IsType<InlineCollection>(converter.Convert("Ctrl + Shift+S", typeof(InlineCollection), null, CultureInfo.InvariantCulture));
        Assert.Equal(["Ctrl", " + ", "Shift+S"], runs.OfType<Run>().Select(r => r.Text));
    }

    [Fact]
    public void EqualityConverterShowsMatchAndWritesParameterBackOnlyWhenChecked()
    {
        var converter = EqualityConverter.Instance;
        Assert.Equal(true, converter.Convert(4.0, typeof(bool), 4.0, CultureInfo.InvariantCulture));
        Assert.Equal(false, converter.Convert(2.0, typeof(bool), 4.0, CultureInfo.InvariantCulture));
        Assert.Equal(4.0, converter.ConvertBack(true, typeof(double), 4.0, CultureInfo.InvariantCulture));
        Assert.Same(BindingOperations.DoNothing, converter.ConvertBack(false, typeof(double), 4.0, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void SelectedToolbarColourGetsTheLargerRoundSwatch()
    {
        var size = ToolbarSelectedColorSizeConverter.Instance;
        var radius = ToolbarSelectedColorCornerRadiusConverter.Instance;
        object?[] selected = [Colors.Red, Colors.Red];
        object?[] other = [Colors.Blue, Colors.Red];

        var selectedSize = (double)size.Convert(selected, typeof(double), null, CultureInfo.InvariantCulture)!;
        var otherSize = (double)size.Convert(other, typeof(double), null, CultureInfo.InvariantCulture)!;

        Assert.True(selectedSize > otherSize);
        Assert.Equal(new Avalonia.CornerRadius(selectedSize / 2), radius.Convert(selected, typeof(Avalonia.CornerRadius), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void HasConflictsConverterShowsTheWarningOnlyWhenTwoActionsShareAChord()
    {
        var service = new KeyBindingService();
        var converter = new HasConflictsConverter();
        var clean = new KeyBindingsSettingsViewModel(service, new AppSettings());
        var before = (bool)converter.Convert(clean.Bindings, typeof(bool), null, CultureInfo.InvariantCulture)!;

        var taken = service.GetAllBindings().First(binding => binding.InputType == InputType.Keyboard && binding.Key != Key.None);
        var other = Enum.GetValues<KeyBindingAction>().First(action =>
            action != taken.Action && action != KeyBindingAction.ToggleTeleprompter);
        service.RegisterBinding(new CallaVia.Studio.Models.KeyBinding(other, taken.Key, taken.Modifiers));
        var conflicted = new KeyBindingsSettingsViewModel(service, new AppSettings());

        Assert.Equal(clean.Bindings.Any(binding => binding.HasConflict), before);
        Assert.True((bool)converter.Convert(conflicted.Bindings, typeof(bool), null, CultureInfo.InvariantCulture)!);
        Assert.False((bool)converter.Convert(null, typeof(bool), null, CultureInfo.InvariantCulture)!);
    }
}
