/*
 * Immutable snapshot of one GPU adapter's local and non-local memory usage, budget and epoch
 * high-water bytes.
 */
namespace CallaVia.Studio.Engine.Diagnostics;


public readonly record struct GpuProcessMemoryDiagnostics(
	long AdapterLuid,
	int AdapterEpoch,
	long LocalUsageBytes,
	long LocalBudgetBytes,
	long LocalEpochHighWaterBytes,
	long NonLocalUsageBytes,
	long NonLocalBudgetBytes,
	long NonLocalEpochHighWaterBytes);
