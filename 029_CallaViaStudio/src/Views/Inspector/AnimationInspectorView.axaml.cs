/*
 * Code-behind for the animation inspector; it only loads its XAML layout.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Views.Inspector;

public partial class AnimationInspectorView : UserControl
{
    public AnimationInspectorView()
    {
        InitializeComponent();
    }
}
