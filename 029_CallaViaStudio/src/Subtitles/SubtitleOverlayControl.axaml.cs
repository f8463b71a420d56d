/*
 * Avalonia user control whose constructor clears its data context, then loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Subtitles;

public partial class SubtitleOverlayControl : UserControl
{
    public SubtitleOverlayControl()
    {
        DataContext = null;
        InitializeComponent();
    }
}
