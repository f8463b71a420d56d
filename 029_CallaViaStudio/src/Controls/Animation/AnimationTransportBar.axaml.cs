/*
 * Code-behind for a user control whose layout comes entirely from its paired XAML file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Animation;

public partial class AnimationTransportBar : UserControl
{
    public AnimationTransportBar()
    {
        // Loads the XAML so its child controls exist before the control is used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
