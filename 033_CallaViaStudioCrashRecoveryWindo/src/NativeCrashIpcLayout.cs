/*
 * Lays out a 64-byte block shared with native code, with fixed offsets for a schema version, a
 * command word, process and thread IDs, an exception pointer and the hang watchdog fields.
 * Initialize zeroes the whole block, then stamps the schema version and process ID. A full memory
 * barrier follows, so those stores are visible before the block is used.
 */
namespace CallaVia.Studio.CrashRecovery.Windows;

internal static class NativeCrashIpcLayout
{
    internal const int Capacity = 64;
    internal const int SchemaVersion = 2;
    internal const int SchemaVersionOffset = 0;
    internal const int CommandOffset = 4;
    internal const int ProcessIdOffset = 8;
    internal const int ThreadIdOffset = 12;
    internal const int ExceptionPointersOffset = 16;
    /// <summary>
    /// The exception pointer at 16 gets eight bytes, which leaves the hang state at 24 and the
    /// 8-byte heartbeat at 32, an aligned offset.
    /// </summary>
    internal const int HangStateOffset = 24;
    internal const int HangTimeoutMillisecondsOffset = 28;
    internal const int HangHeartbeatTicksOffset = 32;
    internal const int HangUiThreadIdOffset = 40;
    internal const int DumpCommand = 1;
    internal const int StopCommand = 2;

    internal static unsafe void Initialize(byte* pointer, uint processId)
    {
        if (pointer == null)
        {
            throw new ArgumentNullException(nameof(pointer));
        }

        if (processId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId), processId, "Process ID must be non-zero.");
        }

        // Clearing all Capacity bytes first leaves the command word and every hang field at zero.
        new Span<byte>(pointer, Capacity).Clear();
        *(int*)(pointer + SchemaVersionOffset) = SchemaVersion;
        *(int*)(pointer + ProcessIdOffset) = unchecked((int)processId);
        Interlocked.MemoryBarrier();
    }
}
