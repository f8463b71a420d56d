/*
 * Immutable record of a native resource's category, owner type, associated failure and estimated
 * size in bytes.
 */
namespace CallaVia.Studio.Core;

public sealed record NativeResourceQuarantineEntry(
    string Category,
    string OwnerType,
    Exception Failure,
    long EstimatedBytes);
