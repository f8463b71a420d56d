/*
 * Wraps one native frame lease handle in a SafeHandle so that it is released through reference
 * counting. AcquireRead adds a reference and returns a TextureRead, which records the frame's
 * texture pointer, size, version and epoch. Disposing that TextureRead drops the reference again.
 * The lease handle therefore cannot be released while any read is still open.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Owns one native cache generation for the provider/compositor/offscreen lifetime.
/// Public texture reads take additional RAII references inside that lifetime.
/// Lease identity deliberately lives in the cache ABI even after that host is closed.
/// </summary>
internal sealed partial class NativeModel3DFrameLease : SafeHandle
{
    private readonly NativeModel3DModule _module;
    private readonly NativeModel3DFrame _frame;
    private static long _releaseLoggingFailures;

    internal NativeModel3DFrameLease(NativeModel3DModule module, NativeModel3DFrame frame)
        : base(0, ownsHandle: true)
    {
        _module = module;
        _frame = frame;
        // The native lease value becomes the handle; a zero lease makes the handle invalid.
        SetHandle(unchecked((nint)frame.Lease));
    }

    public override bool IsInvalid => handle == 0;

    internal TextureRead AcquireRead()
    {
        var added = false;
        // DangerousAddRef throws if the handle is already closed, so reads cannot be taken from a
        // released lease.
        DangerousAddRef(ref added);
        try
        {
            return new TextureRead(this, _frame);
        }
        catch
        {
            // If building the read fails, for example when a checked size conversion overflows,
            // the reference just added is dropped again.
            if (added)
            {
                DangerousRelease();
            }
            throw;
        }
    }

    internal static long ReleaseLoggingFailures => Interlocked.Read(ref _releaseLoggingFailures);

    internal sealed class TextureRead : SafeHandle
    {
        private readonly NativeModel3DFrameLease _owner;

        internal TextureRead(NativeModel3DFrameLease owner, NativeModel3DFrame frame)
            : base(0, ownsHandle: true)
        {
            _owner = owner;
            Texture = unchecked((nint)frame.Resource);
            // Checked conversions throw if the native width or height does not fit in an int.
            Width = checked((int)frame.Width);
            Height = checked((int)frame.Height);
            Version = frame.Version;
            Epoch = frame.Epoch;
            // A constant non-zero handle keeps the read valid until it is released; the real
            // resource is the owner's reference count.
            SetHandle(new IntPtr(1));
        }

        public override bool IsInvalid => handle == 0;
        internal IntPtr Texture { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal ulong Version { get; }
        internal ulong Epoch { get; }

        protected override bool ReleaseHandle()
        {
            // Releasing the read drops exactly the one reference that AcquireRead added on the
            // owner.
            _owner.DangerousRelease();
            return true;
        }
    }
}
