/*
 * Adds an already executed command to history at a boundary, returning a bool.
 */
using CallaVia.Studio.Commands;

namespace CallaVia.Studio.Services;

interface ICommandBoundaryHistorySink
{
    bool AddExecutedCommandAtBoundary(IUndoRedoCommand command);
}
