/*
 * Prepares the recording output path and checks it against the GPU output capability policy before
 * the encoder commits. Zero-copy setup is tried first, and transformed CPU readback only when no
 * zero-copy callback results; the last setup error is kept in the shared start locals. Encoder
 * startup either runs a transactional encoder given an external commit gate or initializes the
 * video encoder directly.
 */
using System;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Output;
namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    private sealed partial class RecordingStartGateScope
    {
        /// <summary>
        /// The policy check still runs when a missing factory or renderer skips both setups; it
        /// then sees no callback and no recorded failure.
        /// </summary>
        internal void RunRecordingFinalCapabilityGate()
        {
            try
            {
                if (startLocals.startArgs.engine._rendererFactory is not null && startLocals.startArgs.engine._gpuRenderer is not null)
                    startLocals.startArgs.engine._rendererFactory.TrySetupZeroCopy(startLocals.startArgs.engine._gpuRenderer, startLocals.startArgs.videoEncoder, recordingResolutionPlan.VideoTransform, ref startLocals.recordingZeroCopyCallback, ref startLocals.recordingSharedOutputLease);
            }
            catch (GpuOutputCapabilityException)
            {
                // Capability exceptions pass through unchanged, while any other setup error is
                // only recorded and logged for the policy call below to weigh.
                throw;
            }
            catch (Exception ex)
            {
                startLocals.recordingZeroCopySetupFailure = ex;
                DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "Zero-copy setup failed; evaluating final output fallback policy: " + ex.Message);
            }

            // A readback failure overwrites any earlier zero-copy exception in
            // recordingZeroCopySetupFailure.
            if (startLocals.recordingZeroCopyCallback == null)
            {
                try
                {
                    if (startLocals.startArgs.engine._rendererFactory is not null && startLocals.startArgs.engine._gpuRenderer is not null)
                        startLocals.startArgs.engine._rendererFactory.TrySetupTransformedCpuReadback(startLocals.startArgs.engine._gpuRenderer, recordingResolutionPlan.VideoTransform, ref startLocals.recordingTransformedReadback, ref startLocals.recordingSharedOutputLease);
                }
                catch (Exception ex)
                {
                    startLocals.recordingZeroCopySetupFailure = ex;
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "Transformed CPU-readback setup failed: " + ex.Message);
                }
            }

            // These encoder and GPU facts are gathered only for an AvcodecVideoEncoder; for other
            // encoders they stay false or null.
            var avcodecEncoder = startLocals.startArgs.videoEncoder as AvcodecVideoEncoder;
            bool hardwareRequested = avcodecEncoder is not null && HardwareEncoderChoiceMap.IsHardwareEncodingRequested(startLocals.effectiveSettings);
            string? openedEncoder = avcodecEncoder?.InnerOutput.GetRuntimeSnapshot().OpenedEncoder;
            bool usesSharedEncoder = avcodecEncoder?.InnerOutput.UsesSharedVideoEncoder ?? false;
            string? gpuName = avcodecEncoder is not null ? SharedGpuDevice.GpuName : null;
            // The policy receives whether a zero-copy callback exists and the Commit stage.
            GpuOutputCapabilityPolicy.EnsureSharedSurface(
                "Recording", recordingOutW, recordingOutH, config.Fps,
                startLocals.recordingZeroCopyCallback != null, startLocals.recordingZeroCopySetupFailure,
                usesSharedEncoder, hardwareRequested, GpuOutputTransactionStage.Commit,
                openedEncoder, gpuName, null, null, null);
        }

        internal async Task InitializeTransactionalRecordingEncoderAsync()
        {
            // Output preparation is registered with the compositor only when a GPU renderer
            // exists, so preparation may be null.
            IDisposable? preparation = startLocals.startArgs.engine._gpuRenderer is not null
                ? startLocals.startArgs.engine._compositorService?.RegisterOutputPreparation()
                : null;
            await ExecuteNativeEncoderPreparationAsync(
                preparation,
                () => transactionalRecordingEncoder.InitializeWithExternalCommitGateAsync(encoderConfig, recordingFinalCapabilityGate)).ConfigureAwait(false);
        }

        internal async Task InitializeVideoEncoderAsync()
        {
            // Unlike the transactional path, this await has no ConfigureAwait(false).
            await startLocals.startArgs.videoEncoder.InitializeAsync(encoderConfig);
        }

        internal bool MatchesEngineSize()
        {
            return config.Width == startLocals.startArgs.engine._width && config.Height == startLocals.startArgs.engine._height;
        }

        /// <summary>
        /// Performs the same width and height comparison as MatchesEngineSize.
        /// </summary>
        internal bool MatchesEngineSizeForOutput()
        {
            return config.Width == startLocals.startArgs.engine._width && config.Height == startLocals.startArgs.engine._height;
        }
    }
}
