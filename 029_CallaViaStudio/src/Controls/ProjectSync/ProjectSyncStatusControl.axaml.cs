using Avalonia.Controls;

namespace CallaVia.Studio.Controls.ProjectSync;

/// <summary>Toolbar chip with the cloud sync state of the open project; a click lists its sync actions (sync now, link, open, apply, review, unlink).</summary>
public partial class ProjectSyncStatusControl : UserControl
{
    public ProjectSyncStatusControl()
    {
        InitializeComponent();
    }
}
