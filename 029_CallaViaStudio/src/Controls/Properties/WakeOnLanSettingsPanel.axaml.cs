using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Code-behind for the Wake-on-LAN panel; all behaviour comes from the bound
/// WakeOnLanSettingsViewModel.
/// </summary>
public sealed class WakeOnLanSettingsPanel : UserControl
{
    public WakeOnLanSettingsPanel()
    {
        // Loads the XAML directly, so InitializeComponent is never called and SendWakeOnLanButton
        // stays null unless InitializeComponent runs.
        AvaloniaXamlLoader.Load(this);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var NameScopeNameFinder = this.FindNameScope();
        SendWakeOnLanButton = NameScopeNameFinder?.Find<Button>("SendWakeOnLanButton")!;
    }

#pragma warning disable CS0169, CS0649, CA1823, SA1369 // Field is never assigned to, and will always have its default value
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Avalonia.Controls.Button SendWakeOnLanButton;
}
