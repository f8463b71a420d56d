using System.Collections.Concurrent;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Manages multiple output destinations (files, streams, etc.)
    /// </summary>
    public class OutputManager : IOutputManager, IDisposable
    {
        /// <summary>
        /// Ids are the key, so a second add with an existing id is refused and leaves the first
        /// output in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, OutputWrapper> _outputs = new();
        private readonly IFrameDistributor _frameDistributor;
        private readonly object _lock = new();

        /// <summary>
        /// Event fired when output is added
        /// </summary>
        public event Action<string, IFrameOutput>? OutputAdded;

        /// <summary>
        /// Event fired when output is removed
        /// </summary>
        public event Action<string>? OutputRemoved;

        /// <summary>
        /// Event fired when output status changes
        /// </summary>
        public event Action<string, bool>? OutputStatusChanged;

        public event Action<bool>? HasOutputsChanged;

        /// <summary>
        /// Gets all active outputs
        /// </summary>
        public IReadOnlyDictionary<string, IFrameOutput> ActiveOutputs =>
            _outputs
                .Where(x => x.Value.IsActive)
                .ToDictionary(x => x.Key, x => x.Value.Output);

        /// <summary>
        /// Gets whether there are any active outputs
        /// </summary>
        public bool HasActiveOutputs => _outputs.Any(x => x.Value.IsActive);

        /// <summary>
        /// Gets the count of active outputs
        /// </summary>
        public int ActiveOutputCount => _outputs.Count(x => x.Value.IsActive);

        public OutputManager(IFrameDistributor frameDistributor)
        {
            _frameDistributor = frameDistributor ?? throw new ArgumentNullException(nameof(frameDistributor));
        }

        /// <summary>
        /// Adds a new output destination
        /// </summary>
        /// <param name="outputId">Unique identifier for the output</param>
        /// <param name="output">The frame output</param>
        /// <returns>True if added successfully</returns>
        public async Task<bool> AddOutputAsync(string outputId, IFrameOutput output)
        {
            if (string.IsNullOrEmpty(outputId))
            {
                throw new ArgumentException("Output ID cannot be null or empty", nameof(outputId));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            try
            {
                var wrapper = new OutputWrapper
                {
                    Output = output,
                    IsActive = true,
                };

                // The wrapper is stored before the distributor is told about the output; if the
                // distributor throws, the catch returns false but the entry stays registered.
                if (_outputs.TryAdd(outputId, wrapper))
                {
                    // Add to frame distributor
                    bool hadOutputsBefore = this.ActiveOutputCount > 1; // We just added, so check if we had outputs before this one
                    await _frameDistributor.AddOutput(output);
                    OutputAdded?.Invoke(outputId, output);

                    // Notify if this is the first output
                    if (!hadOutputsBefore && this.ActiveOutputCount == 1)
                    {
                        this
.HasOutputsChanged?.Invoke(true);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes an output destination
        /// </summary>
        /// <param name="outputId">The output identifier</param>
        /// <returns>True if removed successfully</returns>
        public async Task<bool> RemoveOutputAsync(string outputId)
        {
            if (string.IsNullOrEmpty(outputId))
            {
                return false;
            }

            try
            {
                // TryRemove makes removal happen only once; a concurrent second call for the same
                // id returns false.
                if (_outputs.TryRemove(outputId, out var wrapper))
                {
                    // Remove from frame distributor
                    await _frameDistributor.RemoveOutput(wrapper.Output);

                    // Stop the output
                    try
                    {
                        // Stop and dispose failures are swallowed so the removal still completes
                        // and the events still fire.
                        await wrapper.Output.StopAsync();
                    }
                    catch (Exception)
                    {
                        // Continue even if stop fails
                    }

                    // Dispose if it implements IDisposable
                    if (wrapper.Output is IDisposable disposable)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch (Exception)
                        {
                            // Continue even if disposal fails
                        }
                    }

                    OutputRemoved?.Invoke(outputId);

                    // Only active outputs are counted, so removing the last active output signals
                    // false even if disabled outputs remain.
                    int currentActiveOutputs = this.ActiveOutputCount;

                    // Notify when no active outputs remain
                    if (currentActiveOutputs == 0)
                    {
                        this
.HasOutputsChanged?.Invoke(false);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if an output exists
        /// </summary>
        /// <param name="outputId">The output identifier</param>
        /// <returns>True if the output exists</returns>
        public bool HasOutput(string outputId)
        {
            return !string.IsNullOrEmpty(outputId) && _outputs.ContainsKey(outputId);
        }

        /// <summary>
        /// Toggles an output's active status
        /// </summary>
        /// <param name="outputId">The output identifier</param>
        /// <param name="enabled">The enabled state</param>
        /// <returns>True if toggled successfully</returns>
        public async Task<bool> ToggleOutputAsync(string outputId, bool enabled)
        {
            if (string.IsNullOrEmpty(outputId))
            {
                return false;
            }

            try
            {
                if (_outputs.TryGetValue(outputId, out var wrapper))
                {
                    // Setting the current state again is a no-op, so no event fires and the
                    // distributor is not touched.
                    if (wrapper.IsActive != enabled)
                    {
                        wrapper.IsActive = enabled;

                        if (enabled)
                        {
                            // The distributor ignores duplicates, so re-enabling cannot
                            // double-register an output.
                            await _frameDistributor.AddOutput(wrapper.Output);
                        }
                        else
                        {
                            await _frameDistributor.RemoveOutput(wrapper.Output);
                        }

                        OutputStatusChanged?.Invoke(outputId, enabled);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the output manager and all outputs
        /// </summary>
        public void Dispose()
        {
            // Dispose neither stops outputs nor raises the removal events; it only detaches and
            // disposes them.
            lock (_lock)
            {
                foreach (var kvp in _outputs)
                {
                    try
                    {
                        // The distributor's calls finish synchronously, so blocking on the result
                        // here does not wait on other work.
                        _frameDistributor.RemoveOutput(kvp.Value.Output).GetAwaiter().GetResult();
                        if (kvp.Value.Output is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                        // Continue cleanup
                    }
                }

                _outputs.Clear();
            }
        }

        private class OutputWrapper
        {
            public required IFrameOutput Output { get; init; }
            public bool IsActive { get; set; }
        }
    }
}
