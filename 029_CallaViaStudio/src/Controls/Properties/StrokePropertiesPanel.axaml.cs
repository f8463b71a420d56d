/*
 * Declares a user control with no logic of its own beyond a constructor that builds its contents
 * from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CallaVia.Studio.Controls.Animation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Properties
{
    public partial class StrokePropertiesPanel : UserControl
    {
        public StrokePropertiesPanel()
        {
            // Child controls declared in markup exist only after this call, so code touching them
            // belongs after it.
            InitializeComponent();
        }
    }
}
