namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Reports that contaminated display cleanup removed every GPU and CPU
/// resource. The original GPU failure remains the inner exception.
/// </summary>
internal sealed class ProgramDisplayCleanupCompletedException :
    Exception
{
    /// <summary>
    /// The inner exception is mandatory because it carries the GPU failure that triggered the
    /// cleanup.
    /// </summary>
    internal ProgramDisplayCleanupCompletedException(Exception innerException)
        : base(
            "Program display resources were fully released after a " +
            "completed GPU operation error.",
            innerException)
    {
        ArgumentNullException.ThrowIfNull(innerException);
    }
}
