/*
 * Extends the authoring host with a field-control check, a nullable scope for starting property
 * input, and the undo manager used for input.
 */
using Avalonia.Controls;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Properties;

interface ISelectionPropertyInputHost : IElementPropertyAuthoringHost
{
    bool IsFieldControl(Control? control);

    ISceneOperationScope? BeginPropertyInput(Control? control);

    IUndoRedoManager InputHistory { get; }
}
