/*
 * Avalonia user control whose constructor builds its content by loading the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Settings panel for updates
/// </summary>
public partial class UpdateSettingsPanel : UserControl
{
    public UpdateSettingsPanel()
    {
        // Content and named elements from the markup exist only after this load runs.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
