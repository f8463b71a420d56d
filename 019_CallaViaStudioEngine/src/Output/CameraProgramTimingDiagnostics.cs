/*
 * Keeps four process-wide counters about published camera programs and their timing receipts:
 * stale receipts, overflowing camera contributions and missing timing. Internal callers bump them
 * atomically and any caller can read all four at once through a snapshot.
 */
namespace CallaVia.Studio.Engine.Output;

public readonly record struct CameraProgramTimingReceiptSnapshot(
    long PublishedPrograms,
    long StaleReceipts,
    long OverflowCameraContributions,
    long MissingTimingContributions);

public static class CameraProgramTimingDiagnostics
{
    private static long s_programs;
    private static long s_stale;
    private static long s_overflow;
    private static long s_missing;

    internal static void RecordProgram()
        => Interlocked.Increment(ref s_programs);

    internal static void RecordStaleReceipt()
        => Interlocked.Increment(ref s_stale);

    internal static void RecordOverflow()
        => Interlocked.Increment(ref s_overflow);

    internal static void RecordMissingTiming()
        => Interlocked.Increment(ref s_missing);

    /// <summary>
    /// Each counter is read separately, so while other threads keep recording, the four values can
    /// come from slightly different moments and need not agree with each other.
    /// </summary>
    public static CameraProgramTimingReceiptSnapshot Snapshot()
        => new(
            Interlocked.Read(in s_programs),
            Interlocked.Read(in s_stale),
            Interlocked.Read(in s_overflow),
            Interlocked.Read(in s_missing));
}
