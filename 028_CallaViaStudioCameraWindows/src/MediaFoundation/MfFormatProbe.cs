/*
 * Runs one short-lived capability read against a capture device under a device reservation, so it
 * never overlaps a session or another probe on the same device. Read reserves the device, attaches
 * the probe, and lets the caller's delegate store the media source and reader it creates on the
 * probe before reading formats. Afterwards the reader is released and the source shut down; if
 * that native cleanup fails the reservation is quarantined and deliberately left in the table,
 * otherwise it is disposed and any earlier error is rethrown.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using CallaVia.Studio.Camera.FFmpeg;
using Vortice.MediaFoundation;
namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

[SupportedOSPlatform("windows")]
internal sealed class MfFormatProbe
{
    internal MfSessionDeviceReservation Reservation { get; }
    internal IDisposable? Reader;
    internal IMFMediaSource? Source;

    private MfFormatProbe(MfSessionDeviceReservation reservation) => Reservation = reservation;

    /// <summary>
    /// Throws CameraDeviceAdmissionException with the holder's id and retired flag when the device
    /// is already reserved.
    /// </summary>
    internal static IReadOnlyList<MfNativeType> Read(string symbolicLink,
        Func<MfFormatProbe, IReadOnlyList<MfNativeType>> read,
        string? devicePath = null, string? deviceName = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (!MfSessionDeviceReservation.TryReserve(symbolicLink, devicePath, deviceName,
            out var reservation, out var retired, out var owner))
            throw new CameraDeviceAdmissionException(owner, retired);
        var probe = new MfFormatProbe(reservation);
        IReadOnlyList<MfNativeType>? types = null;
        Exception? error = null;
        try
        {
            reservation.Attach(probe);
            // Any exception is captured rather than thrown so cleanup below always runs first.
            types = read(probe);
        }
        catch (Exception ex) { error = ex; }
        // A cleanup error means the native source may still be live, so the reservation is not
        // disposed and the device stays blocked for later reservations.
        var cleanupError = probe.ReleaseNativeResources(out var diagnostic);
        if (cleanupError is not null)
        {
            if (diagnostic is not null) cleanupError = Merge(cleanupError, diagnostic);
            var aggregate = error is null
                ? new AggregateException("MF capability probe cleanup is unconfirmed; its exact owner remains reserved.", cleanupError)
                : new AggregateException("MF capability probe and cleanup failed; its exact owner remains reserved.", error, cleanupError);
            try { reservation.Diagnostics.Quarantine(aggregate); }
            catch (Exception quarantine) { throw new AggregateException(aggregate, quarantine); }
            throw aggregate;
        }
        try { reservation.Dispose(); }
        catch (Exception retirement) { diagnostic = Merge(diagnostic, retirement); }
        if (diagnostic is not null)
            throw error is null ? new AggregateException(diagnostic) : new AggregateException(error, diagnostic);
        // Rethrows the read failure with its original stack trace once cleanup and reservation
        // release have succeeded.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return types ?? throw new InvalidOperationException("The MF capability probe returned no result.");
    }

    /// <summary>
    /// Failures that leave native state uncertain are returned; diagnostic-only failures, such as
    /// MarkRetired throwing, come back through the out parameter.
    /// </summary>
    private Exception? ReleaseNativeResources(out Exception? diagnostic)
    {
        Exception? cleanupError = null; diagnostic = null;
        try { }
        catch (Exception ex) { diagnostic = ex; }
        try { Reservation.MarkRetired(); } catch (Exception ex) { diagnostic = Merge(diagnostic, ex); }
        // The reader is disposed before the source is shut down.
        try { Reader?.Dispose(); Reader = null; } catch (Exception ex) { cleanupError = Merge(cleanupError, ex); }
        if (Source is { } source)
        {
            var shutdownReturned = false;
            try
            {
                source.Shutdown();
                shutdownReturned = true;
            }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.ResultCode.Code == MfInterop.MF_E_SHUTDOWN)
            {
                // MF_E_SHUTDOWN means the source was already shut down, which still counts as a
                // completed shutdown.
                shutdownReturned = true;
                try { /* already shut down */ } catch (Exception shutdownException) { diagnostic = Merge(diagnostic, shutdownException); }
            }
            catch (Exception ex) { cleanupError = Merge(cleanupError, ex); }
            // The source is disposed only when Shutdown returned; otherwise it stays referenced
            // and the cleanup error keeps the device reserved.
            if (shutdownReturned)
            {
                try { source.Dispose(); Source = null; }
                catch (Exception ex) { cleanupError = Merge(cleanupError, ex); }
            }
        }
        return cleanupError;
    }
    /// <summary>
    /// Folds errors pairwise; for example three failures become an AggregateException holding an
    /// AggregateException of the first two plus the third.
    /// </summary>
    private static Exception Merge(Exception? first, Exception second) =>
        first is null ? second : new AggregateException(first, second);
}
