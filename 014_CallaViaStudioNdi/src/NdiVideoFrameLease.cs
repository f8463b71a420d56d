using NewTek;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Read-only view of the receiver's latest video buffer. The pixel memory is
/// owned by <see cref="NdiReceiver"/>; disposing the lease hands the read back to its owner.
/// </summary>
public ref struct NdiVideoFrameLease
{
    private NdiReceiver? _owner;private readonly long _leaseToken;
    internal NdiVideoFrameLease(NdiReceiver? owner,nint data,int width,int height,int stride,
        NdiVideoFrameFormat format,long frameVersion,int bufferSlot,long bufferGeneration,long leaseToken,
        NdiVideoFrameTiming timing)
    {
        // A null owner gives a lease whose Dispose does nothing.
        _owner=owner;_leaseToken=leaseToken;Data=data;Width=width;Height=height;Stride=stride;
        Format=format;FrameVersion=frameVersion;BufferSlot=bufferSlot;BufferGeneration=bufferGeneration;
        Timing=timing;
    }

    public nint Data{get;}
    public int Width{get;}
    public int Height{get;}
    public int Stride{get;}
    public NdiVideoFrameFormat Format{get;}
    public long FrameVersion{get;}
    public int BufferSlot{get;}
    public long BufferGeneration{get;}
    public NdiVideoFrameTiming Timing{get;}

    /// <summary>
    /// Hands the read back to the owning receiver. A later call on the same instance does nothing.
    /// </summary>
    public void Dispose()
    {
        var owner=_owner;
        // Clearing _owner before the callback makes a second Dispose a no-op; copies of the struct
        // keep their own owner and would each hand the read back.
        _owner=null;
        owner?.ExitLatestVideoRead(_leaseToken,BufferSlot,BufferGeneration);
    }
}
