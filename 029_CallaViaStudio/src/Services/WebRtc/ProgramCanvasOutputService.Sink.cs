/*
 * A program-canvas output sink asks the GPU output pipeline for NV12 readback in slot 4 and hands
 * each readback result to the owning service's Publish. ShouldEmit thins the frame rate with an
 * integer accumulator built from the cadence ratio.
 */
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Services.WebRtc;

public sealed partial class ProgramCanvasOutputService : IDisposable
{
    private sealed partial class ProgramCanvasSink : IGpuOutputSink, INv12ImmediateReadbackSink
    {
        private readonly ProgramCanvasOutputService _owner;
        private readonly int _cadenceNumerator;
        private readonly int _cadenceDenominator;
        /// <summary>
        /// The running remainder is kept between calls, so the skip pattern carries on across
        /// frames.
        /// </summary>
        private int _cadenceAccumulator;

        public ProgramCanvasSink(ProgramCanvasOutputService owner, OutputFpsPlan.Result cadence)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _cadenceNumerator = cadence.CadenceNumerator;
            _cadenceDenominator = cadence.CadenceDenominator;
            // Starting at denominator minus numerator makes the first ShouldEmit call reach the
            // denominator, so the first frame is emitted.
            _cadenceAccumulator = _cadenceDenominator - _cadenceNumerator;
        }

        public int Slot => 4;
        public bool RequiresNv12Readback => true;
        public bool SupportsTerminalNv12Readback => false;
        public bool RequiresCanonicalNv12Surface => true;
        public bool ShouldEmit(long renderTimeTicks)
        {
            // With a 2/5 cadence the accumulator starts at 3 and goes 5 (emit, drop to 0), 2, 4, 6
            // (emit, drop to 1), 3, 5 (emit), so 2 of every 5 frames are emitted.
            _cadenceAccumulator += _cadenceNumerator;
            if (_cadenceAccumulator < _cadenceDenominator)
                return false;
            _cadenceAccumulator -= _cadenceDenominator;
            return true;
        }
        /// <summary>
        /// Left empty because this sink receives its frames through EmitNv12Readback.
        /// </summary>
        public void Emit(CallaVia.Studio.Engine.Interfaces.Nv12FrameMetadata currentFrame) { }
        public void EmitNv12Readback(CallaVia.Studio.Engine.Interfaces.Nv12ReadbackResult result) => _owner.Publish(result);
    }
}
