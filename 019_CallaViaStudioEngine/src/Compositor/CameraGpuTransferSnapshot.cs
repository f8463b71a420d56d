/*
 * Immutable counts of CPU uploads, uploaded bytes and native imports.
 */
namespace CallaVia.Studio.Engine.Compositor;

public readonly record struct CameraGpuTransferSnapshot(
    long CpuUploadCount,
    long CpuUploadBytes,
    long NativeImportCount);
