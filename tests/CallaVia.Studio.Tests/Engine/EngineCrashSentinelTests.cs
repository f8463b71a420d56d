/*
 * Checks that a crash session sentinel reports a prior run that never completed shutdown, and
 * whose process is gone, as an unclean shutdown exactly once. A clean shutdown removes the current
 * run's marker, so the next run finds no evidence and resets the consecutive count.
 */
using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineCrashSentinelTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("callavia-sentinel-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Uses the real process id and start time, so the process probe sees this run as still alive.
    /// </summary>
    private static CrashRunIdentity CurrentProcessRun()
    {
        using var process = Process.GetCurrentProcess();
        return new CrashRunIdentity(Guid.NewGuid(), process.Id, process.StartTime.ToUniversalTime().Ticks,
            DateTimeOffset.UtcNow, "test");
    }

#pragma warning disable CA1416 // The probe's process checks run on every platform .NET supports.
    private CrashSessionSentinel Begin(CrashRunIdentity run) =>
        CrashSessionSentinel.Begin(_directory, run, new RuntimeCrashProcessProbe());
#pragma warning restore CA1416

    [Fact]
    public void RunThatLeftItsMarkerIsReportedUncleanOnceAndACleanRunLeavesNone()
    {
        // A previous run whose process is gone and that never completed its shutdown.
        var crashed = new CrashRunIdentity(Guid.NewGuid(), int.MaxValue - 7, DateTime.UtcNow.AddHours(-1).Ticks,
            DateTimeOffset.UtcNow.AddHours(-1), "test");
        // The process id int.MaxValue − 7 is not expected to belong to a live process. This run
        // never calls CompleteCleanShutdown, so its marker stays behind.
        Begin(crashed);

        var next = Begin(CurrentProcessRun());
        var evidence = Assert.Single(next.PriorRunEvidence);
        Assert.Equal(CrashRunEvidenceKind.UncleanShutdown, evidence.Kind);
        Assert.Equal(crashed.RunId, evidence.Run!.RunId);
        // One unclean shutdown is counted, which is not yet enough to offer safe mode.
        Assert.Equal(1, next.CurrentRun.ConsecutiveUncleanShutdowns);
        Assert.False(next.ShouldOfferSafeMode);

        // After the clean shutdown the marker is gone, so the following Begin reports no prior
        // evidence and the count is back at zero.
        next.CompleteCleanShutdown();
        Assert.False(File.Exists(next.CurrentMarkerPath));
        var after = Begin(CurrentProcessRun());
        Assert.Empty(after.PriorRunEvidence);
        Assert.Equal(0, after.CurrentRun.ConsecutiveUncleanShutdowns);
    }
}
