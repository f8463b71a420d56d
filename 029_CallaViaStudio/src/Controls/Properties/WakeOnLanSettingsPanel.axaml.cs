/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Properties;

public sealed partial class WakeOnLanSettingsPanel : UserControl
{
    public WakeOnLanSettingsPanel()
    {
        // Without this load, the panel would have no content.
        AvaloniaXamlLoader.Load(this);
    }
}
