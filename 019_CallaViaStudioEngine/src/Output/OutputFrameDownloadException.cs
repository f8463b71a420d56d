/*
 * Exception for a failed output frame download. It carries the output's name and the readback
 * status, or a null status when the download threw before any status existed.
 */
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

internal sealed class OutputFrameDownloadException : Exception
{
    internal OutputFrameDownloadException(
        string output, Nv12ReadbackStatus? status, Exception? innerException = null)
        : base(CreateMessage(output, status), innerException)
    {
        Output = !string.IsNullOrWhiteSpace(output)
            ? output
            : throw new ArgumentException(
                "Output frame download failure requires an output identity.", nameof(output));
        Status = status;
    }

    internal string Output { get; }
    internal Nv12ReadbackStatus? Status { get; }

    private static string CreateMessage(string output, Nv12ReadbackStatus? status)
    {
        // Because this runs as the base constructor argument, it rejects a null or blank output
        // before the constructor body is reached.
        ArgumentException.ThrowIfNullOrWhiteSpace(output);
        if (status is null)
            return output + " frame download threw before a readback status was available.";
        return $"{output} frame download failed with status {status.Value}.";
    }
}
