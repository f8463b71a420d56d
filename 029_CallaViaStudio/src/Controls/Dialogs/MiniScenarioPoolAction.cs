namespace CallaVia.Studio.Controls.Dialogs;

enum MiniScenarioPoolAction
{
    /// <summary>
    /// Display an existing Pool in the canvas without changing its management
    /// state. The ordinary text and image selection entrances remain
    /// available for media selection.
    /// </summary>
    Add,

    /// <summary>Create a Pool specifically in the canvas.</summary>
    Create,

    /// <summary>Edit an existing Pool's candidates in the canvas.</summary>
    Edit,

    /// <summary>Share one Pool as a read-only text file.</summary>
    ExportText,

    /// <summary>Delete a Pool from the canvas.</summary>
    Delete,

    /// <summary>Make a complete Pool eligible as an instance-management Pool.</summary>
    Activate,

    /// <summary>Remove a managed Pool from instance management.</summary>
    Deactivate
}
