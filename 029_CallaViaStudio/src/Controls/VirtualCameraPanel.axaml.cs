using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>The virtual camera page of the interface settings: the cameras, their switches and the device setup.</summary>
public partial class VirtualCameraPanel : UserControl
{
    public VirtualCameraPanel()
    {
        InitializeComponent();
    }
}
