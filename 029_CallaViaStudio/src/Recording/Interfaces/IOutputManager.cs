using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface for managing multiple output streams.
/// </summary>
/// <remarks>
/// Interface for managing multiple output streams.
/// </remarks>
public interface IOutputManager : IDisposable
{
    /// <summary>
    /// Gets the dictionary of active outputs.
    /// </summary>
    IReadOnlyDictionary<string, IFrameOutput> ActiveOutputs { get; }

    /// <summary>
    /// Gets whether any output is active.
    /// </summary>
    bool HasActiveOutputs { get; }

    /// <summary>
    /// Gets the count of active outputs.
    /// </summary>
    int ActiveOutputCount { get; }

    /// <summary>
    /// Adds a new output to the pipeline.
    /// </summary>
    /// <param name="outputId">Unique identifier for the output.</param>
    /// <param name="output">The output instance to add.</param>
    /// <returns>True if added successfully.</returns>
    Task<bool> AddOutputAsync(string outputId, IFrameOutput output);

    /// <summary>
    /// Removes an output from the pipeline.
    /// </summary>
    /// <param name="outputId">The identifier of the output to remove.</param>
    /// <returns>True if removed successfully.</returns>
    Task<bool> RemoveOutputAsync(string outputId);

    /// <summary>
    /// Checks if an output exists.
    /// </summary>
    /// <param name="outputId">The identifier to check.</param>
    /// <returns>True if the output exists.</returns>
    bool HasOutput(string outputId);

    /// <summary>
    /// Toggles an output on/off.
    /// </summary>
    /// <param name="outputId">The output identifier.</param>
    /// <param name="enabled">Whether to enable or disable.</param>
    /// <returns>True if toggled successfully.</returns>
    Task<bool> ToggleOutputAsync(string outputId, bool enabled);

    /// <summary>
    /// Event raised when an output is added.
    /// </summary>
    event Action<string, IFrameOutput>? OutputAdded;

    /// <summary>
    /// Event raised when an output is removed.
    /// </summary>
    event Action<string>? OutputRemoved;

    /// <summary>
    /// Event raised when output status changes.
    /// </summary>
    event Action<string, bool>? OutputStatusChanged;

    /// <summary>
    /// Event raised when has active outputs changes.
    /// </summary>
    event Action<bool>? HasOutputsChanged;
}
