/*
 * Avalonia user control that loads its markup layout and can move keyboard focus to LeftOption.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace CallaVia.Studio.Controls.Properties;

public partial class SceneSpeakerSettingsPanel : UserControl
{
    public SceneSpeakerSettingsPanel()
    {
        InitializeComponent();
    }

    public void FocusPosition()
    {
        // Does nothing when LeftOption is null.
        LeftOption?.Focus();
    }
}
