using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Components
{
    /// <summary>
    /// Distributes frames to multiple outputs (recording, RTMP streaming, UDP streaming)
    /// </summary>
    public class FrameDistributor : IFrameDistributor
    {
        private readonly List<IFrameOutput> _outputs = new();
        private readonly object _lock = new();

        /// <summary>
        /// Adds an output to receive frames
        /// </summary>
        /// <param name="output">Output destination (recording, RTMP stream, UDP stream, etc.)</param>
        public Task AddOutput(IFrameOutput output)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            lock (_lock)
            {
                // Adding the same output twice is ignored, so an output never receives a frame
                // twice per distribution.
                if (!_outputs.Contains(output))
                {
                    _outputs.Add(output);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes an output from frame distribution
        /// </summary>  
        /// <param name="output">Output destination to remove</param>
        public Task RemoveOutput(IFrameOutput output)
        {
            // A null output is tolerated on removal, unlike AddOutput, which throws.
            if (output == null)
            {
                return Task.CompletedTask;
            }

            lock (_lock)
            {
                _outputs.Remove(output);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears all outputs
        /// </summary>   
        public void ClearOutputs()
        {
            lock (_lock)
            {
                _outputs.Clear();
            }
        }

        /// <summary>
        /// Distributes a frame to all active outputs asynchronously
        /// </summary>
        /// <param name="frameData">Frame data</param>
        public async Task DistributeFrameAsync(byte[] frameData)
        {
            // Null or empty frames are dropped without contacting any output.
            if (frameData == null || frameData.Length == 0)
            {
                return;
            }

            // The active outputs are copied under the lock so sends can run outside it; outputs
            // added or removed mid-send affect only the next frame.
            IFrameOutput[] currentOutputs;
            lock (_lock)
            {
                currentOutputs = _outputs.Where(o => o.IsActive).ToArray();
            }

            if (currentOutputs.Length == 0)
            {
                return;
            }

            // Asynchronous distribution to all outputs
            await Task.WhenAll(currentOutputs.Select(output => SendFrameToOutputAsync(output, frameData)));
        }

        /// <summary>
        /// Sends a frame to a specific output asynchronously
        /// </summary>
        /// <param name="output">Output destination</param>
        /// <param name="frameData">Frame data</param>
        private static async Task SendFrameToOutputAsync(IFrameOutput output, byte[] frameData)
        {
            // Each output's failure is caught here so one failing output does not fault WhenAll or
            // stop delivery to the others.
            try
            {
                await output.WriteFrameAsync(frameData);
            }
            catch (Exception)
            {
                // Silently handle output errors to avoid affecting other outputs
            }
        }
    }
}
