/*
 * Immutable value snapshots of camera ingest counters, with the rotation record nested inside the
 * ingest record alongside frame, drop, CPU-work, ring-buffer and timing figures.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

public readonly record struct CameraRotationLedgerSnapshot(
	VideoRotation Rotation,
	long ReportedDegrees,
	long Changes,
	long InexactReports);

public readonly record struct CameraIngestLedgerSnapshot(
	long FramesReceived,
	long FramesPublished,
	long AdmissionDrops,
	long UnconsumedFrames,
	long DiscardedDecodes,
	long CallbackFailures,
	string LastCallbackFailure,
	CameraFrameRejections Rejected,
	CameraCpuWorkCounter Copy,
	CameraCpuWorkCounter PlanarRepack,
	CameraCpuWorkCounter Packed422ToNv12,
	CameraCpuWorkCounter SoftwareDecode,
	CameraCpuWorkCounter FfmpegGraph,
	long RingBufferBytes,
	long RingAllocations,
	long ReaderHighWater,
	DurationSummary Callback,
	DurationSummary CallbackSubscribers,
	DurationSummary CaptureToAcquire,
	DurationSummary LeaseHold,
	CameraAiLedgerSnapshot Ai,
	CameraRotationLedgerSnapshot DeviceRotation)
{
	/// <summary>
	/// Not a positional parameter, so it stays zero unless set with an object initializer.
	/// </summary>
	public long OverloadDrops { get; init; }
	/// <summary>
	/// Recomputed on each read from the five CPU work counters, e.g. 100 copy bytes plus 50 decode
	/// bytes gives 150.
	/// </summary>
	public long CpuRingWriteBytes =>
		Copy.Bytes + PlanarRepack.Bytes + Packed422ToNv12.Bytes + SoftwareDecode.Bytes + FfmpegGraph.Bytes;
}
