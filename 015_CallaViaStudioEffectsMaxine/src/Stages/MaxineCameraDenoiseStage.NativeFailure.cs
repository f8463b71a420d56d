using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine.Interop;

namespace CallaVia.Studio.Effects.Maxine.Stages;

public sealed partial class MaxineCameraDenoiseStage
{
    private sealed partial class NativeFailure
    {
        /// <summary>A second status, such as a failed unmap after a failed transfer, is carried in the message.</summary>
        public NativeFailure(string call, NvCVStatus status, GpuD3D11CameraFrameEffectDiagnostic diagnostic, NvCVStatus? secondary)
            : base($"{call} failed: {status} ({(int)status})" + (secondary is { } s ? $"; then {s} ({(int)s})" : string.Empty))
        {
            Status = status;
            Diagnostic = diagnostic;
        }
    }
}
