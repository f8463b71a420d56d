/*
 * Runs one encoded-output frame per render-driver tick, and shuts the compositor down on disposal.
 * DriveRecordingFrame publishes an animation context, holds output during warm-up, renders and
 * presents projections, reads each sink's readback demand, admits the sink leases that want this
 * frame or have a pending readback, converts to NV12 at most once, dispatches the result, then
 * retains or discards the program frame and ends the frame. A failing sink stops accepting and
 * gets one terminal notification through NotifyAcquiredNv12SinkFailure. Dispose marks disposal
 * under three locks, and a background owner task then drains pending work before DisposeCoreAsync
 * and completes _disposeCompletion, which synchronous Dispose waits on.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Services;

/// <summary>
/// Canvas-driven compositor and the single encoded-output driver.
///
/// The scene is composited on its own canvas, and the canvas's NV12 conversion
/// is what the output sinks consume. The same render-driver tick paces every
/// active encoded output: re-render, convert once, emit to every admitted sink,
/// and end the frame.
/// </summary>
public sealed partial class SceneCompositorService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    // ─────────────────────── Render-driver frame ───────────────────────

    /// <summary>
    /// One encoded-output frame: publish the animation context, hold output while
    /// the loaded sources warm up, RenderFrame on the canvas, admit every accepting
    /// sink lease, convert to NV12 once and emit the frame to each admitted sink,
    /// then end the frame. Admitted leases are released before returning.
    /// </summary>
    private void DriveRecordingFrame(ISceneRenderer renderer,
                                     OutputSinkLease<IGpuOutputSink>[] sinks,
                                     OutputSinkLease<IGpuOutputSink>[] admittedSinks,
                                     Stopwatch sw, TimeSpan frameStart,
                                     ProgramFrameSpan? programSpan,
                                     bool flushRetainedOnly = false)
    {
        // Without a retained program frame the span is cleared. IProgramFrameOutputSink sinks then
        // decline to emit, and the conversion request carries HasValue false.
        if (!renderer.HasRetainedProgramFrame) programSpan = null;

        // Build one immutable effective context for the current synthetic
        // position, then publish it before either render pass.
        var ctx = _outputClock.BuildFrameContext();
        // A non-terminal failure here is swallowed so the tick still renders. The counter is
        // post-incremented, so logging happens when the old count is 0, CanvasFps, 2×CanvasFps,
        // and so on, printed as #1, #CanvasFps+1 and so on.
        try { renderer.SetAnimationContext(ctx); }
        catch (Exception e) when (!IsTerminalRenderFailure(e)) { if (_animCtxFailures++ % CanvasFps == 0) Debug.WriteLine($"[Driver] SetAnimationContext failed #{_animCtxFailures}: {e}"); }

        // Warm-up to first frame. Output stays paused (no recording, no scan-out)
        // until every video source is ready or the tick cap is reached.
        var warmingUp = false;
        if (!_driverWarmupComplete)
        {
            // This evaluates to 30 ticks, because the ceiling of 30.0 is 30 and Math.Max(30, 30)
            // is 30.
            int warmTicksMax = Math.Max(30, (int)Math.Ceiling(30.0));
            // Once _driverWarmupComplete is set, this block is never entered again. If sources
            // never report ready, the ticks with counts 0 to 29 are warm-up ticks and the next
            // tick ends warm-up with reason "safety cap". When both conditions hold at once, the
            // log still says "safety cap".
            if (AllVideoSourcesReady() || _driverWarmupTicks >= warmTicksMax)
            {
                _driverWarmupComplete = true;
                const string warmPrefix = "Driver";
                DiagnosticsLogger.Log(warmPrefix,
                    $"Warmup complete after {_driverWarmupTicks} ticks " +
                    $"(reason: {(_driverWarmupTicks >= warmTicksMax ? "safety cap" : "all sources ready")})");
            }
            else
            {
                // A warming tick skips the whole media admission loop, so no sink is admitted or
                // converted for. The retained program frame is discarded further down.
                warmingUp = true; // no recording yet
                _driverWarmupTicks++;
            }
        }

        // ── Composite: RenderFrame + NV12 conversion ──
        var cpuReadbackRequired = false;
        int admittedSinkCount = 0;
        // The device is captured before any GPU work, so a failure in this tick is reported
        // against the device that was current when the tick began.
        GpuDeviceSnapshot renderDevice = CaptureGpuOperationDevice();
        var renderOperationSucceeded = false;
        long tickStart = Stopwatch.GetTimestamp();
        // Per-tick sink time per slot; the frame timing record below reads slots 0 to 3 of it.
        Array.Clear(_instrTickSinkMs);
        try
        {
            // In flush mode no new frame is drawn and projections are not presented. The
            // previously retained program frame still goes through admission and conversion, and
            // is then discarded.
            if (!flushRetainedOnly)
                renderer.RenderFrame();
            long afterRender = Stopwatch.GetTimestamp();
            // Projection mirrors are current before recording sinks or the
            // NV12 producer advance.
            if (!flushRetainedOnly)
                renderer.PresentProjections();
            long afterProjections = Stopwatch.GetTimestamp();

            var emittingSinkCount = 0;
            var hasCpuReadbackSink = false;
            var retainedProgramOnly = true;
            var needsCanonicalNv12Surface = false;
            var hasPublicationFailure = false;
            var frameTimestamp = MonotonicClock.NowNs;

            // The scratch arrays are indexed by position in sinks. Clearing makes a lease whose
            // callback could not be acquired read as needing no readback in the media pass.
            EnsureVideoSinkScratch(sinks.Length);
            Array.Clear(_videoSinkCpuReadbackScratch);
            // This demand pass runs even while warming up, so the CPU readback epoch tracks demand
            // from the first tick.
            for (int i = 0; i < sinks.Length; i++)
            {
                var lease = sinks[i];
                // A lease that cannot be acquired for a callback is skipped. Every successful
                // acquire is paired with the Release in the finally.
                if (!lease.TryAcquireCallback()) continue;
                try
                {
                    try
                    {
                        var requiresCpuReadback = lease.Sink.RequiresNv12Readback;
                        _videoSinkCpuReadbackScratch[i] = requiresCpuReadback;
                        cpuReadbackRequired |= requiresCpuReadback;
                    }
                    catch (Exception ex)
                    {
                        // A sink whose readback property throws is stopped and notified.
                        // hasPublicationFailure then suppresses the no-demand metric later in the
                        // tick.
                        lease.RuntimeMetrics?.ReportConsumeFailed();
                        hasPublicationFailure = true;
                        lease.StopAccepting();
                        NotifyAcquiredNv12SinkFailure(lease,
                            new Nv12PipelineFailure(Nv12PipelineFailureKind.Consume, ex));
                    }
                }
                finally { lease.Release(); }
            }

            if (!warmingUp)
            {
                for (int i = 0; i < sinks.Length; i++)
                {
                    var lease = sinks[i];
                    // An acquired media lease is either stored in admittedSinks, to be released in
                    // the outer finally, or released in the inner finally when keepMediaLease
                    // stays false.
                    if (!lease.TryAcquireMedia(frameTimestamp)) continue;
                    var keepMediaLease = false;
                    try
                    {
                        var sink = lease.Sink;
                        var requiresCpuReadback = _videoSinkCpuReadbackScratch[i];
                        // Plain sinks decide from the timestamp alone. Program-frame sinks also
                        // need a span, so a null span makes them decline.
                        var emitsProgramFrame = sink is not IProgramFrameOutputSink programFrameSink
                            ? sink.ShouldEmit(frameTimestamp)
                            : programSpan is { } frameSpan && programFrameSink.ShouldEmit(frameSpan, frameTimestamp);
                        // A sink with a readback still pending is admitted even when it declines
                        // this frame, so its readback can be polled after conversion.
                        var publishesAlreadyConvertedReadback = sink is IPendingNv12ReadbackSink { HasPendingNv12Readback: true };
                        // Returning here leaves keepMediaLease false, so the finally releases the
                        // lease at once.
                        if (!emitsProgramFrame && !publishesAlreadyConvertedReadback) continue;
                        admittedSinks[admittedSinkCount] = lease;
                        // The per-slot readback flag is set only for sinks taking a new frame.
                        // Polling-only sinks never reach TrackStagedNv12Frame or the immediate
                        // readback.
                        _admittedVideoSinkCpuReadbackScratch[admittedSinkCount] = emitsProgramFrame && requiresCpuReadback;
                        _admittedVideoSinkNewFrameScratch[admittedSinkCount] = emitsProgramFrame;
                        admittedSinkCount++;
                        keepMediaLease = true;
                        // Polling-only sinks do not add to emittingSinkCount. Their poll therefore
                        // runs only when some other sink emits this tick and conversion becomes
                        // ready.
                        if (!emitsProgramFrame) continue;

                        emittingSinkCount++;
                        lease.RuntimeMetrics?.ReportRenderAttempted();
                        hasCpuReadbackSink |= requiresCpuReadback;
                        if (requiresCpuReadback)
                            retainedProgramOnly &= sink.AllowNv12ReadbackDrop;
                        needsCanonicalNv12Surface |= requiresCpuReadback || sink.RequiresCanonicalNv12Surface;
                    }
                    catch (Exception ex)
                    {
                        lease.RuntimeMetrics?.ReportConsumeFailed();
                        hasPublicationFailure = true;
                        lease.StopAccepting();
                        NotifyAcquiredNv12SinkFailure(lease,
                            new Nv12PipelineFailure(Nv12PipelineFailureKind.Consume, ex));
                        // Warnings are throttled to the first three failures and then every
                        // CanvasFps-th failure, using a counter shared with the emit loop.
                        var dispatchCount = ++_sinkEmitFailures;
                        if (dispatchCount <= 3 || dispatchCount % CanvasFps == 0)
                            DiagnosticsLogger.Warn(nameof(SceneCompositorService),
                                $"Sink NV12 admission failed: output={lease.Name} " +
                                $"#{dispatchCount}: {ex.GetType().Name}: {ex.Message}");
                    }
                    finally
                    {
                        if (!keepMediaLease) lease.Release();
                    }
                }
            }

            // The epoch increments each time readback demand switches on or off and is passed in
            // every conversion request. The checked arithmetic throws on overflow instead of
            // wrapping.
            if (cpuReadbackRequired != _driverCpuReadbackDemandPresent)
            {
                _driverCpuReadbackDemandPresent = cpuReadbackRequired;
                _driverCpuReadbackEpoch = checked(_driverCpuReadbackEpoch + 1);
            }
            long afterAdmission = Stopwatch.GetTimestamp();
            long afterConvert = afterAdmission;
            // Conversion runs only when at least one admitted sink takes a new frame. Warm-up
            // ticks and ticks with only polling sinks skip it.
            if (emittingSinkCount > 0)
            {
                Nv12ConversionResult conversionResult;
                try
                {
                    conversionResult = renderer.ConvertToNv12(new Nv12FrameRequest(
                        frameTimestamp,
                        hasCpuReadbackSink,
                        needsCanonicalNv12Surface,
                        _driverCpuReadbackEpoch,
                        retainedProgramOnly,
                        programSpan,
                        programSpan.HasValue,
                        default(CameraProgramTimingStamp)));
                    // A status outside the three mapped values throws. The catch below reports it
                    // as ConversionFailed and rethrows, so the outer handler fails the whole tick.
                    var conversionOutcome = conversionResult.Status switch
                    {
                        Nv12ConversionStatus.Published => Nv12ConversionOutcome.Produced,
                        Nv12ConversionStatus.SurfaceMissing => Nv12ConversionOutcome.SkippedNoSurface,
                        Nv12ConversionStatus.TransientUnavailable => Nv12ConversionOutcome.SkippedTransientDrain,
                        _ => throw new InvalidOperationException(
                            $"Unsupported NV12 conversion status '{conversionResult.Status}'.")
                    };
                    // A ready result counts as a conversion only when it produced a canonical NV12
                    // surface. Every not-ready result is counted under its skip outcome.
                    if (!conversionResult.IsReady || conversionResult.CanonicalNv12Produced)
                    {
                        MetricsExporter.ReportNv12Conversion(conversionOutcome);
                    }
                }
                catch
                {
                    MetricsExporter.ReportNv12Conversion(Nv12ConversionOutcome.ConversionFailed);
                    throw;
                }
                afterConvert = Stopwatch.GetTimestamp();
                // A TransientUnavailable result matches neither this branch nor the SurfaceMissing
                // branch. The admitted sinks stay accepting and simply get nothing this tick.
                if (conversionResult.IsReady)
                {
                    var sinkFrame = conversionResult.Metadata;
                    for (int i = 0; i < admittedSinkCount; i++)
                    {
                        var lease = admittedSinks[i];
                        var sink = lease.Sink;
                        try
                        {
                            var sinkStart = Stopwatch.GetTimestamp();
                            // New-frame sinks receive either the program surface or the frame
                            // metadata. The cast in the else branch holds because admission
                            // required IPendingNv12ReadbackSink with a pending readback.
                            if (_admittedVideoSinkNewFrameScratch[i])
                            {
                                if (_admittedVideoSinkCpuReadbackScratch[i])
                                    sink.TrackStagedNv12Frame(sinkFrame);
                                if (sink is IProgramSurfaceOutputSink programSurfaceSink)
                                    programSurfaceSink.EmitProgram(conversionResult.ProgramFrame);
                                else
                                    sink.Emit(sinkFrame);
                            }
                            else
                            {
                                // No new frame for this sink: only its pending readback is polled.
                                ((IPendingNv12ReadbackSink)sink).PollNv12Readback();
                            }
                            // Slots outside the bounds of the instrumentation array are
                            // accumulated under index 7.
                            int si = sink.Slot >= 0 && sink.Slot < _instrSinkSlotMs.Length ? sink.Slot : 7;
                            double ms = InstrMs(sinkStart, Stopwatch.GetTimestamp());
                            _instrSinkSlotMs[si] += ms; _instrSinkSlotCount[si]++;
                            _instrTickSinkMs[si] += ms;
                        }
                        catch (Exception inner)
                        {
                            // OutputFrameDownloadException is not counted as a consume failure,
                            // but the lease is still stopped and notified like any other emit
                            // failure.
                            if (inner is not OutputFrameDownloadException)
                                lease.RuntimeMetrics?.ReportConsumeFailed();
                            lease.StopAccepting();
                            NotifyAcquiredNv12SinkFailure(lease,
                                new Nv12PipelineFailure(Nv12PipelineFailureKind.Consume, inner));
                            var dispatchCount = ++_sinkEmitFailures;
                            if (dispatchCount <= 3 || dispatchCount % CanvasFps == 0)
                                DiagnosticsLogger.Warn(nameof(SceneCompositorService),
                                    $"Sink emit failed: output={lease.Name} slot={sink.Slot} " +
                                    $"#{dispatchCount}: {inner.GetType().Name}: {inner.Message}");
                        }
                    }

                    // The scan looks for at least one admitted, new-frame readback sink that
                    // implements INv12ImmediateReadbackSink. Only then is a single readback taken,
                    // after every emit has run.
                    var hasImmediateReadbackSink = false;
                    for (int i = 0; i < admittedSinkCount; i++)
                    {
                        if (_admittedVideoSinkCpuReadbackScratch[i] &&
                            admittedSinks[i].Sink is INv12ImmediateReadbackSink)
                        {
                            hasImmediateReadbackSink = true;
                            break;
                        }
                    }
                    if (hasImmediateReadbackSink)
                    {
                        try
                        {
                            // One readback result is shared by all qualifying sinks. A failure is
                            // only logged, and the leases stay accepting.
                            var readback = renderer.ReadBackNv12();
                            for (int i = 0; i < admittedSinkCount; i++)
                            {
                                if (!_admittedVideoSinkCpuReadbackScratch[i]) continue;
                                if (admittedSinks[i].Sink is INv12ImmediateReadbackSink immediate)
                                    immediate.EmitNv12Readback(readback);
                            }
                        }
                        catch (Exception readbackException)
                        {
                            DiagnosticsLogger.Warn(nameof(SceneCompositorService),
                                $"Immediate NV12 readback failed: {readbackException.GetType().Name}: {readbackException.Message}");
                        }
                    }
                }
                else if (conversionResult.Status == Nv12ConversionStatus.SurfaceMissing)
                {
                    // Warnings are throttled to the first three occurrences and then every 120th.
                    var failures = ++_nv12ConversionFailures;
                    if (failures <= 3 || failures % 120 == 0)
                    {
                        DiagnosticsLogger.Warn(nameof(SceneCompositorService),
                            $"NV12 conversion unavailable #{failures}; {emittingSinkCount} admitted GPU output frame(s) dropped.");
                    }
                    // A missing surface is treated as terminal for every admitted sink, including
                    // polling-only ones. One failure instance is shared by all of their
                    // notifications.
                    var terminalFailure = new Nv12PipelineFailure(Nv12PipelineFailureKind.SurfaceMissing, null);
                    for (int i = 0; i < admittedSinkCount; i++)
                    {
                        var lease = admittedSinks[i];
                        lease.StopAccepting();
                        NotifyAcquiredNv12SinkFailure(lease, terminalFailure);
                    }
                }
            }
            else if (!warmingUp && !hasPublicationFailure)
            {
                MetricsExporter.ReportNv12ConversionSkippedNoDemand();
                afterConvert = Stopwatch.GetTimestamp();
            }

            long afterEmit = Stopwatch.GetTimestamp();

            // Present: warm-up and flush discard the retained program frame;
            // otherwise it is retained before the frame ends.
            if (warmingUp || flushRetainedOnly)
                renderer.DiscardRetainedProgramFrame();
            else
                renderer.RetainProgramFrame();
            // The operator preview redraw runs after retain and before EndFrame, because it ends
            // the program frame itself before drawing.
            if (!flushRetainedOnly)
                RenderOperatorPreviewIfRequired(renderer, ctx);
            // Flush mode passes false to EndFrame.
            renderer.EndFrame(!flushRetainedOnly);
            long afterEndFrame = Stopwatch.GetTimestamp();

            // A flush tick is never counted as a completed frame.
            renderOperationSucceeded = !flushRetainedOnly;
            // Resetting to 0 makes the next tick failure log immediately, since 0 % CanvasFps is
            // 0.
            _previewTickFailures = 0;

            // ── Frame-tick phase timing ──
            double renderMs = InstrMs(tickStart, afterRender);
            // Each phase is the gap between consecutive timestamps. convertMs is zero when neither
            // conversion nor the no-demand branch ran, because afterConvert then equals
            // afterAdmission.
            double projMs = InstrMs(afterRender, afterProjections);
            double admissionMs = InstrMs(afterProjections, afterAdmission);
            double convertMs = InstrMs(afterAdmission, afterConvert);
            double sinkMs = InstrMs(afterConvert, afterEmit);
            double endFrameMs = InstrMs(afterEmit, afterEndFrame);
            _instrRenderMs += renderMs; _instrProjectionMs += projMs; _instrAdmissionMs += admissionMs;
            _instrConvertMs += convertMs; _instrSinkMs += sinkMs; _instrEndFrameMs += endFrameMs;
            double tickMs = InstrMs(tickStart, afterEndFrame);
            if (tickMs > _instrTickMaxMs) _instrTickMaxMs = tickMs;

            // The sequence number is _driverFrameCount + 1, ahead of the increment after success.
            // A flush or failed tick therefore shares its number with the next completed frame.
            var frameTiming = new RenderDriverFrameTiming(
                _driverFrameCount + 1, frameTimestamp, sinks.Length, emittingSinkCount, warmingUp,
                hasCpuReadbackSink, needsCanonicalNv12Surface,
                renderMs, projMs, admissionMs,
                convertMs, sinkMs,
                _instrTickSinkMs[0], _instrTickSinkMs[1], _instrTickSinkMs[2], _instrTickSinkMs[3],
                endFrameMs, tickMs);
            _renderDriverTimingHistory.Add(in frameTiming);
            // The slow-tick log decides whether to report; when it does, the worst frame it
            // observed is logged with a per-phase breakdown.
            if (_slowTickLog.Observe(in frameTiming, MonotonicClock.NowNs, out var slowTick))
            {
                var w = slowTick.Worst;
                DiagnosticsLogger.Warn(nameof(SceneCompositorService),
                    $"SLOW TICK {w.TotalMilliseconds:0}ms: render={w.RenderMilliseconds:0} projections={w.ProjectionMilliseconds:0} " +
                    $"admission={w.AdmissionMilliseconds:0} convert={w.ConversionMilliseconds:0} sinks={w.SinkMilliseconds:0} " +
                    $"endFrame={w.EndFrameMilliseconds:0} | sinks rec={w.RecordingSinkMilliseconds:0} stream={w.StreamingSinkMilliseconds:0} " +
                    $"vcam={w.VirtualCameraSinkMilliseconds:0} ndi={w.NdiSinkMilliseconds:0}ms " +
                    $"(slow_frames={slowTick.Count}, worst frame={w.FrameSequence})");
            }

            // After 120 counted ticks, the accumulated phase totals are handed to
            // LogInstrumentation.
            if (++_instrFrames >= 120) LogInstrumentation();
        }
        catch (OperationCanceledException cancellation) when (IsOrdinaryRenderCancellation(cancellation))
        {
            // An ordinary cancellation drops the retained frame. It is swallowed on a normal tick
            // and rethrown on a flush, so the flush caller sees it.
            renderer.DiscardRetainedProgramFrame();
            if (flushRetainedOnly)
                throw;
        }
        catch (Exception ex) when (!IsTerminalRenderFailure(ex))
        {
            // A non-terminal failure discards the retained frame and stops and notifies every sink
            // lease, not just the admitted ones. Terminal failures skip this handler and
            // propagate.
            ReportGpuOperationFailure(renderDevice, ex);
            renderer.DiscardRetainedProgramFrame();
            NotifyNv12PipelineFailure(sinks,
                new Nv12PipelineFailure(Nv12PipelineFailureKind.Consume, ex));
            // Uses the same post-increment throttle as the animation context counter, reset on
            // each successful tick.
            if (_previewTickFailures++ % CanvasFps == 0)
                DiagnosticsLogger.Error(nameof(SceneCompositorService),
                    $"Render-driver tick #{_previewTickFailures} failed: {ex.GetType().Name}: {ex.Message}");
            // Normal ticks swallow the failure and the driver continues; a flush rethrows it.
            if (flushRetainedOnly) throw;
        }
        finally
        {
            // Release every admitted media lease and clear its scratch slots.
            for (int i = 0; i < admittedSinkCount; i++)
            {
                var lease = admittedSinks[i];
                // Clearing the slot and its flags leaves the scratch empty for the next tick,
                // whatever path this tick took.
                admittedSinks[i] = null!;
                _admittedVideoSinkCpuReadbackScratch[i] = false;
                _admittedVideoSinkNewFrameScratch[i] = false;
                lease.Release();
            }
        }

        if (renderOperationSucceeded)
        {
            // The completed-frame count is incremented atomically, while the driver frame counter
            // and metrics are plain writes.
            Interlocked.Increment(ref _completedFrameCount);
            // Composite time is measured from the caller's frameStart, so it includes work done
            // before this method was entered.
            var tickMs = (sw.Elapsed - frameStart).TotalMilliseconds;
            _driverFrameCount++;
            MetricsExporter.TotalVideoFrames = _driverFrameCount;
            MetricsExporter.LastCompositeMs = tickMs;
        }
    }

    // ─────────────────────── Operator preview ───────────────────────

    /// <summary>
    /// Redraws the frame for the operator audience after the program frame has
    /// been rendered, when some item would be visible only to the operator, and
    /// then restores the program animation context.
    /// </summary>
    private void RenderOperatorPreviewIfRequired(ISceneRenderer renderer,
        SceneItemRenderContext programContext)
    {
        // Without a preview consumer on the D3D11 device there is nothing to redraw for.
        var backend = D3D11Device;
        // The early return happens only when a backend exists and has no preview consumer. A null
        // backend still continues to the visibility check.
        if (backend is not null && !backend.HasPreviewConsumer) return;
        var previewContext = programContext.WithAudience(SceneRenderAudience.Operator);
        if (!HasOperatorPreviewVisibilityDifference(previewContext)) return;
        Exception? previewFailure = null;
        try
        {
            // The program frame is ended without presenting before the operator audience is drawn
            // over the canvas.
            renderer.EndFrame(false);
            renderer.SetAnimationContext(previewContext);
            renderer.RenderFrame();
        }
        catch (Exception ex)
        {
            previewFailure = ex;
            // A non-terminal redraw failure is remembered but not thrown. A terminal one is
            // rethrown after the finally restores the context.
            if (IsTerminalRenderFailure(ex)) throw;
        }
        finally
        {
            // The program context is restored on every path. Non-terminal restore failures are
            // swallowed; a terminal one is thrown, wrapped together with the preview failure when
            // both happened.
            try { renderer.SetAnimationContext(programContext); }
            catch (Exception ex)
            {
                if (IsTerminalRenderFailure(ex))
                {
                    if (previewFailure is not null)
                        throw new AggregateException(
                            "Operator redraw and program context restoration both failed.",
                            previewFailure, ex);
                    throw;
                }
            }
        }
    }

    private bool HasOperatorPreviewVisibilityDifference(SceneItemRenderContext previewContext)
    {
        // An item counts when it may differ for the operator (or is the text
        // element being edited) and is visible in the operator context, in the
        // current scene or in the outgoing side of an active transition.
        var items = _scene.GetSnapshot();
        for (int i = 0; i < items.Length; i++)
        {
            if (!items[i].CanHaveOperatorPreviewVisibilityDifference &&
                !IsPreviewEditingText(items[i])) continue;
            // Items in the current scene are tested with their own layer's opacity.
            if (SceneItemAnimationResolver.IsVisibleForRendering(
                    items[i], previewContext,
                    _scene.GetLayer(items[i].LayerIndex).Opacity))
                return true;
        }
        var transition = _scene.ActiveTransition;
        if (transition is null) return false;
        var transitionItems = transition.FromContentItems;
        // Outgoing transition items are tested against their own render context, switched to the
        // operator audience, and against the scene content opacity.
        var transitionPreviewContext = transition.FromRenderContext.WithAudience(SceneRenderAudience.Operator);
        for (int i = 0; i < transitionItems.Length; i++)
        {
            if (!transitionItems[i].CanHaveOperatorPreviewVisibilityDifference &&
                !IsPreviewEditingText(transitionItems[i])) continue;
            if (SceneItemAnimationResolver.IsVisibleForRendering(
                    transitionItems[i], transitionPreviewContext,
                    _scene.Content.Opacity))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false whenever no element is being edited. The id match is ordinal and
    /// case-sensitive, and only text canvas renderers qualify.
    /// </summary>
    private bool IsPreviewEditingText(SceneItem item) =>
        _framePreviewEditingElementId is not null &&
        item.CanvasRenderer is TextCanvasRenderer &&
        string.Equals(item.ElementId, _framePreviewEditingElementId, StringComparison.Ordinal);

    /// <summary>
    /// Adds the lagged frame count to the runtime metrics of each lease that can be acquired,
    /// releasing each one right after.
    /// </summary>
    private static void ReportLaggedToActiveSinks(OutputSinkLease<IGpuOutputSink>[] sinks,
        long laggedFrameCount)
    {
        for (int i = 0; i < sinks.Length; i++)
        {
            var lease = sinks[i];
            // An unacquired lease's runtime slot may already be released.
            if (lease.TryAcquire())
            {
                try { lease.RuntimeMetrics?.AddRenderLagged(laggedFrameCount); }
                finally { lease.Release(); }
            }
        }
    }

    // ─────────────────────── Helpers ───────────────────────

    private static void NotifyNv12PipelineFailure(
        OutputSinkLease<IGpuOutputSink>[] sinks,
        Nv12PipelineFailure failure)
    {
        // Every lease is stopped and notified even if an earlier one throws. Failures are merged
        // and rethrown once at the end, with the original stack kept by ExceptionDispatchInfo.
        Exception? notificationFailure = null;
        for (int i = 0; i < sinks.Length; i++)
        {
            var lease = sinks[i];
            if (!lease.TryAcquireCallback()) continue;
            try
            {
                lease.StopAccepting();
                NotifyAcquiredNv12SinkFailure(lease, failure);
            }
            catch (Exception ex)
            {
                notificationFailure = MergeTerminalFailure(notificationFailure, ex);
            }
            finally
            {
                lease.Release();
            }
        }

        if (notificationFailure is not null)
            ExceptionDispatchInfo.Capture(notificationFailure).Throw();
    }

    private static void NotifyAcquiredNv12SinkFailure(
        OutputSinkLease<IGpuOutputSink> lease,
        Nv12PipelineFailure failure)
    {
        Exception? callbackFailure = null;
        try
        {
            // The callback runs only when the sink implements the failure interface and
            // TrySignalTerminalNv12Failure returns true for this lease.
            if (lease.Sink is INv12PipelineFailureSink terminalSink &&
                lease.TrySignalTerminalNv12Failure())
                terminalSink.OnNv12PipelineFailure(failure);
        }
        catch (Exception failureException)
        {
            // A throwing callback is only logged. This method throws only when that logging also
            // fails, raising an aggregate of both exceptions.
            try
            {
                DiagnosticsLogger.Error(nameof(SceneCompositorService),
                    $"NV12 failure callback failed: output={lease.Name}: {failureException.GetType().Name}: {failureException.Message}");
            }
            catch (Exception diagnosticsException)
            {
                callbackFailure = MergeTerminalFailure(
                    callbackFailure,
                    new AggregateException(
                        "Sink callback and its diagnostics failed.",
                        failureException, diagnosticsException));
            }
        }

        if (callbackFailure is not null)
            ExceptionDispatchInfo.Capture(callbackFailure).Throw();
    }

    public void Dispose()
    {
        // Returns at once when IsTerminalExecutionOwner is true.
        if (IsTerminalExecutionOwner()) return;
        Exception? failure = null;
        ValidateSynchronousCanvasDisposal();
        var begin = BeginDisposal();
        if (begin is not null) failure = MergeTerminalFailure(failure, begin);

        // In the renderer disposal owner context, disposal is only started, not awaited. Only a
        // start failure is thrown here.
        if (IsRendererDisposalOwnerContext())
        {
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            return;
        }

        // Otherwise this blocks until the owner task completes _disposeCompletion and rethrows its
        // merged failure.
        try { _disposeCompletion.Task.GetAwaiter().GetResult(); }
        catch (Exception wait) { failure = MergeTerminalFailure(failure, wait); }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private Exception? BeginDisposal()
    {
        bool startedNow;
        // The three locks are taken in the same order as the nested using statements, and
        // validation is repeated once they are all held.
        using (_initLock.EnterScope())
        using (_videoSinkLock.EnterScope())
        using (_calibrationPreviewLock.EnterScope())
        {
            ValidateSynchronousCanvasDisposal();
            // Only the first caller flips _disposeStarted from 0 to 1 and starts the owner task.
            // Later callers just return null.
            startedNow = Interlocked.CompareExchange(ref _disposeStarted, 1, 0) == 0;
            if (startedNow) _disposed = true;
        }
        // The task is not awaited; its outcome is reported through _disposeCompletion.
        if (startedNow) _ = CompleteDisposeOwnerAsync();
        return null;
    }

    private async Task CompleteDisposeOwnerAsync()
    {
        // ForceYielding moves the rest of this method off the caller's stack, so BeginDisposal
        // returns before any draining starts.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // A terminal execution scope for this instance is installed for the drain. The finally
        // deactivates it and restores the prior value.
        var prior = s_terminalExecution.Value;
        var scope = new TerminalExecutionScope(this, prior);
        s_terminalExecution.Value = scope;
        Exception? failure = null;
        try
        {
            Task? canvasDrain;
            Task? initializationDrain;
            Task? recoveryDrain;
            Task? recoveryNativeDrain;
            GpuRecoveryAdmission? recoveryAdmission;
            OutputSinkLease<IGpuOutputSink>[] recoverySinks;
            Task? externalRendererDrain;
            // All drain tasks are snapshotted under the sink lock. Sink leases are copied only
            // when a recovery quiescence task exists.
            using (_videoSinkLock.EnterScope())
            {
                canvasDrain = _canvasReconfigurationCompletion?.Task;
                initializationDrain = Volatile.Read(ref _rendererInitializationCompletion)?.Task;
                externalRendererDrain = SnapshotExternalRendererDrainLocked();
                recoveryDrain = _gpuRecoveryAdmission?.Quiescence?.Task;
                recoveryNativeDrain = _gpuRecoveryAdmission?.NativeOperation?.Task;
                recoveryAdmission = _gpuRecoveryAdmission;
                recoverySinks = recoveryDrain is null
                    ? Array.Empty<OutputSinkLease<IGpuOutputSink>>()
                    : _videoSinks.ToArray();
            }
            // Each step has its own try, so a failure never skips a later drain. All failures are
            // merged into one.
            try { await WaitForTerminalRendererStopsAsync().ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            foreach (var lease in recoverySinks)
            {
                try { lease.StopAccepting(); }
                catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            }
            try { if (initializationDrain is not null) await initializationDrain.ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            try { if (canvasDrain is not null) await canvasDrain.ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            try { await externalRendererDrain.ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            try { if (recoveryDrain is not null) await recoveryDrain.ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            // Local D3D11 destruction must not begin while native recovery can
            // still use its borrowed D3D11 resources.
            try { if (recoveryNativeDrain is not null) await recoveryNativeDrain.ConfigureAwait(false); }
            catch (OperationCanceledException)
                when (recoveryNativeDrain?.IsCanceled == true &&
                      recoveryAdmission is not null &&
                      Volatile.Read(ref recoveryAdmission.NativeShutdownWon) != 0) { }
            catch (Exception)
                when (recoveryNativeDrain?.IsFaulted == true &&
                      recoveryAdmission is not null &&
                      Volatile.Read(ref recoveryAdmission.NativeFailureCleanupConfirmed) != 0) { }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            // Core disposal runs only after every drain above has been awaited.
            try { await DisposeCoreAsync().ConfigureAwait(false); }
            catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
            // The merged failure is logged; if logging throws, that exception is merged in as
            // well.
            if (failure is not null)
                try { DiagnosticsLogger.Error(nameof(SceneCompositorService), failure); }
                catch (Exception ex) { failure = MergeTerminalFailure(failure, ex); }
        }
        finally
        {
            Volatile.Write(ref scope.Active, 0);
            s_terminalExecution.Value = prior;
        }
        // Synchronous Dispose callers waiting on this completion see either success or the merged
        // failure.
        if (failure is null) _disposeCompletion.TrySetResult();
        else _disposeCompletion.TrySetException(failure);
    }
}
