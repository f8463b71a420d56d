/*
 * Adds history-side execute and undo calls to an undo/redo command, which must also be disposed.
 */
namespace CallaVia.Studio.Commands;

interface ITransactionalHistoryCommand : IUndoRedoCommand, IDisposable
{
    void ExecuteInHistory();

    void UndoInHistory();
}
