using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class DrawingSettingsPanel : UserControl
{
}
