/*
 * Keeps native frame references in integer slots. Retain takes a source frame pointer into a slot
 * and returns a success flag, Release drops the reference in a slot, and the store is disposable.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;
using System;

namespace CallaVia.Studio.Camera.FFmpeg;

internal interface ID3D11FrameReferenceStore : IDisposable
{
    bool Retain(int slot, nint sourceFramePointer);
    void Release(int slot);
}
