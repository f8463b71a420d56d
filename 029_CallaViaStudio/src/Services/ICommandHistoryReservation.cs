/*
 * Reserved history publication for one command, moved through its lifecycle; Complete takes
 * whether the command committed.
 */
using CallaVia.Studio.Commands;

namespace CallaVia.Studio.Services;

interface ICommandHistoryReservation
{
    void Begin();

    void Activate();

    void EnsureValid();

    bool Adopt();

    void Complete(bool committed);

    void FinishExecution();

    void Notify();

    void Release();
}
