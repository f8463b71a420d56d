/*
 * Publishes frames to a Media Foundation virtual camera through file-backed shared memory.
 * StartAsync takes an exclusive writer lock file and creates the control, frame-metadata and pixel
 * writers. It then checks that the service account can read them, marks the control Ready, opens
 * the frame-ready event and starts the host under a 10-second limit. CPU frames enter through
 * WritePixels and GPU frames through PublishGpuFrame, whose copy callback must call
 * CommitGpuMetadata. Both paths bump the shared frame counter, publish the counter and timestamp
 * on the control, and signal the event. _running gates the entry points, and Cleanup keeps the
 * writer lock until every other owner is released.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.VCamSource.Protocol;

namespace CallaVia.Studio.Engine.Windows.VCam;

public sealed class WindowsMfVirtualCameraBackend : IVirtualCameraBackend
{
    private readonly IMfVirtualCameraHost _host;
    private readonly string _controlFilePath;
    private readonly string _pixelsFilePath;
    private readonly string _eventName;
    private readonly string _writerLockFilePath;
    private readonly string _metadataFilePath;
    /// <summary>
    /// A method group converted to a delegate allocates a new instance. Caching it once lets each
    /// PublishGpuFrame pass the same instance.
    /// </summary>
    private readonly Action _commitGpuMetadata;
    private VCamSharedControl? _control;
    private VCamSharedPixels? _pixels;
    private VCamFrameSync? _sync;
    private VCamConfig? _config;
    private FileStream? _writerLock;
    private ulong _frameCounter;
    /// <summary>
    /// Holds 0 or 1 and changes only through Interlocked operations, so exactly one StartAsync or
    /// stop path wins each transition.
    /// </summary>
    private int _running;
    private VCamSharedFrameMetadata? _frameMetadata;
    /// <summary>
    /// These pending fields are valid only inside PublishGpuFrame. They carry its arguments to
    /// CommitGpuMetadata, and its finally block resets them.
    /// </summary>
    private Nv12FrameMetadata _pendingGpuSourceMetadata;
    private long _pendingGpuPresentationTimestampNs;
    private int _gpuPublicationInProgress;
    private bool _gpuMetadataCommitted;
    /// <summary>
    /// Counts logged GPU rejections. Logging stops once the count reaches 64.
    /// </summary>
    private int _gpuPublicationDiagnosticCount;

    public bool IsRunning => Volatile.Read(ref _running) == 1;
    public event Action<Exception>? ErrorOccurred;

    /// <summary>
    /// Passes a null lock path, which the main constructor replaces with the protocol's writer lock
    /// path.
    /// </summary>
    public WindowsMfVirtualCameraBackend(IMfVirtualCameraHost host)
        : this(host,
               VCamProtocol.ControlFilePath,
               VCamProtocol.PixelsFilePath,
               "Global\\CallaViaVCam_FrameReady",
               writerLockFilePath: null,
               metadataFilePath: VCamProtocol.MetadataFilePath)
    {
    }

    public WindowsMfVirtualCameraBackend(
        IMfVirtualCameraHost host,
        string controlFilePath,
        string pixelsFilePath,
        string eventName,
        string? writerLockFilePath = null,
        string? metadataFilePath = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _controlFilePath = controlFilePath ?? throw new ArgumentNullException(nameof(controlFilePath));
        _pixelsFilePath = pixelsFilePath ?? throw new ArgumentNullException(nameof(pixelsFilePath));
        _eventName = eventName ?? throw new ArgumentNullException(nameof(eventName));
        _writerLockFilePath = writerLockFilePath ?? VCamProtocol.WriterLockFilePath;
        // Path.ChangeExtension replaces only the last extension. For example, a pixels path of
        // C:\v\px.bin gives C:\v\px.frames.bin.
        _metadataFilePath = metadataFilePath ?? Path.ChangeExtension(pixelsFilePath, ".frames.bin");
        _commitGpuMetadata = CommitGpuMetadata;
    }

    public async Task StartAsync(VCamConfig config)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
            throw new PlatformNotSupportedException(
                "MFCreateVirtualCamera требует Windows 11 (build ≥ 22621).");

        // A missing registration is reported through ErrorOccurred rather than thrown. The method
        // returns normally with _running still 0, so IsRunning stays false.
        if (!_host.IsAvailable)
        {
            var noCom = new InvalidOperationException(
                "Виртуальная камера не зарегистрирована (COM DLL не найден в HKLM). " +
                "Запустите setup\\windows\\vcam-install.cmd от имени администратора.");
            ErrorOccurred?.Invoke(noCom);
            return;
        }

        // Owners left behind by a failed cleanup must be released before a restart.
        if (_writerLock is not null || _frameMetadata is not null || _pixels is not null || _control is not null || _sync is not null)
        {
            throw new InvalidOperationException(
                "The previous VCam session must finish cleanup before restarting.");
        }

        // When several StartAsync calls race, only the one that moves _running from 0 to 1
        // proceeds.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("VCam backend уже запущен");

        try
        {
            try
            {
                var lockDir = Path.GetDirectoryName(_writerLockFilePath);
                if (!string.IsNullOrEmpty(lockDir)) Directory.CreateDirectory(lockDir);
                // FileShare.None makes any other open of the same file, from another process or
                // another backend, fail with IOException. That failure becomes the already-running
                // error. Other exception types reach the rollback below unchanged.
                _writerLock = new FileStream(
                    _writerLockFilePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                throw new InvalidOperationException(
                    "Виртуальная камера уже запущена другим процессом CallaVia. " +
                    "Остановите её там или закройте второй экземпляр приложения.");
            }

            _config = config;
            _frameCounter = 0;

            _control = VCamSharedControl.CreateWriter(_controlFilePath);
            _control.WriteSessionConfig(
                (uint)config.Width,
                (uint)config.Height,
                (uint)config.Fps,
                VCamProtocolFormat.Bgra,
                VCamProtocolHandleKind.None);
            if (config.GpuSharedHandle != IntPtr.Zero)
            {
                // The 64-bit LUID is split into a low and a high half. The low 32 bits go through
                // a uint cast, and the high 32 bits are shifted down and cast to int. For example,
                // 0x0000000100002A3F gives a low part of 0x2A3F and a high part of 1.
                var gpuLuid = (uint)config.GpuAdapterLuid;
                var gpuLuidHigh = unchecked((int)(config.GpuAdapterLuid >> 32));
                _control.WriteGpuPublication(
                    config.GpuSharedHandle,
                    gpuLuid,
                    gpuLuidHigh);
            }
            // A new Guid marks this session's metadata. It is published on the control only after
            // the read check below succeeds.
            _frameMetadata = VCamSharedFrameMetadata.CreateWriter(
                config.Width,
                config.Height,
                Guid.NewGuid(),
                _metadataFilePath);
            _pixels = VCamSharedPixels.CreateWriter(config.Width, config.Height, _pixelsFilePath);

            // Unreadable metadata throws and triggers rollback. Unreadable control or pixel files
            // are only reported, and startup continues.
            if (!FileAclHelper.VerifyServiceCanRead(_metadataFilePath))
                throw new InvalidOperationException(
                    "VCam: LocalService cannot read the paired frame metadata.");
            _control.WriteFrameMetadataPublication(_frameMetadata.SessionId);
            if (!FileAclHelper.VerifyServiceCanRead(_controlFilePath) ||
                !FileAclHelper.VerifyServiceCanRead(_pixelsFilePath))
            {
                var accessFailed = new InvalidOperationException(
                    $"VCam: LocalService не получил доступ на чтение shared-памяти " +
                    $"({_pixelsFilePath}). Frame Server не сможет читать кадры → " +
                    $"камера будет чёрной. Проверьте права на %ProgramData%\\CallaVia\\vcam\\ " +
                    $"или переустановите vcam как admin.");
                ErrorOccurred?.Invoke(accessFailed);
                // Still proceed to ready state.
            }

            // Ready is written before the event exists and before the host starts.
            _control.WriteState(VCamProtocolState.Ready);
            _sync = VCamFrameSync.Create(_eventName);

            // MF start runs on a thread-pool thread and is bounded by a 10s timeout.
            var startup = Task.Run(
                () => _host.Start(config.DisplayName));
            try
            {
                await startup.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException(
                    "MFCreateVirtualCamera timeout (10s). Frame Server не смог " +
                    "загрузить COM DLL. Проверьте что regsvr32 прошёл успешно и DLL " +
                    "доступен для чтения service account'у (LocalService/SYSTEM) в " +
                    "%ProgramData%\\CallaVia\\vcam\\.");
            }
        }
        catch (Exception ex)
        {
            // _running is reset first so publish calls start returning false. Then the host is
            // stopped and Cleanup runs. If either step throws, an AggregateException carries the
            // original error first. Otherwise throw; rethrows the original with its stack trace.
            Interlocked.Exchange(ref _running, 0);
            var cleanupFailures = new List<Exception>(1) { ex };
            try { _host.Stop(); }
            catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx); }
            try { Cleanup(); }
            catch (Exception cleanupEx) { cleanupFailures.Add(cleanupEx); }
            if (cleanupFailures.Count > 1) throw new AggregateException("VCam startup and rollback failed.", cleanupFailures);
            throw;
        }
    }

    public void WritePixels(IntPtr yPtr, int yStride, IntPtr uvPtr, int uvStride, long ptsNs)
        => WritePixels(yPtr, yStride, uvPtr, uvStride, ptsNs, default);

    public unsafe bool WritePixels(
        IntPtr yPtr,
        int yStride,
        IntPtr uvPtr,
        int uvStride,
        long ptsNs,
        Nv12FrameMetadata sourceMetadata)
    {
        if (Volatile.Read(ref _running) != 1)
            return false;

        // The fields are copied to locals so that a concurrent Cleanup nulling them cannot change
        // what this call uses halfway through.
        var control = _control;
        var pixels = _pixels;
        var sync = _sync;
        if (control is null || pixels is null || sync is null)
            return false;

        try
        {
            // The counter is reset to 0 at start, so the first frame of a session is 1.
            var counter = Interlocked.Increment(ref _frameCounter);

            // Для первых кадров делаем мини-чек dereference'а входных указателей.
            if (counter <= 3 && yPtr != IntPtr.Zero)
            {
                _ = *(byte*)yPtr;
                if (uvPtr != IntPtr.Zero) _ = *(byte*)uvPtr;
            }

            var metadataWriter = _frameMetadata
                ?? throw new InvalidOperationException("The paired VCam frame metadata owner is unavailable.");
            // The CPU path always uses transport generation 1, and the flip setting defaults to
            // false when no config is set.
            pixels.WriteFrame(
                yPtr,
                yStride,
                uvPtr,
                uvStride,
                metadataWriter,
                CreateFrameMetadata(
                    counter,
                    ptsNs,
                    sourceMetadata,
                    1),
                _config?.FlipHorizontal ?? false,
                ptsNs);
            // The counter is published only after the pixels and metadata are written, and the
            // event is signalled last, so a woken reader finds a complete frame.
            control.PublishFrame(counter, ptsNs);
            sync.Signal();
            return true;
        }
        catch (Exception ex)
        {
            // Errors are reported and mapped to false. The counter has already advanced, so the
            // next frame skips this counter value.
            ErrorOccurred?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Reads the GPU capability from the shared control. Returns None when the backend
    /// is not running or the record cannot be read.
    /// </summary>
    public VCamGpuCapability ReadGpuCapability()
    {
        if (Volatile.Read(ref _running) != 1)
            return VCamGpuCapability.None;
        var control = _control;
        if (control is null)
            return VCamGpuCapability.None;
        try
        {
            return control.ReadGpuCapability();
        }
        catch
        {
            return VCamGpuCapability.None;
        }
    }

    public async Task StopAsync()
    {
        // A call that loses the 1-to-0 transition still runs Cleanup, so repeated or racing stops
        // release any owners that remain.
        if (Interlocked.CompareExchange(ref _running, 0, 1) != 1)
        {
            // Уже не запущен (или кто-то параллельно) — но shared handles в Cleanup()
            // гарантированно зарелизятся, чтобы не было лишнего хэндл-leak при
            // многократных StopAsync в одной сессии.
            Cleanup();
            return;
        }

        // Set error state first, before the host stops MF.
        try
        {
            // Error is written before the host stops, so readers see the session leave Ready
            // first. Failures here are ignored.
            _control?.WriteState(VCamProtocolState.Error);
        }
        catch (Exception)
        {
        }

        try
        {
            // The host Stop runs on the thread pool, and its exceptions are swallowed, so Cleanup
            // is always reached.
            await Task.Run(() => _host.Stop()).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        Cleanup();
    }

    private void Cleanup()
    {
        // Each owner is disposed in its own guard and set to null only when Dispose returns. An
        // owner that throws stays referenced, so a retry can dispose it again and StartAsync
        // refuses to restart.
        var cleanupFailures = new List<Exception>(6);
        try { _sync?.Dispose(); _sync = null; }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { DisposeFrameMetadata(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { _pixels?.Dispose(); _pixels = null; }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { _control?.Dispose(); _control = null; }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        // The writer floor must not be released while any producer owner remains live. Releasing
        // here would create a second-publisher window beginning at the first failed resource and
        // ending only when a later cleanup retry eventually reaches this point.
        if (cleanupFailures.Count == 0)
        {
            try { _writerLock?.Dispose(); _writerLock = null; }
            catch (Exception ex) { cleanupFailures.Add(ex); }
        }
        if (cleanupFailures.Count != 0)
            throw new AggregateException("VCam cleanup failed; unreleased owners remain available for retry.", cleanupFailures);
        // These reset only after a full release, so the next session's first frame counts from 1.
        _config = null;
        _frameCounter = 0;
    }

    public void Dispose()
    {
        // Mirrors StopAsync synchronously. If Cleanup throws, _host.Dispose is not reached.
        if (Interlocked.CompareExchange(ref _running, 0, 1) == 1)
        {
            try { _control?.WriteState(VCamProtocolState.Error); }
            catch (Exception) { }
            try { _host.Stop(); }
            catch (Exception) { }
        }
        Cleanup();
        _host.Dispose();
    }

    public bool PublishGpuFrame(long ptsNs, VCamGpuCopyCallback copy, Nv12FrameMetadata sourceMetadata = default)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // A stopped backend or missing owner gives a logged false, but an overlapping call throws.
        if (Volatile.Read(ref _running) != 1)
        {
            RecordGpuPublicationRejection("BackendNotRunning", ptsNs, sourceMetadata);
            return false;
        }

        if (_control is null || _sync is null || _frameMetadata is null)
        {
            RecordGpuPublicationRejection("TransportOwnersUnavailable", ptsNs, sourceMetadata);
            return false;
        }

        if (Interlocked.CompareExchange(ref _gpuPublicationInProgress, 1, 0) != 0)
            throw new InvalidOperationException(
                "VCam GPU publications must not overlap or reenter.");

        // These are stored before the copy runs, because CommitGpuMetadata reads them from inside
        // the callback.
        _pendingGpuSourceMetadata = sourceMetadata;
        _pendingGpuPresentationTimestampNs = ptsNs;
        _gpuMetadataCommitted = false;
        try
        {
            var completed = copy(_commitGpuMetadata);
            // The callback's result must match the commit. True with a commit publishes, and false
            // with no commit is a logged rejection. A copy that commits and then returns false
            // throws, and so does one that returns true without committing.
            if (completed != _gpuMetadataCommitted)
                throw new InvalidOperationException(
                    "VCam GPU pixels and metadata were not committed together.");
            if (completed)
            {
                // The event is signalled only after CommitGpuMetadata has written the metadata and
                // published the counter on the control.
                _sync.Signal();
            }
            else
            {
                RecordGpuPublicationRejection("CopyReturnedFalse", ptsNs, sourceMetadata);
            }
            return completed;
        }
        finally
        {
            _pendingGpuSourceMetadata = default;
            _pendingGpuPresentationTimestampNs = 0;
            _gpuMetadataCommitted = false;
            // Cleared last, after the pending values are reset, so the next publication starts
            // from default values.
            Volatile.Write(ref _gpuPublicationInProgress, 0);
        }
    }

    private void RecordGpuPublicationRejection(string boundary, long ptsNs, Nv12FrameMetadata sourceMetadata)
    {
        var ordinal = Volatile.Read(ref _gpuPublicationDiagnosticCount);
        // Each successful compare-exchange claims one ordinal and writes one log line. For
        // example, if two threads both read 5, one stores 6 and logs sequence 6, and the other
        // sees 6, retries and logs 7. At 64 the loop exits without logging.
        while (ordinal < 64)
        {
            var observed = Interlocked.CompareExchange(
                ref _gpuPublicationDiagnosticCount,
                ordinal + 1,
                ordinal);
            if (observed != ordinal)
            {
                ordinal = observed;
                continue;
            }

            var sequence = ordinal + 1;
            DiagnosticsLogger.Warn(
                nameof(WindowsMfVirtualCameraBackend),
                $"VCamBackendPublicationRejected sequence={sequence} limit=64 utc={DateTime.UtcNow:O} " +
                $"boundary={boundary} ptsNs={ptsNs} " +
                $"generation={sourceMetadata.Generation} session={_frameMetadata?.SessionId.ToString() ?? "unobserved"}");
            return;
        }
    }

    private void CommitGpuMetadata()
    {
        // The commit is accepted only while a publication is in progress and has not yet
        // committed, so a second call or a call outside the callback throws.
        if (Volatile.Read(ref _gpuPublicationInProgress) != 1 || _gpuMetadataCommitted)
            throw new InvalidOperationException(
                "VCam GPU metadata must commit exactly once inside its copy callback.");

        var control = _control ?? throw new InvalidOperationException("The VCam control owner is unavailable.");
        var metadataWriter = _frameMetadata ?? throw new InvalidOperationException("The VCam metadata owner is unavailable.");
        var transportGeneration = control.ReadGpuPublicationGeneration();
        // A zero generation throws before the counter is incremented, so no frame number is
        // consumed.
        if (transportGeneration == 0)
            throw new InvalidOperationException(
                "No VCam GPU transport generation was published.");

        var counter = Interlocked.Increment(ref _frameCounter);
        var metadata = CreateFrameMetadata(
            counter,
            _pendingGpuPresentationTimestampNs,
            _pendingGpuSourceMetadata,
            transportGeneration);
        // If the commit fails, the transaction is aborted. If the abort also fails, both errors
        // are thrown together.
        var transaction = metadataWriter.BeginWrite(VCamFrameSlot.BgraGpuCopy);
        try
        {
            metadataWriter.CommitWrite(transaction, metadata);
        }
        catch (Exception ex)
        {
            try { metadataWriter.AbortWrite(transaction); }
            catch (Exception abortEx) { throw new AggregateException(ex, abortEx); }
            throw;
        }
        // The control sees the frame only after its metadata is committed. The flag is set last,
        // so any throw above leaves it false and PublishGpuFrame reports the mismatch.
        control.PublishFrame(counter, _pendingGpuPresentationTimestampNs);
        _gpuMetadataCommitted = true;
    }

    private VCamFrameMetadata CreateFrameMetadata(
        ulong counter,
        long presentationTimestampNs,
        Nv12FrameMetadata sourceMetadata,
        ulong transportGeneration)
    {
        var writer = _frameMetadata
            ?? throw new InvalidOperationException("The VCam metadata owner is unavailable.");
        // The program span is copied only when the source supplied one; otherwise it stays null.
        VCamProgramFrameSpan? program = sourceMetadata.ProgramSpan is { } span
            ? new VCamProgramFrameSpan(
                span.EpochTimestampNs,
                span.RateNumerator,
                span.RateDenominator,
                span.FirstSlot,
                span.SlotCount)
            : null;
        return new VCamFrameMetadata(
            writer.SessionId,
            counter,
            sourceMetadata.Generation,
            sourceMetadata.Generation == 0 ? presentationTimestampNs : sourceMetadata.TimestampNs,
            transportGeneration,
            program);
    }

    private void DisposeFrameMetadata()
    {
        // The field is cleared only after Dispose returns, so a throwing Dispose leaves the owner
        // in place for a retry.
        _frameMetadata?.Dispose();
        _frameMetadata = null;
    }
}
