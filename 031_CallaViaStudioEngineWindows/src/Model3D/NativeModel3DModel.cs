/*
 * Holds one model element's state between scene callers and the render side. The constructor
 * starts an import on the thread pool. Update methods store camera, material, render-setting and
 * texture-quality values under one lock, and the render side later copies or applies them. Texture
 * work is a state machine that repeated PrepareTextureQuality calls advance: a background
 * preparation job, then a host upload that is polled until it finishes, restarted when the
 * requested quality changes. The first failure is kept and sets a failed capture route. Dispose
 * cancels the import and hands the model to the service to retire, which completes Retirement.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>Resource owner and latency-one frame production boundary for one element.</summary>
internal sealed class NativeModel3DModel : IDisposable
{
    /// <summary>
    /// Guards the values the Update methods write and that are read back for rendering. The
    /// _attempted* fields and the texture job fields are read and written outside this lock.
    /// </summary>
    private readonly Lock _camera = new();
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Asynchronous continuations keep code awaiting Retirement from running inline inside
    /// RetireAsync when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource _retirement =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Exception? _failure;
    private float _yaw;
    private float _pitch;
    private float _zoom = 1;
    private uint _samples = 1;
    /// <summary>
    /// Last sample count that AdmitSamples rejected, or zero when the last check passed. An
    /// unsupported count is therefore reported once, not every frame, until a supported count
    /// resets it.
    /// </summary>
    private uint _rejectedSamples;
    private ImmutableArray<NativeModel3DMaterialOverride> _materials =
        ImmutableArray<NativeModel3DMaterialOverride>.Empty;
    private ImmutableArray<NativeModel3DMaterialOverride> _attemptedMaterials =
        ImmutableArray<NativeModel3DMaterialOverride>.Empty;
    private NativeModel3DRenderSettings _renderSettings = NativeModel3DRenderSettings.Default;
    private NativeModel3DRenderSettings _attemptedRenderSettings = NativeModel3DRenderSettings.Default;
    private int _retirementStarted;
    private int _textureQuality;
    /// <summary>
    /// Starts at -1, which matches no valid quality, so the first PrepareTextureQuality call starts
    /// a job. After an attempt it holds the quality tried, whether it worked or not, which stops a
    /// failing quality from restarting on every call.
    /// </summary>
    private int _attemptedTextureQuality = -1;
    private NativeModel3DTexturePreparation? _textureJob;
    private Task<string?>? _textureTask;
    private bool _textureJobCancelled;
    private bool _textureUploading;
    private bool _texturesReady;
    private int _uploadQuality;

    internal bool HasTextureWork => _textureJob is not null || _textureUploading;

    internal NativeModel3DModel(NativeModel3DRenderService service, string library, string path)
    {
        Service = service; Provider = new NativeModel3DFrameProvider(this);
        Provider.SetCaptureRoute(new CaptureRouteSnapshot(
            CaptureRouteBackend.NativeModel3D, CaptureRouteStatus.Evaluating,
            CaptureTransferKind.CpuVisible, CaptureDeviceRelationship.NotPublished,
            CaptureFallbackReason.None, ResourceId: null, Message: null, Revision: 1));
        Import = Task.Run(() => service.ImportAsync(() => ImportAsync(library, path), _cancellation.Token));
    }
    internal NativeModel3DRenderService Service { get; }
    internal NativeModel3DFrameProvider Provider { get; }
    internal Task<NativeModel3DAsset> Import { get; }
    internal Task Retirement => _retirement.Task;
    internal bool RetirementStarted => Volatile.Read(ref _retirementStarted) != 0;
    internal Exception? Failure => Volatile.Read(ref _failure);
    internal event Action<Exception>? FailureChanged;
    internal event Action<NativeModel3DTextureInfo?, string?>? TextureInfoChanged;
    internal ulong ModelId { get; set; }
    internal long LastVersion { get; set; }
    internal NativeModel3DCpuReadback? CpuReadback { get; set; }

    internal void UpdateTextureQuality(int quality)
    {
        // Only these quality values are accepted. Anything else throws before the lock is taken.
        if (quality is not (0 or 1 or 512 or 1024 or 2048 or 4096))
            throw new ArgumentOutOfRangeException(nameof(quality));
        using (_camera.EnterScope()) _textureQuality = quality;
    }

    /// <summary>
    /// Moves texture work forward one step per call and returns whether a complete texture set is
    /// ready. A completed preparation job is collected, then an upload in flight is polled, then a
    /// new job may start. While work is pending it returns the earlier ready state, so frames keep
    /// the older textures.
    /// </summary>
    internal bool PrepareTextureQuality(NativeModel3DHost host, NativeModel3DAsset asset,
        bool allowStart = true)
    {
        int quality; lock (_camera) quality = _textureQuality;
        var job = _textureJob;
        if (job is not null)
        {
            // A job for an outdated quality is cancelled only once. Its task is still awaited
            // below and its result is thrown away.
            if (job.Quality != quality && !_textureJobCancelled)
            {
                job.Cancel(); _textureJobCancelled = true;
            }
            if (_textureTask is not { IsCompleted: true })
                return _texturesReady;
            try
            {
                // GetResult rethrows an exception from the job. The finally block still clears the
                // job fields, so the next call can start again.
                var error = _textureTask.GetAwaiter().GetResult();
                if (!_textureJobCancelled)
                {
                    if (error is null && host.TryBeginTextures(job, out var id, out error))
                    {
                        // ModelId zero means no host model exists yet. The first successful
                        // TryBeginTextures assigns the id, and the asset is closed only on that
                        // first change.
                        bool first = ModelId == 0; ModelId = id; _textureUploading = true;
                        _uploadQuality = job.Quality;
                        if (first) asset.CloseChecked();
                    }
                    else
                    {
                        // Records the quality that failed, so the attempted-quality check further
                        // down does not start it again.
                        _attemptedTextureQuality = job.Quality;
                        PublishTextureInfo(_texturesReady ? host.GetTextureInfo(ModelId) : null, error);
                    }
                }
            }
            finally
            {
                _textureJob = null; _textureTask = null; _textureJobCancelled = false; job.CloseChecked();
            }
        }
        if (_textureUploading)
        {
            // The quality changed during the upload. The upload is cancelled and readiness is read
            // again. Resetting the attempted quality to -1 lets this same call start a job for the
            // new quality.
            if (_uploadQuality != quality)
            {
                host.CancelTextures(ModelId); _textureUploading = false;
                _texturesReady = host.GetTextureState(ModelId).Ready;
                _attemptedTextureQuality = -1;
            }
            else
            {
                var state = host.GetTextureState(ModelId);
                if (state.InProgress) return _texturesReady;
                _textureUploading = false; _attemptedTextureQuality = _uploadQuality;
                // The capture route moves to the accelerated copy only when textures first become
                // ready. Later texture sets do not publish it again.
                bool firstCompleteSet = !_texturesReady && state.Ready;
                _texturesReady = state.Ready;
                PublishTextureInfo(
                    _texturesReady ? host.GetTextureInfo(ModelId) : null, state.Error);
                if (firstCompleteSet)
                    Provider.SetCaptureRoute(new CaptureRouteSnapshot(
                        CaptureRouteBackend.NativeModel3D, CaptureRouteStatus.AcceleratedCpuVisibleCopy,
                        CaptureTransferKind.CpuVisible,
                        CaptureDeviceRelationship.SharedAdapterSeparateDevice,
                        CaptureFallbackReason.None, ResourceId: null, Message: null, Revision: 2));
            }
        }
        // With allowStart false, the caller advances existing work without starting a new job.
        if (_attemptedTextureQuality == quality || !allowStart)
            return _texturesReady;
        if (host.TryPrepareTextures(
                ModelId, ModelId == 0 ? asset : null, quality, out var worker, out var immediateError))
        {
            _textureJob = worker;
            // If the task cannot be started, the worker is closed and cleared so no half-started
            // job stays behind.
            try { _textureTask = Task.Run(worker.Run); }
            catch { _textureJob = null; worker.CloseChecked(); throw; }
        }
        else if (immediateError is not null)
        {
            // If TryPrepareTextures returns false with no error, nothing is recorded, so a later
            // call tries again.
            _attemptedTextureQuality = quality;
            PublishTextureInfo(_texturesReady ? host.GetTextureInfo(ModelId) : null, immediateError);
        }
        return _texturesReady;
    }

    /// <summary>
    /// Cancels without waiting. If the job's task is still running, the job stays stored and
    /// flagged as cancelled, so a later call to this method or PrepareTextureQuality collects it.
    /// An upload is cancelled at once.
    /// </summary>
    internal void CancelFailedTextureWork(NativeModel3DHost host)
    {
        var job = _textureJob;
        if (job is not null)
        {
            if (!_textureJobCancelled) { job.Cancel(); _textureJobCancelled = true; }
            if (_textureTask is { IsCompleted: true })
            {
                try { _textureTask.GetAwaiter().GetResult(); }
                finally { _textureJob = null; _textureTask = null; job.CloseChecked(); }
            }
        }
        if (_textureUploading) { _textureUploading = false; host.CancelTextures(ModelId); }
    }

    internal async Task DrainTexturePreparationAsync()
    {
        NativeModel3DTexturePreparation? job; Task<string?>? task;
        // Job and task are read and cancelled inside the shared graphics admission. The await
        // happens outside it, and the cleanup enters it again.
        using (NativeModel3DGraphicsAdmission.Shared.Enter())
        {
            job = _textureJob; task = _textureTask; job?.Cancel();
        }
        if (job is null) return;
        // A preparation error is reported only if Dispose has not cancelled the model.
        try { var error = await task!.ConfigureAwait(false); if (error is not null && !_cancellation.IsCancellationRequested) NativeModel3DRenderService.ReportFailure(nameof(NativeModel3DModel), new InvalidOperationException(error)); }
        finally
        {
            using var graphics = NativeModel3DGraphicsAdmission.Shared.Enter();
            _textureJob = null; _textureTask = null; job.CloseChecked();
        }
    }

    private void PublishTextureInfo(NativeModel3DTextureInfo? info, string? rejection)
    {
        if (rejection is not null)
            NativeModel3DRenderService.ReportFailure(nameof(NativeModel3DModel),
                new InvalidOperationException(rejection));
        // Each handler runs separately, so one that throws is reported and the rest still receive
        // the texture info.
        var changed = Volatile.Read(ref TextureInfoChanged);
        if (changed is not null) foreach (Action<NativeModel3DTextureInfo?, string?> handler in changed.GetInvocationList())
            try { handler(info, rejection);
            } catch (Exception error) { NativeModel3DRenderService.ReportFailure(nameof(NativeModel3DModel), error); }
    }

    internal void UpdateCamera(float yaw, float pitch, float zoom, int samples = 1)
    {
        if (!float.IsFinite(yaw) || !float.IsFinite(pitch) || !float.IsFinite(zoom) || zoom < 0.1f ||
            zoom > 100) throw new ArgumentOutOfRangeException(nameof(zoom));
        if (samples is not (1 or 2 or 4)) throw new ArgumentOutOfRangeException(nameof(samples));
        using (_camera.EnterScope())
        { _yaw = yaw; _pitch = pitch; _zoom = zoom; _samples = (uint)samples; }
    }
    internal void CopyCamera(ref NativeModel3DRequest request)
    {
        using (_camera.EnterScope()) { request.Yaw=_yaw; request.Pitch=_pitch; request.Zoom=_zoom; request.Samples=_samples; }
    }
    /// <summary>
    /// supported is a bit mask tested against the sample count. For example, samples 4 with
    /// supported 5 gives 4 &amp; 5 = 4 and is accepted, while samples 2 gives 2 &amp; 5 = 0 and is
    /// rejected.
    /// </summary>
    internal bool AdmitSamples(uint samples, uint supported)
    {
        if (samples is (1 or 2 or 4) && (samples & supported) != 0)
        {
            _rejectedSamples = 0;
            return true;
        }
        if (_rejectedSamples != samples)
        {
            _rejectedSamples = samples;
            ReportError(new NotSupportedException(
                $"MSAA {samples}× is not supported by this GPU. Select another antialiasing mode."));
        }
        return false;
    }
    internal void UpdateMaterialOverrides(ImmutableArray<NativeModel3DMaterialOverride> materials)
    { using (_camera.EnterScope()) _materials = materials; }
    internal void ApplyMaterialOverrides(NativeModel3DHost host)
    {
        ImmutableArray<NativeModel3DMaterialOverride> materials;
        using (_camera.EnterScope()) materials = _materials;
        // ImmutableArray equality compares the underlying array reference, so a new array with the
        // same contents is sent again. The attempted value is stored even on failure, so a
        // rejected set is not retried every frame.
        if (materials == _attemptedMaterials) return;
        bool applied = host.TrySetMaterialOverrides(ModelId, materials, out var error);
        _attemptedMaterials = materials;
        if (!applied) ReportError(new InvalidOperationException(error));
    }
    internal void UpdateRenderSettings(NativeModel3DRenderSettings settings)
    {
        settings.Validate();
        using (_camera.EnterScope()) _renderSettings = settings;
    }
    internal void ApplyRenderSettings(NativeModel3DHost host)
    {
        NativeModel3DRenderSettings settings;
        using (_camera.EnterScope()) settings = _renderSettings;
        // Settings that were tried once, whether accepted or not, are not sent to the host again
        // until they change.
        if (_attemptedRenderSettings == settings) return;
        bool applied = host.TrySetRenderSettings(ModelId, settings, out var error);
        _attemptedRenderSettings = settings;
        if (!applied) ReportError(new InvalidOperationException(error));
    }

    internal void Fail(Exception error, bool updateRoute = true)
    {
        // Only the first failure is kept. Later calls return without changing the route or
        // reporting anything.
        if (Interlocked.CompareExchange(ref _failure, error, null) is not null) return;
        if (updateRoute)
            Provider.SetCaptureRoute(new CaptureRouteSnapshot(
                CaptureRouteBackend.NativeModel3D, CaptureRouteStatus.Failed,
                CaptureTransferKind.CpuVisible, CaptureDeviceRelationship.NotPublished,
                CaptureFallbackReason.DeviceRemoved, ResourceId: null, error.Message, Revision: 3));
        ReportError(error);
    }

    /// <summary>
    /// Also used for recoverable errors, such as an unsupported sample count or rejected materials,
    /// which are reported without setting Failure.
    /// </summary>
    private void ReportError(Exception error)
    {
        NativeModel3DRenderService.ReportFailure(nameof(NativeModel3DModel), error);
        var handlers = FailureChanged;
        if (handlers is not null) foreach (Action<Exception> handler in handlers.GetInvocationList())
            try { handler(error); }
            catch (Exception callbackError)
            { NativeModel3DRenderService.ReportFailure(nameof(NativeModel3DModel), callbackError); }
    }
    public void Dispose()
    {
        // The exchange makes Dispose run only once: the first call cancels the import and starts
        // retirement, and later calls do nothing.
        if (Interlocked.Exchange(ref _retirementStarted, 1) == 0)
        {
            _cancellation.Cancel(); _ = Task.Run(RetireAsync);
        }
    }

    private async Task RetireAsync()
    {
        try { await Service.RetireAsync(this).ConfigureAwait(false);
            _retirement.TrySetResult(); }
        catch (Exception error)
        { _retirement.TrySetException(error);
            NativeModel3DRenderService.ReportFailure(
                nameof(NativeModel3DModel), error); }
        finally { _cancellation.Dispose(); }
    }

    private async Task<NativeModel3DAsset> ImportAsync(string library, string path)
    {
        var token = _cancellation.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            // .vlmodel3d bundles are read through an asynchronous sequential stream. Any other
            // path goes to the synchronous Prepare.
            if (path.EndsWith(".vlmodel3d", StringComparison.OrdinalIgnoreCase))
            {
                await using var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                return await NativeModel3DAsset.PrepareBundleAsync(library, stream, token)
                    .ConfigureAwait(false);
            }
            var asset = NativeModel3DAsset.Prepare(library, path);
            // Prepare takes no token, so cancellation is checked afterwards and the prepared asset
            // is closed if Dispose happened meanwhile.
            if (!token.IsCancellationRequested) return asset;
            asset.CloseChecked(); token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Native Model3D import cancellation was lost.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            Fail(error, updateRoute: true);
            throw;
        }
    }
}
