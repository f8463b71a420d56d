namespace CallaVia.Studio.Engine.Windows.Compositor;

/// <summary>
/// Construction failure wrapper which forbids premature destruction of the creator's host
/// window. <see cref="Retirement"/> is the only safe predecessor of native teardown.
/// </summary>
public sealed class ProjectionConstructionRetirementException : Exception
{
    public Task Retirement { get; }

    /// <summary>
    /// Internal construction only, so the retirement task always accompanies the failure it belongs
    /// to.
    /// </summary>
    internal ProjectionConstructionRetirementException(
        Exception constructionFailure,
        Task retirement)
        : base(
            "Projection construction failed; native retirement must be observed before destroying its window.",
            constructionFailure)
    {
        ArgumentNullException.ThrowIfNull(constructionFailure);
        ArgumentNullException.ThrowIfNull(retirement);
        // Callers destroying the host window must await this task first.
        Retirement = retirement;
    }
}
