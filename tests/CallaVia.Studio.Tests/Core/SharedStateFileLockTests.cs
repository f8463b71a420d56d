/*
 * Checks that SharedStateFileLock lets only one holder at a time lock a state file, and that a
 * second holder is let in once the first is disposed.
 */
using CallaVia.Studio.Core;
using Xunit;

namespace CallaVia.Studio.Tests.Core;

public class SharedStateFileLockTests
{
    [Fact]
    public async Task SecondHolderIsRefusedUntilTheFirstReleases()
    {
        var directory = Directory.CreateTempSubdirectory("callavia-lock-");
        try
        {
            var state = Path.Combine(directory.FullName, "state.json");
            // The first holder takes the lock on a state file that does not exist yet.
            var first = await SharedStateFileLock.AcquireAsync(state, TestContext.Current.CancellationToken);

            // The second acquire has to wait, so it ends only when this 300 ms token cancels.
            using (var waiting = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    async () => await SharedStateFileLock.AcquireAsync(state, waiting.Token));
            }

            await first.DisposeAsync();
            // After release, a new holder gets the lock at once.
            await (await SharedStateFileLock.AcquireAsync(state, TestContext.Current.CancellationToken)).DisposeAsync();
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
