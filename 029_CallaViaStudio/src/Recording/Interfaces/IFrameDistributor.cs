using System.Threading.Tasks;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface for distributing frames to multiple outputs.
/// </summary>
public interface IFrameDistributor
{
    /// <summary>
    /// Distributes a frame to all registered outputs.
    /// </summary>
    /// <param name="frameData">Frame data as byte array.</param>
    Task DistributeFrameAsync(byte[] frameData);

    /// <summary>
    /// Registers an output that receives frames.
    /// </summary>
    /// <param name="output">The output to add.</param>
    Task AddOutput(IFrameOutput output);

    /// <summary>
    /// Unregisters an output.
    /// </summary>
    /// <param name="output">The output to remove.</param>
    Task RemoveOutput(IFrameOutput output);

    /// <summary>
    /// Removes all registered outputs.
    /// </summary>
    void ClearOutputs();
}
