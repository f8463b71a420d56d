/*
 * Tests recovery of native crash artifacts and the hang watchdog. Recover looks for
 * "native_{runId}" files of the given runs. A pending dump with a valid signature is published
 * with its status file and the IPC file is removed, while one without the signature is renamed as
 * invalid evidence. The hang tests share one memory block between the heartbeat, which arms and
 * pulses a deadline, and the evaluator, which claims a hang once that deadline has passed.
 */
using CallaVia.Studio.CrashRecovery.Windows;
using Xunit;

namespace CallaVia.Studio.Tests.CrashRecovery;

public sealed class NativeCrashRecoveryTests
{
    [Fact]
    public void PendingDumpOfAnUncleanRunIsPublishedWithItsStatus()
    {
        var directory = Directory.CreateTempSubdirectory("callavia-dumps-");
        try
        {
            var runId = Guid.NewGuid();
            var stem = Path.Combine(directory.FullName, $"native_{runId:N}");
            // The pending dump starts with the "MDMP" minidump signature.
            File.WriteAllBytes(stem + ".dmp.pending", "MDMP\x93\xa7"u8.ToArray());
            File.WriteAllText(stem + ".dmp.pending.status.json", "{}");
            // An IPC sidecar for the same run, which publishing is expected to delete.
            File.WriteAllBytes(stem + ".ipc", new byte[64]);

            // The run id is passed twice but produces a single result.
            var result = Assert.Single(NativeCrashArtifactRecovery.Recover(directory.FullName, [runId, runId]));

            Assert.True(result.IsPublished);
            Assert.Equal("native_crash_dump_recovered", result.DiagnosticCode);
            Assert.Equal(stem + ".dmp", result.PublishedPath);
            // The published dump keeps the pending file's bytes unchanged.
            Assert.Equal("MDMP\x93\xa7"u8.ToArray(), File.ReadAllBytes(stem + ".dmp"));
            Assert.Equal(stem + ".dmp.status.json", result.StatusPath);
            Assert.False(File.Exists(stem + ".ipc"));
            Assert.False(File.Exists(stem + ".dmp.pending"));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public void PendingFileWithoutDumpSignatureIsKeptAsInvalidEvidence()
    {
        var directory = Directory.CreateTempSubdirectory("callavia-dumps-");
        try
        {
            var runId = Guid.NewGuid();
            var pending = Path.Combine(directory.FullName, $"native_{runId:N}.dmp.pending");
            // Sixteen zero bytes carry no dump signature.
            File.WriteAllBytes(pending, new byte[16]);

            var result = Assert.Single(NativeCrashArtifactRecovery.Recover(directory.FullName, [runId]));

            Assert.False(result.IsPublished);
            Assert.Equal(pending + ".invalid", result.InvalidEvidencePath);
            Assert.True(File.Exists(pending + ".invalid"));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public unsafe void HangIsClaimedOnceAfterTheDeadlineAndPulsesThenReportCapturedEvidence()
    {
        byte* block = stackalloc byte[64];
        NativeCrashIpcLayout.Initialize(block, 1234);
        var clock = new ManualClock();
        var state = new SharedMemoryHangWatchdogState(block);
        // The heartbeat takes the UI thread id from this callback. The test later reads 7 back
        // from shared state.
        var heartbeat = new WindowsHangWatchdogHeartbeat(state, clock, () => 7);
        var evaluator = new HangWatchdogDeadlineEvaluator(state, clock);

        // Arms a 5-second deadline at the clock's start time.
        heartbeat.Arm(TimeSpan.FromSeconds(5));
        clock.Now += TimeSpan.FromSeconds(4).Ticks;
        // A pulse at 4 seconds moves the deadline to 5 seconds after the pulse, so at 8 seconds
        // the state is still healthy.
        Assert.Equal(HangWatchdogPulseResult.Published, heartbeat.Pulse());
        clock.Now += TimeSpan.FromSeconds(4).Ticks;
        Assert.Equal(HangWatchdogEvaluation.Healthy, evaluator.Evaluate(debuggerAttached: false));
        clock.Now += TimeSpan.FromSeconds(1).Ticks;

        // At 9 seconds, 5 seconds after the pulse, the hang is claimed once, and the next
        // evaluation sees the watchdog as disarmed.
        Assert.Equal(HangWatchdogEvaluation.Claimed, evaluator.Evaluate(debuggerAttached: false));
        Assert.Equal(HangWatchdogEvaluation.NotArmed, evaluator.Evaluate(debuggerAttached: false));
        // Once a hang has been claimed, a later pulse reports that evidence was already captured.
        Assert.Equal(HangWatchdogPulseResult.EvidenceAlreadyCaptured, heartbeat.Pulse());
        Assert.Equal(7u, state.Read().UiThreadId);
    }

    private sealed class ManualClock : IHangWatchdogClock
    {
        /// <summary>
        /// Ticks of 100 ns that the test advances by hand. The start value is non-zero.
        /// </summary>
        public long Now = 1_000_000;
        public long GetTimestamp100Nanoseconds() => Now;
    }
}
