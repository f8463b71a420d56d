/*
 * Wraps a native texture-preparation token as an owned SafeHandle. CloseChecked disposes it, then
 * turns the recorded release status and error buffer into a checked result.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Windows.Model3D;

internal sealed partial class NativeModel3DTexturePreparation : SafeHandle
{
    private readonly NativeModel3DModule _module;
    private readonly byte[] _releaseError = new byte[2048];
    /// <summary>
    /// A value of -1 means no release status has been recorded yet.
    /// </summary>
    private int _releaseStatus = -1;
    private static long _releaseLoggingFailures;
    internal NativeModel3DTexturePreparation(
        NativeModel3DModule module,
        ulong token,
        int quality)
        : base(nint.Zero, ownsHandle: true)
    {
        _module = module;
        Quality = quality;
        // The token itself is the handle value, so a zero token makes the handle invalid.
        SetHandle((nint)token);
    }

    public override bool IsInvalid => handle == 0;
    internal int Quality { get; }
    internal NativeModel3DModule Module => _module;
    internal static long ReleaseLoggingFailures =>
        Interlocked.Read(in _releaseLoggingFailures);

    internal void CloseChecked()
    {
        Dispose();
        var status = Volatile.Read(ref _releaseStatus);
        // A status that is still negative after Dispose means release never ran, which is reported
        // as an active operation pin.
        if (status < 0)
        {
            throw new InvalidOperationException(
                "Texture preparation release still has an active operation pin.");
        }

        NativeModel3DModule.Check(status, _releaseError);
    }
}
