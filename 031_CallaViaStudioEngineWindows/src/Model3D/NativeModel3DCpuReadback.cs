/*
 * Reads the Model3D frames back to the CPU through a ring of three staging textures, so the GPU
 * copy of one frame can finish while later frames are still being queued. Each call to Publish
 * first drains finished slots oldest-first and hands their pixels to the provider's
 * PublishCpuFrame. It then queues a new GPU copy of the current frame into the next free slot. A
 * slot holds a read reference on its source frame lease from the copy until it is drained. Publish
 * and Dispose share the slot indexes without locking, so callers must not run them at the same
 * time.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ResultCode = Vortice.DXGI.ResultCode;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Reads the exact device pixels that were captured/exported, with its own pipelined staging ring instead of sharing another renderer's rendezvous.
/// </summary>
internal sealed class NativeModel3DCpuReadback : IDisposable
{
    /// <summary>
    /// Lease on the shared D3D11 device; every staging texture is created on it and every copy and
    /// map goes through its immediate context.
    /// </summary>
    private readonly SharedGpuDevice.DeviceLease _device;
    /// <summary>
    /// Fixed ring of three slots; at most three copies can be in flight before Publish stops
    /// queueing new ones.
    /// </summary>
    private readonly Slot[] _slots = [new Slot(), new Slot(), new Slot()];
    /// <summary>
    /// Index of the next slot to fill; it advances modulo the ring length after each queued copy.
    /// </summary>
    private int _write;
    /// <summary>
    /// Index of the oldest queued slot; draining advances it in the same order the writes were
    /// made.
    /// </summary>
    private int _read;
    /// <summary>
    /// Number of queued slots not yet drained, from 0 to the ring length.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Frame version and demand epoch of the last queued copy, so an unchanged frame under
    /// unchanged demand is not copied twice.
    /// </summary>
    private ulong _lastVersion;
    private long _lastDemandEpoch;

    internal NativeModel3DCpuReadback()
    {
        // Construction fails outright when the shared device is unavailable, so an instance always
        // holds a device lease that Dispose releases.
        if (!SharedGpuDevice.TryAcquire(out var device))
        {
            throw new InvalidOperationException(
                "Native Model3D CPU readback requires the shared device.");
        }
        _device = device;
    }

    internal unsafe void Publish(
        NativeModel3DFrameLease frame,
        NativeModel3DFrameProvider provider,
        long timestampNs)
    {
        // Keeps the frame lease referenced for the whole call, and supplies the version, epoch and
        // texture the checks below compare against.
        using var read = frame.AcquireRead();
        var demandEpoch = provider.CpuDemandEpoch;
        // Drains slots oldest-first; the loop ends when the ring is empty or the oldest copy is
        // not finished.
        while (_pending > 0)
        {
            var slot = _slots[_read];
            var result = _device.Context.Map(
                slot.Staging!,
                0,
                MapMode.Read,
                MapFlags.DoNotWait,
                out var mapped);
            // DoNotWait makes Map return WasStillDrawing instead of blocking; draining stops there
            // because slots must be consumed in order.
            if (result.Code == ResultCode.WasStillDrawing.Code)
            {
                break;
            }
            result.CheckError();
            try
            {
                var pending = slot.Read!;
                // A finished copy is handed on only if demand has not been re-armed since it was
                // queued, it comes from the same frame epoch, and some consumer still holds a
                // readback lease; otherwise it is discarded but still unmapped and released below.
                if (slot.DemandEpoch == demandEpoch
                    && pending.Epoch == read.Epoch
                    && provider.ActiveCpuReadbackLeaseCount > 0)
                {
                    // The mapped pitch must hold at least one packed BGRA row, which is 4 bytes
                    // per pixel.
                    if (mapped.DataPointer == 0
                        || mapped.RowPitch < checked(pending.Width * 4))
                    {
                        throw new InvalidOperationException(
                            "Native Model3D staging layout is invalid.");
                    }
                    // The span stops at the end of the last row's pixels rather than the last full
                    // pitch; for 1920x1080 with a 7936-byte pitch it is 1079 * 7936 + 7680 bytes.
                    var extent = checked(
                        (int)((pending.Height - 1) * mapped.RowPitch + pending.Width * 4));
                    provider.PublishCpuFrame(
                        new ReadOnlySpan<byte>((void*)mapped.DataPointer, extent),
                        pending.Width,
                        pending.Height,
                        (int)mapped.RowPitch,
                        sourceIsRgba: false,
                        checked((long)pending.Version),
                        slot.TimestampNs);
                }
            }
            finally
            {
                // Runs even when publishing throws, so the slot is always unmapped, its frame
                // reference released and the ring advanced.
                _device.Context.Unmap(slot.Staging!, 0);
                slot.Read!.Dispose();
                slot.Read = null;
                _read = (_read + 1) % _slots.Length;
                _pending--;
            }
        }

        // No new copy when every slot is busy, nobody wants CPU frames, or this exact version was
        // already queued under the same demand epoch.
        if (_pending == _slots.Length
            || provider.ActiveCpuReadbackLeaseCount == 0
            || (_lastVersion == read.Version && _lastDemandEpoch == demandEpoch))
        {
            return;
        }

        var destination = _slots[_write];
        // Wraps the frame's native texture pointer so it can be inspected and used as the copy
        // source.
        using var borrowedDestination = D3D11BorrowedResource.OwnTexture2D(read.Texture);
        using (var borrowedDevice = borrowedDestination.Device)
        {
            // The texture must live on the same device as the staging ring, because CopyResource
            // cannot cross devices.
            if (borrowedDevice.NativePointer != _device.DevicePointer)
            {
                throw new InvalidOperationException(
                    "Native Model3D readback belongs to another device generation.");
            }
            var description = borrowedDestination.Description;
            // Only a single-level, single-slice BGRA8 texture of exactly the leased size is
            // accepted, which keeps the row math in the drain loop valid.
            if (description.Format != Format.B8G8R8A8_UNorm
                || description.Width != read.Width
                || description.Height != read.Height
                || description.ArraySize != 1
                || description.MipLevels != 1)
            {
                throw new InvalidOperationException(
                    "Native Model3D readback requires its exact BGRA8 target.");
            }
            // A slot keeps its staging texture across uses and recreates it only when the frame
            // width or height changes.
            if (destination.Staging is null
                || destination.Staging.Description.Width != description.Width
                || destination.Staging.Description.Height != description.Height)
            {
                destination.Staging?.Dispose();
                destination.Staging = null;
                // Copies the source description and turns it into a CPU-readable staging texture
                // with no bindings or misc flags.
                description.Usage = ResourceUsage.Staging;
                description.BindFlags = BindFlags.None;
                description.CPUAccessFlags = CpuAccessFlags.Read;
                description.MiscFlags = ResourceOptionFlags.None;
                destination.Staging = _device.Device.CreateTexture2D(description);
            }
            // This second read reference belongs to the slot and keeps the frame lease alive until
            // the drain loop disposes it.
            destination.Read = frame.AcquireRead();
            destination.TimestampNs = timestampNs;
            destination.DemandEpoch = demandEpoch;
            _pending++;
            _write = (_write + 1) % _slots.Length;
            // Queues the GPU copy only; the pixels become readable when a later Publish maps this
            // slot without WasStillDrawing.
            _device.Context.CopyResource(destination.Staging, borrowedDestination);
            _lastVersion = read.Version;
            _lastDemandEpoch = demandEpoch;
        }
    }

    public void Dispose()
    {
        // Releases every slot and then the device lease, continuing past failures and rethrowing
        // them together at the end.
        Exception? failure = null;
        foreach (var slot in _slots)
        {
            try
            {
                slot.Staging?.Dispose();
            }
            catch (Exception error)
            {
                failure = Append(failure, error);
            }
            slot.Staging = null!;
            try
            {
                slot.Read?.Dispose();
            }
            catch (Exception error)
            {
                failure = Append(failure, error);
            }
            slot.Read = null;
        }
        try
        {
            _device.Dispose();
        }
        catch (Exception error)
        {
            failure = Append(failure, error);
        }
        if (failure is not null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// Preserves both operation failures when cleanup discovers another one.
    /// </summary>
    private static Exception Append(Exception? primary, Exception error)
    {
        // With more than two failures the aggregates nest, because each new failure wraps the
        // previous result together with the new error.
        return primary is null ? error : new AggregateException(primary, error);
    }

    /// <summary>
    /// State of one ring entry: the staging texture, the frame reference held while its copy is
    /// queued, and the capture timestamp and demand epoch recorded when it was queued.
    /// </summary>
    private sealed class Slot
    {
        internal ID3D11Texture2D? Staging;
        internal NativeModel3DFrameLease.TextureRead? Read;
        internal long TimestampNs;
        internal long DemandEpoch;
    }
}
