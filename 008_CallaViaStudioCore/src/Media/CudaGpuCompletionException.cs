namespace CallaVia.Studio.Core.Media;

/// <summary>Signals that a retained producer context failed to report useful-work completion.</summary>
public sealed class CudaGpuCompletionException : Exception
{
    /// <summary>
    /// Keeps the underlying failure as the inner exception so the cause of the completion failure
    /// is not lost.
    /// </summary>
    public CudaGpuCompletionException(string message, Exception innerException) : base(message, innerException) { }
}
