/*
 * Holds one COM reference per slot, in four slots, so a sample stays alive between Retain and
 * Release; Retain adds the reference, Release drops it, and Dispose releases every slot.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

/// <summary>
/// Keeps samples alive while their D3D texture is published, then releases them.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MfSampleReferenceStore : ID3D11FrameReferenceStore
{
    private readonly nint[] _samples = new nint[4];

    public bool Retain(int slot, nint sourceFramePointer)
    {
        // The unsigned cast also rejects negative slots.
        if ((uint)slot >= (uint)_samples.Length || sourceFramePointer == 0)
        {
            return false;
        }

        // An occupied slot is refused rather than overwritten, so its reference is never lost.
        if (_samples[slot] != 0)
        {
            return false;
        }

        _ = Marshal.AddRef(sourceFramePointer);
        _samples[slot] = sourceFramePointer;
        return true;
    }

    public void Release(int slot)
    {
        if ((uint)slot >= (uint)_samples.Length)
        {
            return;
        }

        // The atomic exchange means a racing second Release sees zero and releases nothing.
        var sample = Interlocked.Exchange(ref _samples[slot], 0);
        if (sample != 0)
        {
            _ = Marshal.Release(sample);
        }
    }

    public void Dispose()
    {
        for (var slot = 0; slot < _samples.Length; slot++)
        {
            Release(slot);
        }
    }
}
