/*
 * A snapshot of a decode byte budget, its current and peak reservations, and its wait counts.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

public readonly record struct TransientDecodeDiagnostics(
    long BudgetBytes,
    long SourceBytesReserved,
    long PeakSourceBytesReserved,
    int Waiting,
    long Waits,
    long CancelledWaits,
    long OversizedReservations);
