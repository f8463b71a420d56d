/*
 * Names the two layers a source texture can target and declares a backend that tracks GPU read
 * completion by integer slot. Submit and Poll take the same slot index, and Poll answers with a
 * CameraGpuReadCompletion for that slot. RequiresComApartment tells the caller whether the backend
 * needs a COM apartment, and Flush and Dispose complete the contract.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Core.Diagnostics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using CallaVia.Studio.Engine.Windows.Output;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Blend = Vortice.Direct3D11.Blend;
using BlendOp = Vortice.Direct3D11.BlendOperation;
using Device = Vortice.Direct3D11.ID3D11Device;
using Rect = Vortice.Mathematics.Rect;

namespace CallaVia.Studio.Engine.Windows.Components;

public enum SourceTextureLayer
{
    Primary,
    Foreground,
}

internal interface ICameraGpuReadCompletionBackend : IDisposable
{
    bool RequiresComApartment { get; }

    void Submit(int slot);

    CameraGpuReadCompletion Poll(int slot);

    void Flush();
}
