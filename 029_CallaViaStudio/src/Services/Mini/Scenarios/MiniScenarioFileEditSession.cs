namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;

/// <summary>
/// A scenario being edited as a user file, apart from the one the kiosk is running: it has its own
/// store (draft, resources, saves) under the edit-session root, and may be saved only through the
/// runtime that created it.
/// </summary>
internal sealed class MiniScenarioFileEditSession : IAsyncDisposable
{
    private readonly object _owner;
    private readonly MiniScenarioStore _store;

    private MiniScenarioFileEditSession(object owner, MiniScenarioStore store)
    {
        _owner = owner;
        _store = store;
    }

    internal static async Task<MiniScenarioFileEditSession> CreateAsync(
        object owner, string root, ScenarioDocument document, Action<Exception> failureSink)
    {
        ArgumentNullException.ThrowIfNull(document);
        var session = Start(owner, root, failureSink);
        try
        {
            Accept(session._store.Create(document), "create");
            return session;
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal static async Task<MiniScenarioFileEditSession> OpenAsync(
        object owner, string root, string sourcePath, Action<Exception> failureSink, CancellationToken cancellationToken)
    {
        var session = Start(owner, root, failureSink);
        try
        {
            Accept(await session._store.OpenUntrustedAsync(sourcePath, cancellationToken).ConfigureAwait(false), "open");
            return session;
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal void EnsureOwner(object owner)
    {
        if (!ReferenceEquals(owner, _owner))
            throw new InvalidOperationException("The scenario edit session belongs to another runtime.");
    }

    internal Task<MiniScenarioSaveResult> SaveAsync(ScenarioDocument document, long expectedRevision, string targetPath,
        MiniScenarioSaveMode mode, CancellationToken cancellationToken = default) =>
        _store.SaveCandidateAsync(document, expectedRevision, targetPath, mode, cancellationToken);

    public ValueTask DisposeAsync() => _store.DisposeAsync();

    private static MiniScenarioFileEditSession Start(object owner, string root, Action<Exception> failureSink)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var sessionRoot = Path.Combine(root, Guid.NewGuid().ToString("N"));
        return new MiniScenarioFileEditSession(owner, new MiniScenarioStore(
            Path.Combine(sessionRoot, "Workspaces"),
            new MiniScenarioAutosaveOptions(Path.Combine(sessionRoot, "Autosave")),
            failureSink));
    }

    private static void Accept(ScenarioSessionCommandResult result, string operation)
    {
        if (!result.IsAccepted)
            throw new InvalidOperationException($"The scenario edit session could not {operation} the scenario: {result.RejectionReason}.");
    }
}
