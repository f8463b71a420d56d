/*
 * Code-behind for a user control whose layout is loaded from markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

public partial class Model3DView : UserControl
{
    public Model3DView()
    {
        InitializeComponent();
    }

}
