using Avalonia;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Hosts the surface and the notice; the bound IsSupported shows exactly one.
/// </summary>
public class Model3DView : UserControl
{
    public Model3DView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load((object)this);
        }
    }
}
