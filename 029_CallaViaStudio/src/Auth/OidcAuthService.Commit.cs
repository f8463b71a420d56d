using CallaVia.Studio.Services.ProjectSync;

namespace CallaVia.Studio.Auth;

public sealed partial class OidcAuthService
{
    /// <summary>
    /// Makes <paramref name="tokens"/> the live session if <paramref name="generation"/> is still
    /// current, saving them first when <paramref name="persist"/> is set. Returns whether the
    /// session was taken.
    /// </summary>
    private async Task<bool> CommitSessionAsync(
        TokenSet tokens,
        ProjectSyncActorIdentity? actor,
        int generation,
        bool newSession = false,
        bool persist = true)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var commit = new SessionCommit(generation);
        await _persistenceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!persist)
            {
                // Restored tokens are what the store already holds.
                await ApplyAndSaveSessionAsync(tokens, actor!, commit, tokens, newSession, persist: false).ConfigureAwait(false);
            }
            else
            {
                await using var operation = await _tokenStore.AcquireOperationAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                var saved = await _tokenStore.LoadAsync().ConfigureAwait(false);
                await ApplyAndSaveSessionAsync(tokens, actor!, commit, saved, newSession, persist: true).ConfigureAwait(false);
            }
        }
        finally
        {
            _persistenceGate.Release();
            FinishCommit(commit);
        }
        return commit.Applied;
    }
}
