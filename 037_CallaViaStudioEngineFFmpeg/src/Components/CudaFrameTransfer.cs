/*
 * Copies an NV12 CPU frame into a CUDA frame drawn from an FFmpeg hardware frame pool by calling
 * the CUDA driver directly. ValidateAvailability loads the driver library once under a lock and
 * probes every entry point used, and Copy refuses to run until that has succeeded. Copy validates
 * both frames against the pool and clones them so their buffers stay referenced. It then pushes
 * the pool's CUDA context, issues one 2D copy per plane, synchronizes, pops the context and
 * confirms the caller's previous context is current again. Failures from every stage are collected
 * and rethrown together, and when completion or restoration is uncertain the clones go to a
 * quarantine instead of being freed.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using NativeFrame = FFmpeg.AutoGen.AVFrame;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>Checked NV12 CPU-to-CUDA copy through CUDA's documented driver ABI.</summary>
internal static class CudaFrameTransfer
{
    /// <summary>
    /// The same library name serves both the DllImport bindings and the explicit load in
    /// ValidateAvailability.
    /// </summary>
    private const string DriverLibrary = "libcuda.so.1";
    /// <summary>
    /// These are written into the descriptor's source and destination memory-type fields by
    /// DescribePlane.
    /// </summary>
    private const int HostMemoryType = 1;
    private const int DeviceMemoryType = 2;
    private static readonly Lock s_availabilityGate = new();
    /// <summary>
    /// Nonzero only after the loaded handle has passed every export check. Copy reads it to require
    /// that validation happened first.
    /// </summary>
    private static nint s_driver;

    [DllImport(DriverLibrary, EntryPoint = "cuCtxGetCurrent", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int GetCurrent(out nint context);

    [DllImport(DriverLibrary, EntryPoint = "cuCtxGetDevice", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int GetDevice(out int device);

    [DllImport(DriverLibrary, EntryPoint = "cuCtxPushCurrent_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int PushCurrent(nint context);

    [DllImport(DriverLibrary, EntryPoint = "cuCtxPopCurrent_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int PopCurrent(out nint context);

    [DllImport(DriverLibrary, EntryPoint = "cuMemcpy2D_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int Copy2D(in CudaMemoryCopy2D copy);

    [DllImport(DriverLibrary, EntryPoint = "cuStreamSynchronize", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int SynchronizeStream(nint stream);

    /// <summary>
    /// The explicit layout reads the leading context and stream pointers of FFmpeg's CUDA device
    /// context through its hwctx pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct CudaDeviceContext
    {
        [FieldOffset(0)] internal nint Context;
        [FieldOffset(8)] internal nint Stream;
    }

    /// <summary>
    /// A fixed 128-byte layout on 64-bit for the driver's 2D copy descriptor. Every field not
    /// listed here stays zero in each instance.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    internal struct CudaMemoryCopy2D
    {
        [FieldOffset(16)] internal int SourceMemoryType;
        [FieldOffset(24)] internal nint SourceHost;
        [FieldOffset(48)] internal nuint SourcePitch;
        [FieldOffset(72)] internal int DestinationMemoryType;
        [FieldOffset(88)] internal ulong DestinationDevice;
        [FieldOffset(104)] internal nuint DestinationPitch;
        [FieldOffset(112)] internal nuint WidthInBytes;
        [FieldOffset(120)] internal nuint Height;
    }

    internal static void ValidateAvailability()
    {
        ValidatePlatform();
        using (s_availabilityGate.EnterScope())
        {
            // The lock serializes concurrent callers, and a handle that already passed validation
            // returns early, so the library is loaded at most once on success.
            if (s_driver != 0)
            {
                return;
            }
            nint library = NativeLibrary.Load(DriverLibrary);
            try
            {
                // Probing each export makes a missing symbol fail here, during initialization,
                // rather than at the first upload.
                NativeLibrary.GetExport(library, "cuCtxGetCurrent");
                NativeLibrary.GetExport(library, "cuCtxGetDevice");
                NativeLibrary.GetExport(library, "cuCtxPushCurrent_v2");
                NativeLibrary.GetExport(library, "cuCtxPopCurrent_v2");
                NativeLibrary.GetExport(library, "cuMemcpy2D_v2");
                NativeLibrary.GetExport(library, "cuStreamSynchronize");
                // Published with a volatile write so that Copy's lock-free Volatile.Read sees a
                // handle only after all the checks have passed.
                Volatile.Write(ref s_driver, library);
            }
            catch (Exception exception)
            {
                try
                {
                    // Frees the handle so that a failed probe leaves nothing loaded. If freeing
                    // also fails, both exceptions are combined.
                    NativeLibrary.Free(library);
                }
                catch (Exception releaseFailure)
                {
                    throw Combine(exception, releaseFailure);
                }
                throw;
            }
        }
    }

    internal static int GetDeviceOrdinal(nint context)
    {
        ValidateAvailability();
        if (context == 0)
        {
            throw new ArgumentException("A live CUDA context is required.", nameof(context));
        }
        // Records the current context so the code can verify that the push/pop pair restored
        // exactly this one.
        CheckResult(GetCurrent(out nint previous), "cuCtxGetCurrent(before device query)");
        CheckResult(PushCurrent(context), "cuCtxPushCurrent_v2(device query)");
        // Query errors are held instead of thrown so the pop in finally always runs. Any pop or
        // restoration errors are then combined with them.
        Exception? deferred = null;
        int device = -1;
        try
        {
            CheckResult(GetDevice(out device), "cuCtxGetDevice");
            if (device < 0)
            {
                throw new InvalidOperationException("The CUDA context returned an invalid device ordinal.");
            }
        }
        catch (Exception exception)
        {
            deferred = exception;
        }
        finally
        {
            try
            {
                CheckResult(PopCurrent(out nint popped), "cuCtxPopCurrent_v2(device query)");
                // Push and pop must stay balanced on this thread, so popping a different context
                // means the context stack changed during the query.
                if (popped != context)
                {
                    throw new InvalidOperationException(
                        "CUDA device query popped a different context from the one it pushed.");
                }
                CheckResult(GetCurrent(out nint after), "cuCtxGetCurrent(after device query)");
                if (after != previous)
                {
                    throw new InvalidOperationException(
                        "CUDA device query did not restore the caller's exact previous context.");
                }
            }
            catch (Exception exception)
            {
                deferred = Combine(deferred, exception);
            }
        }
        if (deferred != null)
        {
            ExceptionDispatchInfo.Throw(deferred);
        }
        return device;
    }

    internal static unsafe void Copy(AVBufferRef* framesContext, NativeFrame* software, NativeFrame* hardware)
    {
        ValidatePlatform();
        if (Volatile.Read(ref s_driver) == 0)
        {
            throw new InvalidOperationException(
                "CUDA transfer entry points must be validated during encoder initialization.");
        }
        // Validation runs before any clone or push, so invalid input throws without touching the
        // CUDA context stack.
        CudaDeviceContext device = ValidateFrames(framesContext, software, hardware);
        NativeFrame* retainedSoftware = null;
        NativeFrame* retainedHardware = null;
        Exception? deferred = null;
        bool pushed = false;
        nint previousContext = 0;
        try
        {
            // The clones add references to both frames' buffers, so the plane memory stays
            // referenced through the copy and synchronization.
            retainedSoftware = ffmpeg.av_frame_clone(software);
            if (retainedSoftware == null)
            {
                throw new OutOfMemoryException("Cannot retain the CPU frame before CUDA upload.");
            }
            retainedHardware = ffmpeg.av_frame_clone(hardware);
            if (retainedHardware == null)
            {
                throw new OutOfMemoryException("Cannot retain the CUDA frame before upload.");
            }
            CheckResult(GetCurrent(out previousContext), "cuCtxGetCurrent(before upload)");
            CheckResult(PushCurrent(device.Context), "cuCtxPushCurrent_v2(upload)");
            pushed = true;
            try
            {
                // Plane 0 is luma and plane 1 is interleaved chroma; these are the only two planes
                // NV12 has.
                for (uint plane = 0; plane < 2; plane++)
                {
                    CudaMemoryCopy2D copy = DescribePlane(retainedSoftware, retainedHardware, plane);
                    CheckResult(Copy2D(copy), "cuMemcpy2D_v2(upload)");
                }
            }
            catch (Exception exception)
            {
                // A copy failure is deferred so that synchronization still runs for any copy that
                // was already issued.
                deferred = exception;
            }
            try
            {
                // Synchronizes the default stream, and FFmpeg's own stream when one is set, before
                // the clones are released.
                CheckResult(SynchronizeStream(0), "cuStreamSynchronize(default upload stream)");
                if (device.Stream != 0)
                {
                    CheckResult(SynchronizeStream(device.Stream), "cuStreamSynchronize(FFmpeg stream)");
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // If synchronization failed, completion is unknown, so the clones are
                    // quarantined and their pointers nulled instead of being freed.
                    RetainOwners(ref retainedSoftware, ref retainedHardware, exception);
                }
                catch (Exception retentionFailure)
                {
                    deferred = Combine(deferred, retentionFailure);
                }
                deferred = Combine(deferred, exception);
            }
        }
        catch (Exception exception)
        {
            deferred = Combine(deferred, exception);
        }
        finally
        {
            // The pop runs only if the push succeeded, and the code then checks that the exact
            // previous context is current again. A failure here also quarantines the clones.
            if (pushed)
            {
                try
                {
                    CheckResult(PopCurrent(out nint popped), "cuCtxPopCurrent_v2(upload)");
                    if (popped != device.Context)
                    {
                        throw new InvalidOperationException("CUDA upload popped a different context from the one it pushed.");
                    }
                    CheckResult(GetCurrent(out nint after), "cuCtxGetCurrent(after upload)");
                    if (after != previousContext)
                    {
                        throw new InvalidOperationException("CUDA upload did not restore the caller's exact previous context.");
                    }
                }
                catch (Exception exception)
                {
                    try
                    {
                        RetainOwners(ref retainedSoftware, ref retainedHardware, exception);
                    }
                    catch (Exception retentionFailure)
                    {
                        deferred = Combine(deferred, retentionFailure);
                    }
                    deferred = Combine(deferred, exception);
                }
            }
            try
            {
                // av_frame_free ignores a null frame, so clones that were detached into quarantine
                // or never created are skipped.
                ffmpeg.av_frame_free(&retainedSoftware);
            }
            catch (Exception exception)
            {
                deferred = Combine(deferred, exception);
            }
            try
            {
                ffmpeg.av_frame_free(&retainedHardware);
            }
            catch (Exception exception)
            {
                deferred = Combine(deferred, exception);
            }
        }
        // All deferred errors surface here after cleanup, and ExceptionDispatchInfo preserves the
        // original stack trace.
        if (deferred != null)
        {
            ExceptionDispatchInfo.Throw(deferred);
        }
    }

    private static unsafe CudaDeviceContext ValidateFrames(
        AVBufferRef* framesContext, NativeFrame* software, NativeFrame* hardware)
    {
        // The software frame must be plain NV12 with no hardware pool. The hardware frame must be
        // CUDA and belong to the very pool passed in, which is checked by comparing the pool's
        // data pointer.
        if (framesContext == null || framesContext->data == null ||
            framesContext->size < (nuint)sizeof(AVHWFramesContext) ||
            software == null || hardware == null || software == hardware ||
            software->buf[0] == null || hardware->buf[0] == null ||
            software->format != (int)AVPixelFormat.AV_PIX_FMT_NV12 ||
            software->hw_frames_ctx != null ||
            hardware->format != (int)AVPixelFormat.AV_PIX_FMT_CUDA ||
            hardware->hw_frames_ctx == null || (nint)hardware->hw_frames_ctx->data != (nint)framesContext->data)
        {
            throw new ArgumentException("CUDA upload requires owned, distinct NV12/CUDA frames from the exact encoder pool.");
        }
        AVHWFramesContext* frames = (AVHWFramesContext*)framesContext->data;
        // Pool dimensions must be positive and even, because chroma has half the rows; for
        // example, 1920x1080 passes but 1921x1080 fails. Both frames must match the pool exactly,
        // and the device reference must be a live CUDA device.
        if (frames->format != AVPixelFormat.AV_PIX_FMT_CUDA ||
            frames->sw_format != AVPixelFormat.AV_PIX_FMT_NV12 ||
            frames->width <= 0 || frames->height <= 0 ||
            ((frames->width | frames->height) & 1) != 0 ||
            software->width != frames->width || software->height != frames->height ||
            hardware->width != frames->width || hardware->height != frames->height ||
            frames->device_ref == null || frames->device_ref->data == null ||
            frames->device_ref->size < (nuint)sizeof(AVHWDeviceContext) ||
            (nint)frames->device_ctx != (nint)frames->device_ref->data ||
            frames->device_ctx->type != AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA ||
            frames->device_ctx->hwctx == null)
        {
            throw new ArgumentException("CUDA upload requires an exact NV12 geometry and retained CUDA device context.");
        }
        // Copies the context and stream pointers out of the device's hwctx using the
        // CudaDeviceContext layout.
        CudaDeviceContext device = Marshal.PtrToStructure<CudaDeviceContext>((nint)frames->device_ctx->hwctx);
        if (device.Context == 0)
        {
            throw new ArgumentException("The FFmpeg CUDA device has no native context.");
        }
        // Each plane descriptor is built once purely to run its checks, so a bad plane fails
        // before any clone, push or copy.
        for (uint plane = 0; plane < 2; plane++)
        {
            DescribePlane(software, hardware, plane);
        }
        return device;
    }

    internal static unsafe CudaMemoryCopy2D DescribePlane(NativeFrame* software, NativeFrame* hardware, uint plane)
    {
        // Each plane's linesize must be at least the width in bytes, because NV12 chroma rows hold
        // width bytes of interleaved pairs just as luma rows do.
        if (software == null || hardware == null || plane > 1 ||
            software->width <= 0 || software->height <= 0 ||
            ((software->width | software->height) & 1) != 0 ||
            software->width != hardware->width || software->height != hardware->height ||
            software->data[plane] == null || hardware->data[plane] == null ||
            software->linesize[plane] < software->width || hardware->linesize[plane] < software->width)
        {
            throw new ArgumentException("CUDA NV12 copy requires two positive, complete planes with matching even display geometry.");
        }
        // Each row copies width bytes, with plane 0 using the full height and plane 1 half of it.
        // For example, 1920x1080 gives 1080 luma rows and 540 chroma rows of 1920 bytes each.
        // Pitches come from each frame's linesize, so padded rows are stepped over correctly.
        return new CudaMemoryCopy2D
        {
            SourceMemoryType = HostMemoryType,
            SourceHost = (nint)software->data[plane],
            SourcePitch = (nuint)software->linesize[plane],
            DestinationMemoryType = DeviceMemoryType,
            DestinationDevice = (ulong)hardware->data[plane],
            DestinationPitch = (nuint)hardware->linesize[plane],
            WidthInBytes = (nuint)software->width,
            Height = (nuint)(plane == 0 ? software->height : software->height / 2)
        };
    }

    /// <summary>
    /// Turns every nonzero driver result into an exception that names the operation and carries the
    /// raw code.
    /// </summary>
    internal static void CheckResult(int result, string operation)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"{operation} failed with CUDA result {result}.");
        }
    }

    private static void ValidatePlatform()
    {
        // The descriptor offsets assume 8-byte pointers, and the library is loaded by a Linux
        // shared-object name, so any other platform is rejected.
        if (!OperatingSystem.IsLinux() || nint.Size != sizeof(ulong))
        {
            throw new PlatformNotSupportedException("Checked CUDA frame upload requires 64-bit Linux.");
        }
    }

    /// <summary>
    /// A single failure is kept unwrapped and two are paired in an AggregateException. Repeated
    /// calls nest the earlier aggregate inside the new one.
    /// </summary>
    private static Exception Combine(Exception? primary, Exception secondary)
        => primary == null ? secondary : new AggregateException("CUDA upload and cleanup failed.", primary, secondary);

    private static unsafe void RetainOwners(
        ref NativeFrame* software, ref NativeFrame* hardware, Exception failure)
    {
        if (software == null && hardware == null)
        {
            return;
        }
        (nint SoftwarePointer, nint HardwarePointer) owners = DetachOwners(ref software, ref hardware);
        // The pointers are detached first so the later av_frame_free calls see null, and the
        // owners are then handed to the quarantine. A fatal message is logged when Retain returns
        // true.
        if (Core.NativeResourceQuarantine.Retain(owners, failure, "CudaTransfer"))
        {
            Diagnostics.DiagnosticsLogger.Error(nameof(CudaFrameTransfer),
                "FATAL: CUDA upload completion/context restoration is unknown; native CPU/CUDA owners retained until process exit: " + failure);
        }
    }

    /// <summary>
    /// Returns both addresses and nulls the caller's variables in one step, so ownership moves to
    /// whoever receives the snapshot.
    /// </summary>
    internal static unsafe (nint SoftwarePointer, nint HardwarePointer) DetachOwners(
        ref NativeFrame* software, ref NativeFrame* hardware)
    {
        (nint, nint) snapshot = ((nint)software, (nint)hardware);
        software = null;
        hardware = null;
        return snapshot;
    }
}
