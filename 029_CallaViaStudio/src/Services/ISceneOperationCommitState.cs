namespace CallaVia.Studio.Services;

/// <summary>
/// Implemented by operation scopes that finish with an external outcome, so they can
/// distinguish user rollback from cancellation caused by application shutdown.
/// </summary>
internal interface ISceneOperationCommitState
{
    /// <summary>
    /// True once the outcome has been committed, so a later cancel is read as application shutdown
    /// rather than user rollback.
    /// </summary>
    bool IsCommitted { get; }
}
