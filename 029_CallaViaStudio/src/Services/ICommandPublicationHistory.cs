/*
 * Tells whether it owns a command's publication, and reserves that publication within a
 * publication group.
 */
using CallaVia.Studio.Commands;

namespace CallaVia.Studio.Services;

interface ICommandPublicationHistory
{
    bool OwnsPublicationCommand(IUndoRedoCommand command);

    ICommandHistoryReservation ReservePublication(
        IUndoRedoCommand command,
        CommandHistoryPublication group);
}
