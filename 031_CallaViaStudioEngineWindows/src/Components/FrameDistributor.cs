/*
 * Fans encoded or NV12 frames out to a registered set of outputs. A lock guards the output list;
 * the async methods snapshot the active outputs under it and send outside it, while the
 * synchronous methods write while still holding it. NV12 data goes only to AvcodecRecordingOutput
 * instances, and write failures are swallowed so one output cannot stop the others.
 */
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Components;

public class FrameDistributor : IFrameDistributor
{
    /// <summary>
    /// Insertion order is kept, and AddOutput skips duplicates, so each output gets a frame at most
    /// once per call.
    /// </summary>
    private readonly List<IFrameOutput> _outputs = [];
    private readonly Lock _lock = new();

    public Task AddOutput(IFrameOutput output)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        using (_lock.EnterScope())
        {
            if (!_outputs.Contains(output))
            {
                _outputs.Add(output);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Null is ignored rather than rejected, unlike AddOutput; removing an unregistered output has
    /// no effect.
    /// </summary>
    public Task RemoveOutput(IFrameOutput output)
    {
        if (output == null)
        {
            return Task.CompletedTask;
        }

        using (_lock.EnterScope())
        {
            _outputs.Remove(output);
        }

        return Task.CompletedTask;
    }

    public void ClearOutputs()
    {
        using (_lock.EnterScope())
        {
            _outputs.Clear();
        }
    }

    public async Task DistributeFrameAsync(byte[] frameData)
    {
        // Null or empty frames are dropped without error.
        if (frameData == null || frameData.Length == 0)
        {
            return;
        }

        IFrameOutput[] activeOutputs;
        using (_lock.EnterScope())
        {
            // Snapshot taken under the lock, so outputs added or removed while the sends are
            // awaited do not change who receives this frame.
            activeOutputs = [.. _outputs.Where(o => o.IsActive)];
        }

        if (activeOutputs.Length == 0)
        {
            return;
        }

        await Task.WhenAll(
            activeOutputs.Select(output =>
                SendFrameToOutputAsync(output, frameData)));
    }

    public async Task DistributeNv12FrameAsync(byte[] nv12Data)
    {
        if (nv12Data == null || nv12Data.Length == 0)
        {
            return;
        }

        IFrameOutput[] activeOutputs;
        using (_lock.EnterScope())
        {
            activeOutputs = [.. _outputs.Where(o => o.IsActive)];
        }

        if (activeOutputs.Length == 0)
        {
            return;
        }

        // Non-recording outputs are filtered out; TryWriteNv12Frame runs synchronously, so each
        // task is already complete when WhenAll sees it.
        await Task.WhenAll(
            activeOutputs
                .Where(o => o is AvcodecRecordingOutput)
                .Select(output => SendNv12FrameToRecordingAsync((AvcodecRecordingOutput)output, nv12Data)));
    }

    public void DistributeNv12Frame(byte[] nv12Data)
    {
        if (nv12Data == null || nv12Data.Length == 0)
        {
            return;
        }

        // The lock is held across every write, so AddOutput, RemoveOutput and ClearOutputs wait
        // until all recording outputs have been handed the frame.
        using (_lock.EnterScope())
        {
            for (int i = 0; i < _outputs.Count; i++)
            {
                var output = _outputs[i];
                if (!output.IsActive)
                {
                    continue;
                }
                if (output is AvcodecRecordingOutput recordingOutput)
                {
                    try
                    {
                        recordingOutput.TryWriteNv12Frame(nv12Data);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    public void DistributeFrame(byte[] frameData)
    {
        if (frameData == null || frameData.Length == 0)
        {
            return;
        }

        using (_lock.EnterScope())
        {
            for (int i = 0; i < _outputs.Count; i++)
            {
                var output = _outputs[i];
                if (!output.IsActive)
                {
                    continue;
                }
                try
                {
                    // The returned task is discarded, so only exceptions thrown before
                    // WriteFrameAsync returns are caught here.
                    _ = output.WriteFrameAsync(frameData);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private static Task SendNv12FrameToRecordingAsync(AvcodecRecordingOutput output, byte[] nv12Data)
    {
        try
        {
            output.TryWriteNv12Frame(nv12Data);
        }
        catch (Exception)
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Catches failures of the awaited write, so Task.WhenAll in DistributeFrameAsync completes
    /// without an exception.
    /// </summary>
    private static async Task SendFrameToOutputAsync(IFrameOutput output, byte[] frameData)
    {
        try
        {
            await output.WriteFrameAsync(frameData);
        }
        catch (Exception)
        {
        }
    }
}
