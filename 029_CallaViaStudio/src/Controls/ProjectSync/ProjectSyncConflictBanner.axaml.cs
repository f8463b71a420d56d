/*
 * User control code-behind that clears its DataContext before loading its markup.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.ProjectSync;

public partial class ProjectSyncConflictBanner : UserControl
{
    public ProjectSyncConflictBanner()
    {
        DataContext = null;
        InitializeComponent();
    }
}
