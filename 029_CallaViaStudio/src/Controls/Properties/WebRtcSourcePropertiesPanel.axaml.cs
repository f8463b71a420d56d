using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>Properties of a WebRTC source element: its name, pairing link and state, volume, mute and mirroring.</summary>
public partial class WebRtcSourcePropertiesPanel : UserControl
{
    public WebRtcSourcePropertiesPanel()
    {
        InitializeComponent();
    }
}
