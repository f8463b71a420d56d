/*
 * Immutable value carrying one reader callback's status, raw flags, timestamps and per-condition
 * booleans.
 */
namespace CallaVia.Studio.Camera.Abstractions;

internal readonly record struct CameraMfReaderCallback(
    int Status, uint Flags, long Timestamp100Ns, long Qpc, bool SamplePresent, uint UnknownFlags,
    bool StreamTick, bool TypeChange, bool Error, bool EndOfStream);
