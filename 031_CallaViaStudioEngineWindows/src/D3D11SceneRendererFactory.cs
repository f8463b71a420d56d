/*
 * Builds and owns one D3D11 render chain (compositor device, camera filter compositor, scene graph
 * renderer and shared encoder registry) and hands callers callbacks and leases that feed its
 * canvas to recording, streaming, CPU readback and virtual-camera outputs. Every setup path enters
 * the shared graphics admission, then takes `_initLock`, and refuses work once
 * `IsNativeAdmissionClosed` is true. Teardown takes one of two paths. Without a bound
 * `TerminalOwner`, `Dispose` drains the registry inline and frees the chain. With one,
 * `TerminalOwner` drains the registry away from graphics ownership and then releases native
 * objects on the graphics owner thread. `GpuRecoveryPayload` and `IdleCanvasExchange` move the
 * chain fields between factories by swapping them. Failures during bound teardown are latched into
 * `_boundFailure`, which also closes admission for good.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Engine.Windows.Interfaces;
using CallaVia.Studio.Engine.Windows.Model3D;
using CallaVia.Studio.Engine.Windows.Output;
using CallaVia.Studio.Core;
using Vortice.Direct3D11;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CallaVia.Studio.Engine.Windows;

/// <summary>
/// Owns the D3D11 compositor device, camera filter compositor, scene renderer
/// and shared encoder registry, and exposes the narrow per-method renderer API
/// used by preview, recording, streaming and virtual-camera publication.
///
/// The <c>_initLock</c> below serialises everything that mutates the shared
/// NV12 output slots and the virtual-camera publication table.
/// </summary>
public sealed class D3D11SceneRendererFactory : ISceneRendererFactory, IDisposable
{
    /// <summary>
    /// Once true, `IsNativeAdmissionClosed` reports closed and the setup methods return false or
    /// throw. Only the unbound `Dispose` path sets it back to false, and only after a clean
    /// teardown.
    /// </summary>
    private bool _retiring;
    /// <summary>
    /// Set only through the internal constructors. `BeforeRegistryDrain` runs just before each
    /// registry drain, and `DeviceTestHooks` selects the test device constructor in `TryCreate`.
    /// </summary>
    private readonly D3D11SceneRendererFactoryTestHooks? _testHooks;
    /// <summary>
    /// `_device`, `_cameraFilter`, `_renderer` and `_sharedVideoEncoderRegistry` form one chain.
    /// `TryCreate` creates them together, `SwapCanvasPayloadFields` moves them together, and
    /// `DisposeRenderTargetChain` releases them in reverse order, nulling each field only after its
    /// owner was disposed.
    /// </summary>
    private D3D11CompositorDevice? _device;
    private CameraFilterCompositor? _cameraFilter;
    private D3D11SceneGraphRenderer? _renderer;
    private SharedVideoEncoderSessionRegistry? _sharedVideoEncoderRegistry;
    /// <summary>
    /// Swapped along with the chain, so the HDR policy always travels with the device it was built
    /// for. `TryConfigureSharedVideoEncoder` checks HDR requests against it.
    /// </summary>
    private Hdr10OutputSettings? _sceneHdr10Output;
    /// <summary>
    /// Non-null while a GPU recovery transaction is open. Its presence alone closes admission, and
    /// `CommitPublishedCandidate` clears it.
    /// </summary>
    private D3D11SceneRendererFactory.GpuRecoveryPayload? _gpuRecoveryPayload;
    /// <summary>
    /// Written once by `BindTerminalOwner`. A non-null value switches `Dispose`, `TryCreate` and
    /// the disposal helpers from inline cleanup and logging to latching failures.
    /// </summary>
    private D3D11SceneRendererFactory.TerminalOwner? _terminalOwner;
    /// <summary>
    /// Only grows, through the compare-exchange loop in `LatchBoundFailure`. A non-null value
    /// blocks native release, recovery adoption and canvas commit.
    /// </summary>
    private Exception? _boundFailure;
    /// <summary>
    /// Guards the chain fields, the HDR policy and `_vcamPublications`. Every method that takes it
    /// together with the admission enters admission first. Exchanges take the owner's lock before
    /// the candidate's.
    /// </summary>
    private readonly Lock _initLock = new();
    /// <summary>
    /// Orders `BindTerminalOwner` against the unbound `Dispose` path. Both take it before
    /// `_initLock`, so a binding cannot slip in between the recheck and the inline cleanup.
    /// </summary>
    private readonly Lock _terminalLock = new();
    /// <summary>
    /// Keyed by shared texture name. Each entry pins one NV12 output slot on the current `_device`,
    /// so exchanges and recovery refuse to run while any entry exists.
    /// </summary>
    private readonly Dictionary<string, VCamPublication> _vcamPublications = new();

    /// <summary>
    /// Holds a crop in pixels together with the canvas size it was measured on. A negative `SrcX`
    /// is the full-frame sentinel, and the copy callback checks it before calling `ResolveCrop`.
    /// </summary>
    private sealed record VCamLiveContent(
        int SrcX,
        int SrcY,
        int SrcWidth,
        int SrcHeight,
        bool Flip,
        int SourceCanvasWidth,
        int SourceCanvasHeight)
    {
        /// <summary>
        /// Computes the crop for the canvas being rendered now. The stored crop
        /// is normalized against the factory's source canvas so every allocated
        /// canvas can safely reuse a generation-pinned publication.
        /// </summary>
        internal VCamCropPlan ResolveCrop(int canvasWidth, int canvasHeight)
        {
            // When the canvas size changed, the stored crop is turned into fractions and refitted.
            // Example: (480, 270, 960, 540) stored against 1920x1080 and rendered at 1280x720
            // gives `Compute` the fractions 0.25, 0.25, 0.5 and 0.5.
            if (canvasWidth != SourceCanvasWidth ||
                canvasHeight != SourceCanvasHeight)
            {
                return VCamCropPlan.Compute(
                    canvasWidth,
                    canvasHeight,
                    (double)SrcX / SourceCanvasWidth,
                    (double)SrcY / SourceCanvasHeight,
                    (double)SrcWidth / SourceCanvasWidth,
                    (double)SrcHeight / SourceCanvasHeight);
            }

            // Same canvas as when stored: the pixel crop is returned unchanged, with no rescaling.
            return new VCamCropPlan(SrcX, SrcY, SrcWidth, SrcHeight, false);
        }
    }

    /// <summary>
    /// The publication record is immutable, so this holder is the one mutable cell shared by the
    /// record and the copy closure. Writers use `Volatile.Write` and the per-frame reader uses
    /// `Volatile.Read`, so a frame sees either the old crop or the new one, never a mix.
    /// </summary>
    private sealed class VCamLiveContentHolder
    {
        /// <summary>Mutable live geometry adopted by rendering and presentation.</summary>
        public VCamLiveContent Value;

        public VCamLiveContentHolder(VCamLiveContent value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// One VCam publish per sharedTextureName — INV-VCAM-ISOLATION.
    ///
    /// The entry is captured together at publish-setup time and
    /// torn down together: outputId names the compositor's shared NV12
    /// slot and the copy callback writes to the shared handle; keeping
    /// them in lock-step prevents cross-session pollution.
    /// </summary>
    /// <remarks>
    /// Content spans are adopted atomically through
    /// <see cref="VCamLiveContentHolder.Value"/>.
    /// </remarks>
    private sealed record VCamPublication(
        string ChannelId,
        int OutputId,
        nint Handle,
        long AdapterLuid,
        VCamGpuCopyCallback Copy,
        int TexW,
        int TexH,
        VCamLiveContentHolder Content);
    /// <summary>
    /// Undo token for <see cref="ExchangeIdleCanvas"/>. It owns no native
    /// resources; it only proves that the two owner payloads were exchanged.
    /// </summary>
    internal sealed class IdleCanvasExchange
    {
        /// <summary>
        /// These identities are recorded at exchange time so `Restore` can prove that no later swap
        /// or recovery moved the chains in the meantime.
        /// </summary>
        private readonly D3D11SceneRendererFactory _owner;
        private readonly D3D11SceneRendererFactory _retiredOwner;
        private readonly D3D11SceneGraphRenderer _publishedRenderer;
        private readonly D3D11CompositorDevice _publishedDevice;
        private readonly D3D11SceneGraphRenderer _retiredRenderer;
        private readonly D3D11CompositorDevice _retiredDevice;
        /// <summary>
        /// Makes `Restore` succeed at most once. A second call fails the identity check below.
        /// </summary>
        private bool _restored;

        internal IdleCanvasExchange(
            D3D11SceneRendererFactory owner,
            D3D11SceneRendererFactory candidate)
        {
            // Both factories must be distinct, non-null instances. Swapping a factory with itself
            // would make the recorded published and retired identities the same objects.
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(candidate);
            if (ReferenceEquals(owner, candidate))
            {
                throw new ArgumentException(
                    "A canvas candidate must have its own resource owner.",
                    nameof(candidate));
            }

            // Lock order is admission, then the owner's `_initLock`, then the candidate's.
            // `Restore` uses the same order.
            using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
            lock (owner._initLock)
            lock (candidate._initLock)
            {
                // A factory that is retiring or has an open recovery payload can no longer take
                // part in any exchange.
                if (owner.IsNativeAdmissionClosed ||
                    candidate.IsNativeAdmissionClosed)
                {
                    throw new InvalidOperationException(
                        "A retiring canvas cannot be exchanged.");
                }

                // The owner, if bound, must be on its exact graphics owner, and the candidate must
                // not be bound to any terminal owner.
                owner.ValidateCanvasExchangeAuthority(candidate);
                // Each publication's callback captured the device it was allocated on, so swapping
                // devices under live publications would leave them copying into the wrong chain.
                if (owner._vcamPublications.Count != 0 ||
                    candidate._vcamPublications.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Remove virtual-camera publications before replacing the canvas.");
                }

                // Only the candidate must be fully built. The owner may hold no chain, in which
                // case the retired identities are null.
                if (candidate._renderer is null || candidate._device is null)
                {
                    throw new InvalidOperationException(
                        "The replacement canvas is not initialized.");
                }

                _owner = owner;
                _retiredOwner = candidate;
                _publishedRenderer = candidate._renderer;
                _publishedDevice = candidate._device;
                _retiredRenderer = owner._renderer;
                _retiredDevice = owner._device;
                // Afterwards the owner serves the candidate's chain, and the candidate holds the
                // old chain for the caller to dispose.
                SwapCanvasOwners(owner, candidate);
            }
        }

        internal void Restore()
        {
            using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
            lock (_owner._initLock)
            lock (_retiredOwner._initLock)
            {
                if (_owner.IsNativeAdmissionClosed ||
                    _retiredOwner.IsNativeAdmissionClosed)
                {
                    throw new InvalidOperationException(
                        "A retiring canvas cannot be restored.");
                }

                _owner.ValidateCanvasExchangeAuthority(_retiredOwner);
                // Each of the four fields must still hold exactly the object recorded at exchange
                // time. A second exchange or a recovery swap in between makes `Restore` throw,
                // with nothing moved.
                if (_restored ||
                    !ReferenceEquals(_owner._renderer, _publishedRenderer) ||
                    !ReferenceEquals(_owner._device, _publishedDevice) ||
                    !ReferenceEquals(_retiredOwner._renderer, _retiredRenderer) ||
                    !ReferenceEquals(_retiredOwner._device, _retiredDevice))
                {
                    throw new InvalidOperationException(
                        "The canvas exchange no longer owns the published and retired chains.");
                }
                if (_owner._vcamPublications.Count != 0 ||
                    _retiredOwner._vcamPublications.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Remove virtual-camera publications before restoring the canvas.");
                }

                // Swapping the same pair again returns each chain to its original factory.
                SwapCanvasOwners(_owner, _retiredOwner);
                _restored = true;
            }
        }
    }

    /// <summary>Native capability owned by exactly one terminal drain.</summary>
    internal sealed class TerminalOwner
    {
        /// <summary>
        /// Completed exactly once by `CompleteDrainAsync`. A success result may still carry a
        /// non-fatal failure, such as a test-hook error. A latched failure faults the task instead.
        /// </summary>
        private readonly TaskCompletionSource<Exception?> _registryDrain;
        /// <summary>
        /// An int so `Interlocked.CompareExchange` can claim the single drain start.
        /// </summary>
        private int _drainStarted;
        /// <summary>
        /// Set only after a drain that succeeded and passed the registry identity check.
        /// `ReleaseDrainedNative` requires it.
        /// </summary>
        private bool _drained;
        /// <summary>
        /// Marked before the native release runs, so a release that fails without confirmation can
        /// never be retried.
        /// </summary>
        private bool _nativeAttempted;
        private bool _nativeReleased;
        private D3D11SceneRendererFactory _factory;
        /// <summary>
        /// Registry captured under the factory lock just before draining, and later compared by
        /// identity before it is released.
        /// </summary>
        private SharedVideoEncoderSessionRegistry? _registry;

        public TerminalOwner(
            D3D11SceneRendererFactory factory,
            Task completion,
            Func<Exception?> beginDisposal,
            Action validateJoiningCaller,
            Func<bool> isGraphicsOwner)
        {
            _factory = factory;
            // `RunContinuationsAsynchronously` stops awaiters of the drain from running inline on
            // the thread that completes it.
            _registryDrain = new TaskCompletionSource<Exception?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Completion = completion;
            BeginDisposal = beginDisposal;
            ValidateJoiningCaller = validateJoiningCaller;
            IsGraphicsOwner = isGraphicsOwner;
        }

        internal Task Completion { get; }
        internal Func<Exception?> BeginDisposal { get; }
        internal Action ValidateJoiningCaller { get; }
        internal Func<bool> IsGraphicsOwner { get; }

        /// <summary>Starts the retiring-registry drain exactly once.</summary>
        internal Task<Exception?> DrainRegistryAsync()
        {
            // The drain waits on encoder work, so it is refused on the graphics owner thread and
            // inside a graphics admission cycle.
            if (IsGraphicsOwner() || NativeModel3DGraphicsAdmission.Shared.IsEnteredByCurrentThread)
            {
                throw new InvalidOperationException(
                    "Primary registry drain must run outside graphics ownership.");
            }

            // The first caller starts the drain. Every caller, including later ones, gets the same
            // task.
            if (Interlocked.CompareExchange(ref _drainStarted, 1, 0) == 0)
            {
                // Not awaited here. `CompleteDrainAsync` catches every exception and reports it
                // through `_registryDrain`.
                _ = CompleteDrainAsync(null);
            }

            return _registryDrain.Task;
        }

        /// <summary>
        /// Retires the factory, waits for any pending recovery release, then
        /// drains the captured encoder registry and publishes the outcome.
        /// </summary>
        private async Task CompleteDrainAsync(Exception? failure)
        {
            // Starts from any failure already latched, so a factory that failed earlier reports a
            // faulted drain even if the registry disposes cleanly.
            Exception? drainFailure = null;
            try
            {
                Task? releaseCompletion;
                using (_factory._initLock.EnterScope())
                {
                    ValidateOwner();
                    // From here on admission is closed, so no new output slot or encoder session
                    // can be created while the drain proceeds.
                    Volatile.Write(ref _factory._retiring, true);
                    // An open recovery transaction must finish releasing the detached chain first.
                    // Its task is captured under the lock and awaited outside it.
                    releaseCompletion = _factory._gpuRecoveryPayload?.ReleaseCompletion;
                    drainFailure = Volatile.Read(ref _factory._boundFailure);
                }

                // A pending recovery release completes before the primary
                // encoder registry drains.
                if (releaseCompletion is not null)
                {
                    await releaseCompletion.ConfigureAwait(false);
                }

                // Capture while the factory lock is held so the drained
                // registry is identity-checked before it is released.
                using (_factory._initLock.EnterScope())
                {
                    // Read only after the recovery release has finished, so the registry drained
                    // is the one the factory holds at this point.
                    _registry = _factory._sharedVideoEncoderRegistry;
                }
                try
                {
                    // A hook error is recorded as a non-fatal `failure`. It is passed on as the
                    // task result and does not stop the drain.
                    _factory._testHooks?.BeforeRegistryDrain();
                }
                catch (Exception error)
                {
                    failure = CombineTerminalFailure(failure, error);
                }

                try
                {
                    if (_registry is not null)
                    {
                        // Awaited without holding `_initLock`, so other lock users are not blocked
                        // while encoder sessions wind down.
                        await _registry.DisposeAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception drainError)
                {
                    drainFailure = CombineTerminalFailure(drainFailure, drainError);
                }

                // Report success only when neither a bound failure nor a drain
                // failure was observed.
                if (drainFailure is null)
                {
                    using (_factory._initLock.EnterScope())
                    {
                        // Throws if anything replaced the registry during the drain. The outer
                        // catch then latches that error and faults the task.
                        _factory.ValidateRetiringRegistry(_registry);
                        _drained = true;
                    }
                    _registryDrain.TrySetResult(failure);
                }
                else
                {
                    // Any error is latched through `RetainBoundFailure`, which also closes
                    // admission, before the task faults. Example: a dispose error plus a hook
                    // error become one `AggregateException`.
                    _registryDrain.TrySetException(_factory.RetainBoundFailure(failure is null
                        ? drainFailure
                        : CombineTerminalFailure(drainFailure, failure)));
                }
            }
            catch (Exception terminalError)
            {
                // Catches errors from the checks and awaits themselves, such as `ValidateOwner` or
                // a faulted recovery release, so the task always completes.
                _registryDrain.TrySetException(_factory.RetainBoundFailure(
                    CombineTerminalFailure(failure, terminalError)));
            }
        }

        /// <summary>
        /// Releases native resources after a confirmed drain on the exact owner
        /// thread. The same thread must then raise the fixed completion handshake.
        /// </summary>
        internal void ReleaseDrainedNative()
        {
            Exception? releaseError;
            using (_factory._initLock.EnterScope())
            {
                ValidateOwner();
                // A latched failure is rethrown with its original stack, and no release is
                // attempted on a factory that has already failed.
                var failure = Volatile.Read(ref _factory._boundFailure);
                if (failure is not null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }

                if (!_drained)
                {
                    throw new InvalidOperationException(
                        "Primary registry drain has not completed.");
                }
                // Repeating the call after a confirmed release does nothing.
                if (_nativeReleased)
                {
                    return;
                }
                if (_nativeAttempted)
                {
                    throw new InvalidOperationException(
                        "Primary native release cannot be retried.");
                }
                // A thread other than the graphics owner is accepted only when no native owner is
                // left to release.
                if ((_factory._device is not null ||
                    _factory._renderer is not null ||
                    _factory._cameraFilter is not null) &&
                    !IsGraphicsOwner())
                {
                    throw new InvalidOperationException(
                        "Primary native release requires its exact graphics owner.");
                }

                // Marked while still inside the lock, so a concurrent caller sees the attempt and
                // gets the no-retry error.
                _nativeAttempted = true;
            }

            releaseError = null;
            try
            {
                // The drained registry was captured under the factory lock; drop
                // the factory's back-reference and release the D3D11 chain in
                // teardown order within one admission cycle.
                using var cycle = NativeModel3DGraphicsAdmission.Shared.Enter();
                using (_factory._initLock.EnterScope())
                {
                    _factory.ValidateRetiringRegistry(_registry);
                    // The registry was already drained asynchronously, so clearing the field makes
                    // `DisposeRenderTargetChain` skip its registry step and free only the
                    // renderer, filter and device.
                    _factory._sharedVideoEncoderRegistry = null;
                    _factory.DisposeRenderTargetChain();
                    _nativeReleased = true;
                }
            }
            catch (Exception releaseFailure)
            {
                // DisposeRenderTargetChain may observe a newly latched failure.
                // If it nevertheless confirmed every native owner release, mark
                // the release confirmed and report the failure without latching it.
                bool fullyReleased;
                using (_factory._initLock.EnterScope())
                {
                    // The release counts as confirmed only when nothing is latched and all four
                    // owner fields are null.
                    fullyReleased = Volatile.Read(ref _factory._boundFailure) is null &&
                        _factory._device is null &&
                        _factory._renderer is null &&
                        _factory._cameraFilter is null &&
                        _factory._sharedVideoEncoderRegistry is null;
                    if (fullyReleased)
                    {
                        _nativeReleased = true;
                    }
                }

                // Owners remain or a failure was latched, so the error is latched and rethrown.
                // `_nativeAttempted` stays set, which blocks any retry.
                if (!fullyReleased)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                        _factory.RetainBoundFailure(releaseError is null
                            ? releaseFailure
                            : CombineTerminalFailure(
                                releaseFailure, releaseError))).Throw();
                }
                // Every owner was released, so the error is reported to the caller without being
                // latched.
                releaseError = CombineTerminalFailure(
                    releaseError, releaseFailure);
            }

            if (releaseError is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(releaseError).Throw();
            }
        }

        /// <summary>
        /// Leaves `failure` unlatched when the release was confirmed or nothing is left. Otherwise
        /// it marks the release as attempted and latches `failure` on the factory.
        /// </summary>
        internal Exception RetainUnconfirmedNativeRelease(Exception failure)
        {
            using (_factory._initLock.EnterScope())
            {
                ValidateOwner();
                if (_nativeReleased || (
                    Volatile.Read(ref _factory._boundFailure) is null &&
                    _factory._device is null &&
                    _factory._renderer is null &&
                    _factory._cameraFilter is null &&
                    _factory._sharedVideoEncoderRegistry is null))
                {
                    return failure;
                }

                _nativeAttempted = true;
            }

            return _factory.RetainBoundFailure(failure);
        }

        private void ValidateOwner()
        {
            // After `BindTerminalOwner`, this object must still be the factory's bound owner. Any
            // other instance is refused.
            if (!ReferenceEquals(_factory._terminalOwner, this))
            {
                throw new InvalidOperationException(
                    "The terminal capability belongs to another factory owner.");
            }
        }
    }

    /// <summary>
    /// Moves a failed factory's GPU owners to one detached recovery transaction.
    /// </summary>
    internal sealed class GpuRecoveryPayload
    {
        /// <summary>
        /// `_primary` keeps its identity for callers. `_detached` is a fresh factory that receives
        /// the failed chain through the swap in `DetachGpuRecoveryPayload`.
        /// </summary>
        private readonly D3D11SceneRendererFactory _primary;
        private readonly D3D11SceneRendererFactory _detached;
        private readonly D3D11SceneRendererFactory.TerminalOwner _terminal;
        /// <summary>
        /// Completes when the detached chain's native objects are released. `CompleteDrainAsync`
        /// awaits it before draining the primary registry.
        /// </summary>
        private readonly TaskCompletionSource _release = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private Task? _registryDrain;
        private bool _releaseAttempted;
        /// <summary>
        /// Set by `AdoptCandidate` to the device swapped into the primary.
        /// `CommitPublishedCandidate` checks that the primary still holds it.
        /// </summary>
        private D3D11CompositorDevice? _replacement;

        internal GpuRecoveryPayload(
            D3D11SceneRendererFactory primary,
            D3D11SceneRendererFactory detached,
            D3D11SceneRendererFactory.TerminalOwner terminal)
        {
            _primary = primary;
            _detached = detached;
            _terminal = terminal;
            // The continuation runs only when the task faults and reads `Exception`, so the fault
            // counts as observed even if no one awaits `ReleaseCompletion`.
            _release.Task.ContinueWith(
                failed => failed.Exception!,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        internal Task ReleaseCompletion => _release.Task;

        /// <summary>
        /// The first failure wins. A task already completed, whether it succeeded or failed, is
        /// left as is.
        /// </summary>
        internal void RetainUnconfirmedRelease(Exception failure)
        {
            if (!_release.Task.IsCompleted)
            {
                _release.TrySetException(_primary.RetainBoundFailure(failure));
            }
        }

        /// <summary>
        /// Drains the detached registry away from graphics ownership.
        /// A retry returns the original task.
        /// </summary>
        internal Task DrainRegistryAsync()
        {
            // Same rule as the terminal drain: encoder disposal is never awaited on the graphics
            // owner or inside an admission cycle.
            if (_terminal.IsGraphicsOwner() ||
                NativeModel3DGraphicsAdmission.Shared.IsEnteredByCurrentThread)
            {
                throw new InvalidOperationException(
                    "Recovery registry drain must run outside graphics ownership.");
            }

            // The lock covers only validation and caching the task. `DrainRegistryCoreAsync`
            // yields before doing any work, so the drain runs after the lock is released.
            using var retirementLock = _primary._initLock.EnterScope();
            ValidateCurrent();
            // `??=` starts at most one drain. A retry returns the original task, even if it
            // faulted.
            return _registryDrain ??= DrainRegistryCoreAsync();
        }

        private async Task DrainRegistryCoreAsync()
        {
            // `ForceYielding` moves the rest of the method to the thread pool, so the hook and the
            // dispose never run under the caller's lock.
            await Task.CompletedTask
                .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            try
            {
                _primary._testHooks?.BeforeRegistryDrain();
                // After the detach swap, the detached factory holds the failed chain's registry.
                var registry = _detached._sharedVideoEncoderRegistry;
                if (registry is not null)
                {
                    await registry.DisposeAsync()
                        .ConfigureAwait(false);
                }
            }
            catch (Exception failure)
            {
                // A drain failure also fails the native release and is latched on the primary,
                // then rethrown so the drain task faults as well.
                _release.TrySetException(_primary.RetainBoundFailure(failure));
                throw;
            }
        }

        /// <summary>Performs native cleanup only after its registry drain completes.</summary>
        internal void ReleaseNative()
        {
            if (!_terminal.IsGraphicsOwner())
            {
                throw new InvalidOperationException(
                    "Recovery native release requires the exact graphics owner.");
            }

            using var cycle = NativeModel3DGraphicsAdmission.Shared.Enter();
            using var retirementLock = _primary._initLock.EnterScope();
            ValidateCurrent();
            // Native objects are released only after the registry drain task finished
            // successfully. A pending or faulted drain throws.
            if (_registryDrain?.IsCompletedSuccessfully is not true)
            {
                throw new InvalidOperationException(
                    "Recovery registry drain has not completed successfully.");
            }

            // Repeating the call after a confirmed release does nothing.
            if (_release.Task.IsCompletedSuccessfully)
            {
                return;
            }
            // An earlier attempt that did not confirm is never repeated.
            if (_releaseAttempted)
            {
                throw new InvalidOperationException(
                    "An unconfirmed native release cannot be retried.");
            }

            _releaseAttempted = true;
            try
            {
                // The registry is drained now; release the detached chain
                // in teardown order (graph observers -> compositor).
                _detached.DisposeRenderTargetChain();
                _release.TrySetResult();
            }
            catch (Exception releaseFailure)
            {
                // The failure is latched on the primary, which closes its admission, and then
                // faults the release task.
                releaseFailure = _primary.RetainBoundFailure(releaseFailure);
                _release.TrySetException(releaseFailure);
                throw;
            }
        }

        /// <summary>Exchanges the payload to a fully initialized replacement.</summary>
        internal void AdoptCandidate(D3D11SceneRendererFactory candidate)
        {
            // Lock order is admission, then the primary's lock, then the candidate's.
            ArgumentNullException.ThrowIfNull(candidate);
            using var cycle = NativeModel3DGraphicsAdmission.Shared.Enter();
            using var retirementLock = _primary._initLock.EnterScope();
            using var candidateLock = candidate._initLock.EnterScope();
            ValidateCurrent();
            _primary.ValidateCanvasExchangeAuthority(candidate);
            // A replacement is accepted only after the old chain's release succeeded and while the
            // primary is neither retiring nor failed.
            if (_primary._retiring || _primary._boundFailure is not null ||
                !_release.Task.IsCompletedSuccessfully)
            {
                throw new InvalidOperationException(
                    "The retired primary chain cannot accept a replacement.");
            }
            // Only one replacement is allowed per transaction. The candidate must be open, fully
            // built, unpublished and created through `ForUnpublishedRecoveryCandidate`, which
            // gives it a lease.
            if (_replacement is not null || candidate.IsNativeAdmissionClosed ||
                candidate._renderer is null || candidate._device is null ||
                candidate._vcamPublications.Count != 0 ||
                candidate.RecoveryCandidate is not { } lease)
            {
                throw new InvalidOperationException(
                    "Recovery requires one initialized, unpublished candidate chain.");
            }
            // Bind the candidate chain to its own physical device before it is
            // exchanged into the primary graph.
            if (!SharedGpuDevice.TryAcquireUnpublishedRecoveryCandidate(
                    lease, out var ownership))
            {
                throw new InvalidOperationException(
                    "The candidate no longer owns the unpublished shared device.");
            }
            using (ownership)
            {
                var (candidateDevice, candidateContext) =
                    candidate._device.GetD3D11DeviceContext();
                // The candidate's device and context must be exactly the native pointers the lease
                // owns.
                if (((nint?)candidateDevice) != ownership.DevicePointer ||
                    ((nint?)candidateContext) != ownership.ContextPointer)
                {
                    throw new InvalidOperationException(
                        "The candidate chain does not match its physical device capability.");
                }
            }

            // The primary receives the candidate's chain. The candidate gets the primary's fields,
            // which are null since the detach and release.
            SwapCanvasPayloadFields(_primary, candidate);
            _replacement = _primary._device!;
        }

        internal void CommitPublishedCandidate()
        {
            using var retirementLock = _primary._initLock.EnterScope();
            ValidateCurrent();
            if (_primary._retiring || _primary._boundFailure is not null ||
                _replacement is null || !ReferenceEquals(_primary._device, _replacement))
            {
                throw new InvalidOperationException(
                    "Recovery no longer owns the replacement native chain.");
            }

            var (device, context) = _replacement.GetD3D11DeviceContext();
            var currentDevice = global::CallaVia.Studio.Core.GpuDeviceProvider.Current;
            // Recovery closes only when the replacement's device and context are the ones
            // published as current by `GpuDeviceProvider`.
            if (!currentDevice.IsAvailable
                || ((nint?)device) != currentDevice.DevicePointer
                || ((nint?)context) != currentDevice.ContextPointer)
            {
                throw new InvalidOperationException(
                    "The exact replacement device must be published before reopening.");
            }

            // Clearing the payload reopens admission on the primary, unless it is already
            // retiring.
            Volatile.Write(ref _primary._gpuRecoveryPayload, null);
        }

        private void ValidateCurrent()
        {
            // Each operation first checks that this payload is still the primary's open
            // transaction.
            if (!ReferenceEquals(_primary._gpuRecoveryPayload, this))
            {
                throw new InvalidOperationException(
                    "The GPU recovery payload belongs to an old transaction.");
            }
        }
    }

    /// <summary>
    /// Requires a bound terminal owner called on its graphics owner, open admission, no latched
    /// failure and no publications. It returns the new payload.
    /// </summary>
    internal D3D11SceneRendererFactory.GpuRecoveryPayload? DetachGpuRecoveryPayload()
    {
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            var owner = _terminalOwner;
            if (owner is null || !owner.IsGraphicsOwner())
            {
                throw new InvalidOperationException(
                    "Recovery requires the primary factory's exact graphics owner.");
            }
            if (IsNativeAdmissionClosed || _boundFailure is not null)
            {
                throw new InvalidOperationException(
                    "The primary native chain is already closed.");
            }
            if (_vcamPublications.Count != 0)
            {
                throw new InvalidOperationException(
                    "Virtual-camera publications must drain before GPU recovery.");
            }

            // Exchange both the factory handle and its native owner payload.
            // Existing preview references therefore execute only against a
            // factory whose admission is closed.
            var detached = new D3D11SceneRendererFactory(_sceneHdr10Output);
            var payload = new D3D11SceneRendererFactory.GpuRecoveryPayload(
                this, detached, owner);
            // The payload is written before the swap. From here on the primary's setup methods
            // return false until `CommitPublishedCandidate`.
            Volatile.Write(ref _gpuRecoveryPayload, payload);
            // The failed chain moves to `detached`, and the primary is left with the fresh
            // factory's empty fields.
            SwapCanvasPayloadFields(this, detached);
            return payload;
        }
    }

    /// <summary>
    /// Closes admission at the start of a terminal recovery transition: nothing new is created on
    /// this factory afterwards.
    /// </summary>
    internal void CloseForTerminalTransition()
    {
        // Written under `_initLock`, so any setup already holding the lock finishes first, and
        // every later one sees admission closed.
        using (_initLock.EnterScope())
            Volatile.Write(ref _retiring, true);
    }

    /// <summary>
    /// Idempotent for the same completion task: a second call with it returns the existing owner. A
    /// different task throws.
    /// </summary>
    internal D3D11SceneRendererFactory.TerminalOwner BindTerminalOwner(
        Task completion,
        Func<Exception?> beginDisposal,
        Action validateJoiningCaller,
        Func<bool> isGraphicsOwner)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(beginDisposal);
        ArgumentNullException.ThrowIfNull(validateJoiningCaller);
        ArgumentNullException.ThrowIfNull(isGraphicsOwner);
        // Same lock order as the unbound `Dispose` path: `_terminalLock` first, then `_initLock`.
        using (_terminalLock.EnterScope())
        using (_initLock.EnterScope())
        {
            var existing = _terminalOwner;
            if (existing is not null)
            {
                if (!ReferenceEquals(existing.Completion, completion))
                {
                    throw new InvalidOperationException(
                        "The primary factory already has another terminal owner.");
                }

                return existing;
            }

            // Binding must happen before `TryCreate` builds any native owner, so every owner it
            // creates falls under the terminal teardown rules.
            if (IsNativeAdmissionClosed || _device is not null ||
                _renderer is not null || _cameraFilter is not null ||
                _sharedVideoEncoderRegistry is not null)
            {
                throw new InvalidOperationException(
                    "Terminal ownership must be bound before native creation.");
            }

            var owner = new D3D11SceneRendererFactory.TerminalOwner(
                this,
                completion,
                beginDisposal,
                validateJoiningCaller,
                isGraphicsOwner);
            Volatile.Write(ref _terminalOwner, owner);
            return owner;
        }
    }

    public D3D11SceneRendererFactory(
        Hdr10OutputSettings? sceneHdr10Output = null)
        : this(sceneHdr10Output, null) { }

    private D3D11SceneRendererFactory(
        Hdr10OutputSettings? sceneHdr10Output,
        D3D11SceneRendererFactoryTestHooks? testHooks)
    {
        _sceneHdr10Output = sceneHdr10Output;
        _testHooks = testHooks;
    }

    /// <summary>
    /// Chains to the public constructor, which stores null hooks, then stores the given hooks.
    /// </summary>
    internal D3D11SceneRendererFactory(D3D11SceneRendererFactoryTestHooks testHooks)
        : this((Hdr10OutputSettings?)null)
    {
        _testHooks = testHooks;
    }

    /// <summary>
    /// The returned factory's `TryCreate` builds its device from the lease through the unpublished
    /// recovery path, ready for `AdoptCandidate`.
    /// </summary>
    internal static D3D11SceneRendererFactory ForUnpublishedRecoveryCandidate(
        global::CallaVia.Studio.Engine.Windows.Components.SharedGpuDevice.DeviceLease candidate,
        Hdr10OutputSettings? sceneHdr10Output = null,
        D3D11SceneRendererFactoryTestHooks? testHooks = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return new D3D11SceneRendererFactory(sceneHdr10Output, testHooks)
        {
            RecoveryCandidate = candidate
        };
    }

    /// <summary>Unpublished replacement lease used by recovery construction.</summary>
    private global::CallaVia.Studio.Engine.Windows.Components.SharedGpuDevice.DeviceLease? RecoveryCandidate
    {
        get;
        init;
    }

    /// <summary>Gets the authored terminal HDR output policy, when configured.</summary>
    public Hdr10OutputSettings? SceneHdr10Output
    {
        get
        {
            // Read under the lock because exchanges and recovery swap this field.
            lock (_initLock) return _sceneHdr10Output;
        }
    }

    /// <summary>Gets the compositor device currently owned by this factory.</summary>
    public D3D11CompositorDevice? CompositorDevice => _device;

    /// <summary>
    /// Creates the scene renderer for an even-sized NV12 canvas, or returns the
    /// existing renderer when the live surface already has the requested size.
    /// </summary>
    public ISceneRenderer? TryCreate(RecordingScene scene, int width, int height, float baseWidth, float baseHeight)
    {
        // NV12 subsamples chroma by two in each direction, so both sizes must be positive and
        // even. Example: 1920x1080 passes, and 1921x1080 is logged and returns null.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        {
            DiagnosticsLogger.Error(
                "D3D11SceneRendererFactory",
                $"TryCreate rejected non-NV12 canvas {width}x{height}; positive even dimensions are required.");
            return null;
        }

        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            // A closed factory returns null without logging.
            if (IsNativeAdmissionClosed)
                return null;

            var owner = _terminalOwner;
            if (owner is not null && !owner.IsGraphicsOwner())
            {
                throw new InvalidOperationException(
                    "A bound primary renderer must be created on its graphics owner.");
            }

            // The live renderer is reused only at the same size. Example: live 1920x1080 with a
            // request for 1280x720 logs and returns null, and nothing is rebuilt.
            if (_renderer is not null)
            {
                var (_, liveWidth, liveHeight) = _device!.CanvasGeometrySnapshot;
                if (liveWidth == width && liveHeight == height)
                    return _renderer;

                DiagnosticsLogger.Error(
                    "D3D11SceneRendererFactory",
                    $"TryCreate rejected renderer size mismatch: live surface is {liveWidth}x{liveHeight}, requested {width}x{height}. " +
                    "Change canvas geometry through the graphics-owner transaction.");
                return null;
            }

            // Becomes true only when `TryInitialize` returned false, so the catch can tell a
            // failure of the following cleanup from an error thrown during construction.
            bool initializationFailed = false;
            try
            {
                var recoveryCandidate = RecoveryCandidate;
                if (recoveryCandidate is null)
                {
                    var deviceTestHooks = _testHooks?.DeviceTestHooks;
                    _device = deviceTestHooks is not null
                        ? new D3D11CompositorDevice(deviceTestHooks, _sceneHdr10Output)
                        : new D3D11CompositorDevice(_sceneHdr10Output);
                }
                else
                {
                    _device = D3D11CompositorDevice.ForUnpublishedRecoveryCandidate(
                        recoveryCandidate, _sceneHdr10Output);
                }

                // The `RecoveryCandidate` check picks the same path as the device construction
                // above.
                bool initialized = RecoveryCandidate is null
                    ? _device.TryInitialize(width, height)
                    : _device.TryInitializeUnpublishedRecoveryCandidate(width, height);
                if (initialized)
                {
                    // Built in the order filter compositor, renderer, registry.
                    // `DisposeRenderTargetChain` tears down the registry first, then the renderer,
                    // then the filter, then the device.
                    _cameraFilter = new CameraFilterCompositor(_device);
                    _renderer = new D3D11SceneGraphRenderer(
                        scene, _device, _cameraFilter, width, height, baseWidth, baseHeight);
                    _sharedVideoEncoderRegistry = new SharedVideoEncoderSessionRegistry(
                        new D3D11SharedVideoEncoderBackendFactory(_device));
                    return _renderer;
                }

                // Set before cleanup, so an exception from `DisposeRenderTargetChain` reaches the
                // catch with the flag set.
                initializationFailed = true;
                DisposeRenderTargetChain();
                return null;
            }
            catch (Exception creationFailure)
            {
                // Bound and cleanup failed: the error is rethrown. It is latched first if owners
                // remain or a failure was already latched.
                if (_terminalOwner is not null && initializationFailed)
                {
                    Exception reported = creationFailure;
                    if (_boundFailure is not null || _device is not null || _renderer is not null ||
                        _cameraFilter is not null || _sharedVideoEncoderRegistry is not null)
                    {
                        reported = RetainBoundFailure(creationFailure);
                    }
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(reported).Throw();
                }

                // Unbound factories log the creation failure before cleanup. Bound ones log only
                // after cleanup is confirmed.
                if (_terminalOwner is null)
                {
                    DiagnosticsLogger.Error("D3D11SceneRendererFactory", creationFailure);
                }

                // Frees any partly built owners so the factory holds either a full chain or none.
                try
                {
                    DisposeRenderTargetChain();
                }
                catch (Exception cleanupFailure)
                {
                    Exception combined = new AggregateException(
                        "Renderer creation and retained-owner cleanup failed.",
                        creationFailure,
                        cleanupFailure);
                    // A combined creation and cleanup error is latched only for a bound factory
                    // that still holds owners or has already failed.
                    if (_terminalOwner is not null &&
                        (_boundFailure is not null || _device is not null || _renderer is not null ||
                         _cameraFilter is not null || _sharedVideoEncoderRegistry is not null))
                    {
                        combined = RetainBoundFailure(combined);
                    }
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(combined).Throw();
                }

                // Cleanup is confirmed, so an error from logging is raised together with the
                // creation failure instead of being lost.
                if (_terminalOwner is not null)
                {
                    try
                    {
                        DiagnosticsLogger.Error("D3D11SceneRendererFactory", creationFailure);
                    }
                    catch (Exception reportFailure)
                    {
                        throw new AggregateException(
                            "Renderer creation and its reporting failed after confirmed cleanup.",
                            creationFailure,
                            reportFailure);
                    }
                }

                return null;
            }
        }
    }

    /// <summary>
    /// Exchanges two fully built renderer chains while both factories are idle.
    /// The caller owns synchronous disposal of the returned replaced chain and
    /// calls <see cref="IdleCanvasExchange.Restore"/> if that disposal fails.
    /// </summary>
    internal IdleCanvasExchange ExchangeIdleCanvas(
        D3D11SceneRendererFactory candidate)
        => new(this, candidate);

    /// <summary>Rejects every authority change except the exact graphics owner.</summary>
    private void ValidateCanvasExchangeAuthority(
        D3D11SceneRendererFactory candidate)
    {
        var owner = _terminalOwner;
        if (owner is not null && !owner.IsGraphicsOwner())
        {
            throw new InvalidOperationException(
                "A bound primary canvas must be exchanged on its exact graphics owner.");
        }

        if (candidate._terminalOwner is not null)
        {
            throw new InvalidOperationException(
                "A canvas candidate cannot belong to another terminal owner.");
        }
    }

    private static void SwapCanvasOwners(
        D3D11SceneRendererFactory owner,
        D3D11SceneRendererFactory candidate)
    {
        SwapCanvasPayloadFields(owner, candidate);
    }

    /// <summary>
    /// Moves only the chain and the HDR policy. Locks, flags, hooks, the terminal owner and
    /// publications stay with each factory.
    /// </summary>
    private static void SwapCanvasPayloadFields(
        D3D11SceneRendererFactory owner,
        D3D11SceneRendererFactory candidate)
    {
        (owner._device, candidate._device) =
            (candidate._device, owner._device);
        (owner._cameraFilter, candidate._cameraFilter) =
            (candidate._cameraFilter, owner._cameraFilter);
        (owner._renderer, candidate._renderer) =
            (candidate._renderer, owner._renderer);
        (owner._sharedVideoEncoderRegistry, candidate._sharedVideoEncoderRegistry) =
            (candidate._sharedVideoEncoderRegistry, owner._sharedVideoEncoderRegistry);
        (owner._sceneHdr10Output, candidate._sceneHdr10Output) =
            (candidate._sceneHdr10Output, owner._sceneHdr10Output);
    }

    /// <summary>
    /// Returns the shared GPU sink of a recording or streaming encoder, if it
    /// has one. This only queries the capability; it does not subscribe.
    /// </summary>
    public bool TryGetSharedVideoEncoderGpuSink(IVideoEncoder encoder, [NotNullWhen(true)] out IGpuOutputSink? sink)
    {
        // Queries only, with no lock or admission. Only the two `Avcodec` encoder types can report
        // a sink.
        ArgumentNullException.ThrowIfNull(encoder);

        switch (encoder)
        {
            case AvcodecVideoEncoder avEncoder when avEncoder.InnerOutput.TryGetSharedGpuSink(out var seg):
                sink = seg;
                return true;
            case AvcodecStreamingEncoder streamingEncoder when streamingEncoder.InnerOutput.TryGetSharedGpuSink(out var sseg):
                sink = sseg;
                return true;
            default:
                sink = null;
                return false;
        }
    }

    /// <summary>
    /// Tries to set up zero-copy callback for export.
    /// Requires HW encoder output (AvcodecVideoEncoder wrapping AvPipeVideoOutput).
    /// </summary>
    public bool TrySetupZeroCopy(ISceneRenderer renderer, IVideoEncoder encoder, OutputVideoTransform outputTransform, out Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? zeroCopyCallback, out IDisposable? outputLease)
    {
        zeroCopyCallback = null;
        outputLease = null;
        // INV-EXPORT-GPU-LIFECYCLE: Export renderers must not use GPU zero-copy
        // across the owning factory's terminal transition.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            // Callers must pass the renderer this factory holds now. A renderer from before an
            // exchange or recovery is refused.
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            // Only supported for HW-encode AvPipeVideoOutput path
            var avEncoder = encoder as AvcodecVideoEncoder;
            if (avEncoder is null) return false;

            // The registry-configured shared encoder path. Submission results flow back to the
            // encoder through the subscription, which becomes the lease.
            if (avEncoder.InnerOutput.TryGetSharedGpuSink(out var sharedSink))
            {
                outputLease = sharedSink.Subscribe((_, result) => avEncoder.InnerOutput.ObserveSharedGpuSubmission(result));
                zeroCopyCallback = frame => sharedSink.Submit(frame).Admission;
                return true;
            }

            // The fallback path builds a private shared surface pool, which only works with
            // hardware frames.
            if (!avEncoder.InnerOutput.IsUsingHwFrames) return false;

            if (!D3D11SharedVideoOutputPool.TryCreate(_device, outputTransform, out var surfacePool))
                return false;

            try
            {
                // The encoder must turn on `UseZeroCopy` once it has the pool's handles. Otherwise
                // activation counts as failed and the pool is disposed.
                avEncoder.InnerOutput.SetupSharedTextures(surfacePool.GetSharedHandles());
                if (!avEncoder.InnerOutput.UseZeroCopy)
                {
                    throw new InvalidOperationException(
                        $"Recording encoder rejected the {surfacePool.Count}-surface " +
                        $"shared NV12 pool without a failure.");
                }
            }
            catch (Exception activationFailure)
            {
                // Captured before cleanup so the activation error is rethrown with its original
                // stack, while a cleanup error is only logged.
                var captured = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(activationFailure);

                try
                {
                    surfacePool.Dispose();
                }
                catch (Exception cleanupFailure)
                {
                    DiagnosticsLogger.Error(
                        "D3D11SceneRendererFactory",
                        $"Secondary recording surface-pool cleanup failure after {activationFailure.GetType().Name}: {cleanupFailure}");
                }

                captured.Throw();
                // `captured.Throw()` never returns. This line only ends the path.
                throw new UnreachableException();
            }

            // The callback reserves a frame on the recording encoder before
            // publishing it to the shared surface pool.
            zeroCopyCallback = frame =>
            {
                var admission = avEncoder.InnerOutput.TryReserveGpuFrame(
                    frame.TimestampNs, out var reservation, frame.CameraTiming);
                return admission.IsAccepted ? surfacePool.Publish(reservation) : admission;
            };
            // The caller owns the pool through this lease.
            outputLease = surfacePool;
            return true;
        }
    }

    /// <summary>
    /// The factory lock brackets only synchronous resource-contract checks and
    /// lease acquisition. The readback lease is acquired per output transform.
    /// </summary>
    public bool TrySetupTransformedCpuReadback(
        ISceneRenderer renderer,
        OutputVideoTransform outputTransform,
        out Func<Nv12FrameMetadata, Nv12ReadbackResult>? readbackCallback,
        out IDisposable? outputLease)
    {
        readbackCallback = null;
        outputLease = null;
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            // A new lease for each call and transform. The caller disposes it.
            var lease = _device.AcquireOutputTransformReadback(outputTransform);
            readbackCallback = lease.ReadBack;
            outputLease = lease;
            return true;
        }
    }

    /// <summary>
    /// Tries to set up zero-copy callback for streaming.
    /// Requires HW encoder output (AvcodecStreamingEncoder wrapping AvPipeVideoStreamingOutput).
    /// </summary>
    public bool TrySetupStreamingZeroCopy(ISceneRenderer renderer, IVideoEncoder encoder, OutputVideoTransform outputTransform, out Func<Nv12FrameMetadata, GpuFrameSubmissionResult>? streamingCallback, out IDisposable? outputLease)
    {
        streamingCallback = null;
        outputLease = null;
        // Streaming shares the same terminal-retirement predicate: no native
        // pool slot may be republished for a factory already moving to dispose.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            var sEncoder = encoder as AvcodecStreamingEncoder;
            if (sEncoder is null) return false;

            // Same shared-sink path as recording, with submission results fed back to the
            // streaming output.
            if (sEncoder.InnerOutput.TryGetSharedGpuSink(out var sharedSink))
            {
                outputLease = sharedSink.Subscribe((_, result) => sEncoder.InnerOutput.ObserveSharedGpuSubmission(result));
                streamingCallback = frame => sharedSink.Submit(frame).Admission;
                return true;
            }

            if (!sEncoder.InnerOutput.IsUsingHwFrames) return false;

            if (!D3D11SharedVideoOutputPool.TryCreate(_device, outputTransform, out var surfacePool))
                return false;

            try
            {
                // Same activation rule as recording: the pool is disposed and the error rethrown
                // if zero copy does not turn on.
                sEncoder.InnerOutput.SetupSharedTextures(surfacePool.GetSharedHandles());
                if (!sEncoder.InnerOutput.UseZeroCopy)
                {
                    throw new InvalidOperationException(
                        $"Streaming encoder rejected the {surfacePool.Count}-surface " +
                        $"shared NV12 pool without a failure.");
                }
            }
            catch (Exception activationFailure)
            {
                var captured = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(activationFailure);

                try
                {
                    surfacePool.Dispose();
                }
                catch (Exception cleanupFailure)
                {
                    DiagnosticsLogger.Error(
                        "D3D11SceneRendererFactory",
                        $"Secondary streaming surface-pool cleanup failure after {activationFailure.GetType().Name}: {cleanupFailure}");
                }

                captured.Throw();
                throw new UnreachableException();
            }

            // Each reconnect that asks for the pool is given the same pool's handles again. The
            // handler throws if zero copy is not active after that.
            sEncoder.InnerOutput.ReconnectNeedsSharedSurfacePool += () =>
            {
                sEncoder.InnerOutput.SetupSharedTextures(surfacePool.GetSharedHandles());
                if (!sEncoder.InnerOutput.UseZeroCopy)
                {
                    throw new InvalidOperationException(
                        "Streaming reconnect did not activate the shared NV12 pool.");
                }

                return true;
            };

            // Reserve, then publish, as in the recording callback.
            streamingCallback = frame =>
            {
                var admission = sEncoder.InnerOutput.TryReserveGpuFrame(
                    frame.TimestampNs, out var reservation, frame.CameraTiming);
                return admission.IsAccepted ? surfacePool.Publish(reservation) : admission;
            };
            outputLease = surfacePool;
            return true;
        }
    }

    /// <summary>
    /// Tries to set up VCam zero-copy output.
    /// </summary>
    public bool TrySetupVCamOutput(ISceneRenderer renderer, out Action<IVirtualCameraBackend, long>? copyFrameCallback)
    {
        copyFrameCallback = null;
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        using (_initLock.EnterScope())
        {
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            // Returns false when the device cannot create its virtual-camera output textures.
            if (!_device.CreateVCamOutputTextures())
                return false;

            // The callback keeps using the device that was current at setup, whatever later
            // happens to the factory's field.
            var device = _device;
            copyFrameCallback = (backend, ptsNs) =>
            {
                // A frame that fails to render or map is skipped without calling the backend.
                if (!device.RenderVCamFrame())
                    return;

                if (!device.MapVCamStaging(
                        out nint yData, out int yStride,
                        out nint uvData, out int uvStride))
                    return;

                try
                {
                    backend.WritePixels(yData, yStride, uvData, uvStride, ptsNs);
                }
                finally
                {
                    // Unmapped in `finally`, so staging memory is released even if `WritePixels`
                    // throws.
                    device.UnmapVCamStaging();
                }
            };
            return true;
        }
    }

    /// <summary>
    /// GPU zero-copy publish setup for a virtual-camera channel: crop the
    /// canvas with <paramref name="cropPlan"/>, optionally mirror with
    /// <paramref name="flipHorizontal"/>, and copy the NV12 frame into a
    /// named shared texture. An existing publication with the same texture
    /// name and canvas size is reused with updated content.
    /// </summary>
    /// <param name="renderer">Source scene renderer that supplies the canvas.</param>
    /// <param name="channelId">Stable per-publish channel identifier.</param>
    /// <param name="sharedTextureName">Backend texture name.</param>
    /// <param name="cropPlan">
    /// Crop rect, or <see langword="null"/> for full-frame
    /// publish. Negative SrcX is the GPU full-frame sentinel.
    /// </param>
    /// <param name="flipHorizontal">Mirror the channel, matching the preview.</param>
    /// <param name="sharedHandle">On success, the handle of the shared NV12 surface.</param>
    /// <param name="adapterLuid">On success, the adapter LUID.</param>
    /// <param name="gpuCopyCallback">On success, copy callback that renders the channel.</param>
    public bool TrySetupVCamGpuPublish(
        ISceneRenderer renderer,
        string channelId,
        string? sharedTextureName,
        VCamCropPlan? cropPlan,
        bool flipHorizontal,
        out IntPtr sharedHandle,
        out long adapterLuid,
        out VCamGpuCopyCallback? gpuCopyCallback)
    {
        sharedHandle = IntPtr.Zero;
        adapterLuid = 0L;
        gpuCopyCallback = null;

        // INV-VCAM-ISOLATION: device, scene-renderer contract and NV12 slot
        // allocation all operate under _initLock.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        // `System.Threading.Lock` is re-entrant on the same thread, so the nested `lock` below
        // enters the same lock again.
        lock (_initLock)
        {
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            var normalizedCropPlan = cropPlan;

            // Normalize full-frame into the sentinel
            // so downstream logic doesn't have to branch on HasValue.
            if (normalizedCropPlan.HasValue && normalizedCropPlan.Value.IsFullFrame)
                normalizedCropPlan = null;

            lock (_initLock)
            {
                // Recheck admission before consuming the named publication cache.
                if (IsNativeAdmissionClosed)
                    return false;

                // The shared texture always has the full canvas size. Crop and flip are applied
                // during each copy.
                int texW = _device.Width;
                int texH = _device.Height;

                // Reuse the named publication only when it matches the current
                // canvas size.
                int sx = normalizedCropPlan?.SrcX ?? -1;
                int sy = normalizedCropPlan?.SrcY ?? -1;
                int sw = normalizedCropPlan?.SrcWidth ?? _device.Width;
                int sh = normalizedCropPlan?.SrcHeight ?? _device.Height;
                // `sharedTextureName` must be non-null, because the dictionary throws
                // `ArgumentNullException` for a null key. A same-name, same-size entry is reused:
                // new crop and flip take effect on its next copy, and the existing handle and
                // callback are returned.
                if (_vcamPublications.TryGetValue(sharedTextureName!, out var existing)
                    && existing.TexW == texW && existing.TexH == texH)
                {
                    Volatile.Write(
                        ref existing.Content.Value,
                        new VCamLiveContent(
                            sx,
                            sy,
                            sw,
                            sh,
                            flipHorizontal,
                            _device.Width,
                            _device.Height));
                    sharedHandle = existing.Handle;
                    adapterLuid = existing.AdapterLuid;
                    gpuCopyCallback = existing.Copy;
                    return true;
                }

                // Allocate the NV12 publish slot under _initLock.
                int outputId = _device.AllocateSharedNv12Output(texW, texH, sharedTextureName!);
                if (outputId == 0)
                {
                    Engine.Diagnostics.DiagnosticsLogger.Warn("D3D11SceneRendererFactory",
                        "VCam GPU-publish: named texture creation failed → CPU readback fallback");
                    return false;
                }

                sharedHandle = _device.GetSharedNv12Handle(outputId);
                adapterLuid = _device.AdapterLuid;

                // Closure captures outputId, the live content holder and the
                // channel id; crop and flip are read from the holder per frame.
                var device = _device;
                bool captureFlip = flipHorizontal;
                string chId = channelId;
                var liveContent = new VCamLiveContentHolder(
                    new VCamLiveContent(
                        sx,
                        sy,
                        sw,
                        sh,
                        captureFlip,
                        device.Width,
                        device.Height));
                // Runs once per frame. The content is read once, so crop and flip come from one
                // consistent snapshot.
                VCamGpuCopyCallback copyCallback = commitMetadata =>
                {
                    var content = Volatile.Read(ref liveContent.Value);
                    // `default` is never used on the full-frame path, since `SrcX < 0` selects the
                    // full-frame copy below.
                    VCamCropPlan crop = content.SrcX < 0
                        ? default
                        : content.ResolveCrop(device.Width, device.Height);
                    // Skip vcam chain entirely when there are no filters configured
                    // for this channel — direct pool→shared passthrough.
                    if (!device.HasActiveVcamFilterChain(chId))
                    {
                        // Full-frame content copies the whole NV12 frame. Cropped content copies
                        // the region resolved for the current device size.
                        bool ok = content.SrcX < 0
                            ? device.CopyNv12ToSharedTexture(outputId, content.Flip, RequireVcamMetadataCommit(commitMetadata))
                            : device.CopyNv12RegionToSharedTexture(
                                outputId,
                                crop.SrcX, crop.SrcY,
                                crop.SrcWidth, crop.SrcHeight,
                                content.Flip,
                                RequireVcamMetadataCommit(commitMetadata));
                        return ok;
                    }
                    // The filtered path gets only the slot and channel, not the holder's crop or
                    // flip. That geometry comes from `SetVCamChannelFilters` and
                    // `SetVCamChannelContent`.
                    return device.RenderVcamFilteredToShared(
                        outputId, chId, RequireVcamMetadataCommit(commitMetadata));
                };

                // An entry with the same name but a different canvas size is replaced by the new
                // one.
                _vcamPublications[sharedTextureName!] = new VCamPublication(
                    ChannelId: channelId,
                    OutputId: outputId,
                    Handle: sharedHandle,
                    AdapterLuid: adapterLuid,
                    Copy: copyCallback,
                    TexW: texW,
                    TexH: texH,
                    Content: liveContent);
                gpuCopyCallback = copyCallback;
                return true;
            }
        }
    }

    /// <summary>
    /// Rejects a missing metadata-commit action before it reaches the device.
    /// </summary>
    private static Action RequireVcamMetadataCommit(
        Action? commitMetadata)
    {
        // A null commit action throws here, before any copy starts on the device.
        ArgumentNullException.ThrowIfNull(commitMetadata);
        return commitMetadata;
    }

    /// <summary>
    /// Activates one virtual-camera channel on the per-frame
    /// filter-chain path (<see cref="D3D11CompositorDevice.SetVcamFilterChannel"/>)
    /// with its filter chain, canvas size, crop and flip.
    /// </summary>
    public bool SetVCamChannelFilters(
        ISceneRenderer renderer,
        string channelId,
        IReadOnlyList<IFilterInstance> chain,
        int width, int height,
        VCamCropPlan? cropPlan, bool flipHorizontal,
        out Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? cpuFillCallback)
    {
        cpuFillCallback = null;

        // INV-VCAM-ISOLATION: one short critical section validates the scene
        // contract and installs canvas dimensions + filter chain together.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        lock (_initLock)
        {
            if (IsNativeAdmissionClosed || _device is null || !ReferenceEquals(renderer, _renderer))
                return false;

            var normalizedCropPlan = cropPlan;
            if (normalizedCropPlan.HasValue && normalizedCropPlan.Value.IsFullFrame)
                normalizedCropPlan = null;

            var deviceLocal = _device;

            // Full frame is marked by -1 as in `TrySetupVCamGpuPublish`, but the fallback size
            // here comes from `width` and `height`, not from the device.
            int srcX = normalizedCropPlan?.SrcX ?? -1;
            int srcY = normalizedCropPlan?.SrcY ?? -1;
            int srcW = normalizedCropPlan?.SrcWidth ?? width;
            int srcH = normalizedCropPlan?.SrcHeight ?? height;
            deviceLocal.SetVcamFilterChannel(
                channelId, chain, width, height,
                srcX, srcY,
                flipHorizontal, srcW, srcH);

            var chId = channelId;
            // The callback keeps using the device that was current at setup and renders through
            // the channel's filter chain into the writer.
            cpuFillCallback = (writer, pts, sourceMetadata) =>
            {
                return deviceLocal.RenderVcamFilteredWithWriter(
                    chId, writer, pts, sourceMetadata);
            };

            return true;
        }
    }

    /// <summary>
    /// Replaces the chain membership for an already-admitted channel.
    /// Canvas, crop, and flip remain unchanged.
    /// </summary>
    public bool SetVCamChannelFilterChain(
        string channelId,
        IReadOnlyList<IFilterInstance> chain)
    {
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        lock (_initLock)
        {
            if (IsNativeAdmissionClosed)
                return false;

            // Returns false when no device exists or the device rejects the chain.
            return _device?.SetVcamFilterChain(channelId, chain) == true;
        }
    }

    /// <summary>
    /// Atomically replaces the active publication's crop/flip snapshot and the
    /// channel geometry under the renderer authority lock.
    /// Filter membership is deliberately untouched.
    /// </summary>
    public bool SetVCamChannelContent(
        string channelId,
        VCamCropPlan? cropPlan,
        bool flipHorizontal)
    {
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        lock (_initLock)
        {
            // Keep native geometry and the Content snapshot on one admission
            // outcome.
            if (IsNativeAdmissionClosed)
                return false;

            var device = _device;
            if (device is null)
                return false;

            // Unlike the setup methods, a full-frame plan is not collapsed to the sentinel here.
            // Its coordinates are stored as given.
            int srcX = cropPlan?.SrcX ?? -1;
            int srcY = cropPlan?.SrcY ?? -1;
            int srcWidth = cropPlan?.SrcWidth ?? device.Width;
            int srcHeight = cropPlan?.SrcHeight ?? device.Height;

            VCamPublication? publication = null;
            // Publications are keyed by texture name, so the channel is found by a linear scan.
            // Only the first match is updated.
            foreach (var candidate in _vcamPublications.Values)
            {
                if (candidate.ChannelId == channelId)
                {
                    publication = candidate;
                    break;
                }
            }

            if (publication != null)
            {
                // The holder and the native geometry are updated under the same lock, so the
                // publish copy and the filter path change together.
                Volatile.Write(
                    ref publication.Content.Value,
                    new VCamLiveContent(
                        srcX,
                        srcY,
                        srcWidth,
                        srcHeight,
                        flipHorizontal,
                        device.Width,
                        device.Height));
            }

            // The result comes from the device even when no publication matched the channel.
            return device.SetVcamChannelGeometry(
                channelId,
                srcX,
                srcY,
                srcWidth,
                srcHeight,
                flipHorizontal);
        }
    }

    public void CleanupVCamFilters(string channelId)
    {
        // INV-VCAM-ISOLATION: the chain dictionary is shared with the
        // compositor's filter-render path, so it is mutated under _initLock.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        // No admission-closed check, so a retiring factory can still remove channel filters while
        // its device exists.
        lock (_initLock)
        {
            var dev = _device;
            if (dev is null) return;
            dev.CleanupVcamFilterChannel(channelId);
        }
    }

    public void CleanupVCamGpuPublish(string sharedTextureName)
    {
        // INV-VCAM-ISOLATION: every publish-table mutation goes through
        // _initLock so the TrySetupVCamGpuPublish reuse path cannot
        // observe a half-removed entry, and the slot release happens
        // while the same lock is held.
        using var admission = NativeModel3DGraphicsAdmission.Shared.Enter();
        lock (_initLock)
        {
            // The entry is removed even when no device remains. The slot is released only on the
            // current device.
            if (_vcamPublications.Remove(sharedTextureName, out var p))
            {
                var dev = _device;
                if (dev is null) return;
                dev.CleanupSharedNv12(p.OutputId);
            }
        }
    }

    public void Dispose()
    {
        // An unbound factory cleans up inline. A bound one joins its terminal owner.
        var terminalOwner = Volatile.Read(ref _terminalOwner);
        if (terminalOwner is null)
        {
            // Throws when called from inside a graphics admission cycle, because the inline path
            // blocks on the registry drain.
            D3D11SceneRendererFactory.ValidateTerminalAdmission();
            // The registry drain happens outside the factory lock; D3D11
            // teardown then runs with the lock held.
            lock (_terminalLock)
            {
                // Terminal ownership may bind while this compatibility path waits
                // for the terminal lock. Recheck before entering the legacy
                // inline cleanup path.
                terminalOwner = _terminalOwner;
                if (terminalOwner is null)
                {
                    SharedVideoEncoderSessionRegistry? encoderRegistry;
                    SceneFrameCycleScope cycle;
                    // Retiring is published and the registry captured under the lock. The drain
                    // then runs outside it.
                    lock (_initLock)
                    {
                        Volatile.Write(ref _retiring, true);
                        encoderRegistry = _sharedVideoEncoderRegistry;
                    }
                    _testHooks?.BeforeRegistryDrain();
                    // Blocks this thread until encoder sessions finish, while holding no
                    // `_initLock` and no admission.
                    encoderRegistry?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    // Admission is entered before `_initLock` for native teardown, matching the
                    // order the setup methods use.
                    cycle = NativeModel3DGraphicsAdmission.Shared.Enter();
                    try
                    {
                        lock (_initLock)
                        {
                            // Throws if an exchange or recovery swapped in another registry during
                            // the drain.
                            ValidateRetiringRegistry(encoderRegistry);
                            _sharedVideoEncoderRegistry = null;
                            DisposeRenderTargetChain();
                            // Confirmed clean disposal leaves the factory reusable.
                            Volatile.Write(ref _retiring, false);
                            return;
                        }
                    }
                    finally
                    {
                        cycle.Dispose();
                    }
                }
            }
        }

        DisposeBoundTerminalOwner(terminalOwner);
    }

    /// <summary>Joins a factory-owned terminal task and propagates any owner failure.</summary>
    private static void DisposeBoundTerminalOwner(TerminalOwner terminalOwner)
    {
        // The binder's check runs first and may refuse this caller before any disposal starts.
        terminalOwner.ValidateJoiningCaller();
        Exception? failure = null;

        try
        {
            // Explicit terminal disposal starts the owner's idempotent drain,
            // then blocks this caller until it finishes.
            Exception? beginFailure = terminalOwner.BeginDisposal();
            if (beginFailure is not null)
            {
                failure = CombineTerminalFailure(
                    failure, beginFailure);
            }
        }
        catch (Exception beginError)
        {
            if (failure is not null)
            {
                throw new AggregateException(failure, beginError);
            }
            throw;
        }

        try
        {
            // Blocks until the terminal task ends. Its error is combined with any begin failure,
            // and the whole is rethrown after both steps.
            terminalOwner.Completion.GetAwaiter().GetResult();
        }
        catch (Exception completionError)
        {
            failure = CombineTerminalFailure(
                failure, completionError);
        }

        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>Terminal ownership cannot be waited for from GPU callback scope.</summary>
    private static void ValidateTerminalAdmission()
    {
        // Waiting for terminal work inside a graphics admission cycle is refused.
        if (NativeModel3DGraphicsAdmission.Shared.IsEnteredByCurrentThread)
        {
            throw new InvalidOperationException(
                "Renderer terminal drain must run outside a graphics frame cycle.");
        }
    }

    /// <summary>Keeps the retiring registry singly owned across all cleanup candidates.</summary>
    private void ValidateRetiringRegistry(
        SharedVideoEncoderSessionRegistry? registry)
    {
        // Compared by reference against the field, so a null capture is valid only while the field
        // is null.
        if (!ReferenceEquals(registry, _sharedVideoEncoderRegistry))
        {
            throw new InvalidOperationException(
                "The retiring renderer registry changed during drain.");
        }
    }

    private void DisposeRenderTargetChain()
    {
        global::System.Runtime.ExceptionServices.ExceptionDispatchInfo? firstFailure = null;

        // A registry that was never published, or was already drained, must report its disposal as
        // complete at once. Pending encoder work makes this step fail instead of blocking.
        var memberRegistry = _sharedVideoEncoderRegistry;
        var registryDisposed = TryDisposeRenderTargetOwner(() =>
        {
            if (memberRegistry is null)
            {
                return;
            }

            var drain = memberRegistry.DisposeAsync();
            // An unpublished or already-drained registry has no encoder work
            // left, so its disposal must complete synchronously.
            if (!drain.IsCompleted)
            {
                throw new InvalidOperationException(
                    "An unpublished renderer registry has active encoder work.");
            }

            drain.GetAwaiter().GetResult();
        }, "shared encoder registry", ref firstFailure);
        // With a bound owner, a registry failure stops teardown at once. Without one, teardown
        // goes on to the renderer.
        if (registryDisposed)
        {
            _sharedVideoEncoderRegistry = null;
        }
        else if (_terminalOwner is not null)
        {
            firstFailure!.Throw();
        }

        // Dispose in teardown order — the scene renderer's graph observers
        // before the camera filter compositor and the compositor device.
        var sceneRenderer = _renderer;
        // Each field is nulled only after its dispose succeeded, so a later call retries exactly
        // the owners that remain.
        var rendererDisposed = TryDisposeRenderTargetOwner(() =>
            sceneRenderer?.Dispose(), "scene renderer", ref firstFailure);
        if (rendererDisposed)
        {
            _renderer = null;
        }

        var filterCompositor = _cameraFilter;
        // The filter is disposed only after the renderer. Example: if the renderer throws,
        // `_renderer`, `_cameraFilter` and `_device` all stay set, and the error is thrown at the
        // end.
        var filterDisposed = rendererDisposed && TryDisposeRenderTargetOwner(
            () => filterCompositor?.Dispose(), "camera filter compositor", ref firstFailure);
        if (filterDisposed)
        {
            _cameraFilter = null;
        }

        // The device goes last and only after all three dependents are gone. Publications are
        // dropped first, because their slots belong to this device.
        if (registryDisposed && rendererDisposed && filterDisposed)
        {
            _vcamPublications.Clear();
            var compositorDevice = _device;
            if (TryDisposeRenderTargetOwner(
                    () => compositorDevice?.Dispose(), "D3D11 compositor device", ref firstFailure))
            {
                _device = null;
            }
        }

        // The recorded failure is rethrown with its original stack after every attempted step.
        firstFailure?.Throw();
    }

    private bool TryDisposeRenderTargetOwner(
            Action dispose,
            string phase,
            ref global::System.Runtime.ExceptionServices.ExceptionDispatchInfo? failure)
    {
        try
        {
            dispose();
            return true;
        }
        catch (Exception disposeFailure)
        {
            // Bound factories combine and latch each failure, which also closes admission, before
            // handing it to the failure policy. An error from the policy itself is latched as
            // well.
            if (_terminalOwner is not null)
            {
                failure = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    CombineTerminalFailure(
                        failure?.SourceException, disposeFailure));
                failure = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    RetainBoundFailure(failure.SourceException));
                try
                {
                    OutputTerminalFailurePolicy.RetainFirst(
                        ref failure, disposeFailure, nameof(D3D11SceneRendererFactory), phase);
                }
                catch (Exception retentionFailure)
                {
                    failure = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                        RetainBoundFailure(
                            CombineTerminalFailure(
                                failure?.SourceException ?? disposeFailure, retentionFailure)));
                }

                return false;
            }

            // Unbound factories only hand the failure to `OutputTerminalFailurePolicy.RetainFirst`
            // together with the phase name.
            OutputTerminalFailurePolicy.RetainFirst(
                ref failure, disposeFailure, nameof(D3D11SceneRendererFactory), phase);
            return false;
        }
    }

    /// <summary>
    /// Configures the registry-owned shared encoder for a recording or
    /// streaming encoder.
    /// </summary>
    public bool TryConfigureSharedVideoEncoder(
        IVideoEncoder encoder,
        OutputVideoTransform videoTransform)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        // Takes `_initLock` without entering graphics admission.
        lock (_initLock)
        {
            if (IsNativeAdmissionClosed)
            {
                return false;
            }

            var registry = _sharedVideoEncoderRegistry;
            var device = _device;
            if (registry is null || device is null) return false;

            // This owner check rejects an HDR request before creating a new
            // shared encoder session.
            if (videoTransform.Hdr10Output is { } hdrOutput &&
                (_sceneHdr10Output is null ||
                 _sceneHdr10Output.SdrWhiteNits != hdrOutput.SdrWhiteNits))
            {
                throw new NotSupportedException(
                    "HDR recording requires a linear F16 canvas with the same authored SDR white level. " +
                    "An SDR canvas cannot be labelled as HDR; stop outputs and reconfigure the canvas first.");
            }

            switch (encoder)
            {
                case AvcodecVideoEncoder avEncoder:
                    // Both encoder types are bound to this factory's registry and device adapter.
                    // Other encoder types return false.
                    avEncoder.InnerOutput.ConfigureSharedVideoEncoder(
                        registry, device.AdapterLuid, videoTransform);
                    return true;
                case AvcodecStreamingEncoder streamingEncoder:
                    streamingEncoder.InnerOutput.ConfigureSharedVideoEncoder(
                        registry, device.AdapterLuid, videoTransform);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// True while retiring or while a recovery payload is open. Either flag alone blocks new native
    /// work.
    /// </summary>
    private bool IsNativeAdmissionClosed =>
        Volatile.Read(ref _retiring) ||
        Volatile.Read(ref _gpuRecoveryPayload) is not null;

    /// <summary>Latches the first bound failure under a monotonic CAS loop.</summary>
    private Exception RetainBoundFailure(Exception failure)
    {
        // Publish retirement before the latch so a queued native enqueue cannot
        // pass admission and submit after ownership has moved to the drain.
        Volatile.Write(ref _retiring, true);
        // Retiring is written before the latch, so any caller that sees the failure also sees
        // admission closed.
        failure = LatchBoundFailure(failure);
        try
        {
            // Keep a strong owner reference until cleanup has a definite outcome.
            NativeResourceQuarantine.RetainDeferredNotification(
                this,
                failure,
                "primary-factory-terminal",
                0);
        }
        catch (Exception quarantineFailure)
        {
            failure = LatchBoundFailure(quarantineFailure);
        }

        return failure;
    }

    /// <summary>
    /// Retries until its compare-exchange wins, so concurrent failures all end up in one combined
    /// value. Example: A latched, then B arrives, gives Aggregate(A, B).
    /// </summary>
    private Exception LatchBoundFailure(Exception failure)
    {
        while (true)
        {
            var prior = Volatile.Read(ref _boundFailure);
            var next = CombineTerminalFailure(prior, failure);
            if (ReferenceEquals(
                    Interlocked.CompareExchange(ref _boundFailure, next, prior),
                    prior))
            {
                return next;
            }
        }
    }

    private static Exception CombineTerminalFailure(
        Exception? prior,
        Exception next)
    {
        // No prior error, or the same instance again, simply gives `next`.
        if (prior is null || ReferenceEquals(prior, next))
        {
            return next;
        }

        // Adds nothing new when one side already contains the other after flattening. Example:
        // `prior` A with `next` Aggregate(A, B) gives `next`.
        if (next is AggregateException nextAggregate &&
            nextAggregate.Flatten().InnerExceptions.Any(error => ReferenceEquals(error, prior)))
        {
            return next;
        }

        if (prior is AggregateException priorAggregate &&
            priorAggregate.Flatten().InnerExceptions.Any(error => ReferenceEquals(error, next)))
        {
            return prior;
        }

        // Otherwise both errors are wrapped in a new aggregate, with the earlier one first.
        return new AggregateException("Primary factory lifecycle and cleanup failed.", prior, next);
    }
}
