using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Light control section of the Smart Devices panel.
/// </summary>
public partial class LightControlPanel : UserControl
{
}
