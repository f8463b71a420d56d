/*
 * Lists why entering Studio mode can be refused; None means nothing blocks it.
 */
namespace CallaVia.Studio.Services;

internal enum StudioModeEntryBlockReason
{
    None,
    NoOpenProject,
    ModalDialogOpen,
    TextEditing,
    StudioDisplayUnavailable
}
