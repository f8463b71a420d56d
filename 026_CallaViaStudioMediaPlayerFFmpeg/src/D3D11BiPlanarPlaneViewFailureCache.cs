/*
 * Holds one failed plane-view descriptor keyed by a texture pointer and a device epoch, so a
 * lookup that matches both keys returns the stored failure.
 */
using System;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed class D3D11BiPlanarPlaneViewFailureCache
{
    private readonly nint _texturePointer;
    private readonly long _deviceEpoch;
    private readonly D3D11BiPlanarPlaneViewDescriptor _failure;

    internal D3D11BiPlanarPlaneViewFailureCache(
        nint texturePointer,
        long deviceEpoch,
        D3D11BiPlanarPlaneViewDescriptor failure)
    {
        _texturePointer = texturePointer;
        _deviceEpoch = deviceEpoch;
        _failure = failure;
    }

    internal bool TryGet(
        nint texturePointer,
        long deviceEpoch,
        out D3D11BiPlanarPlaneViewDescriptor failure)
    {
        // Both keys must match, so the same pointer value seen under a different device epoch is a
        // miss.
        if (texturePointer == _texturePointer
            && deviceEpoch == _deviceEpoch)
        {
            failure = _failure;
            return true;
        }
        failure = default;
        return false;
    }
}
