namespace CallaVia.Studio.Services;

/// <summary>
/// Execute is the default value.
/// </summary>
public enum CommandAction
{
    /// <summary>Execute the command.</summary>
    Execute,

    /// <summary>Undo the command.</summary>
    Undo,

    /// <summary>Redo the command.</summary>
    Redo
}
