using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>The Stream Deck page of the smart-device settings: the switch, brightness, the key actions of each page and the profile.</summary>
public partial class StreamDeckSettingsPanel : UserControl
{
    public StreamDeckSettingsPanel()
    {
        InitializeComponent();
    }
}
