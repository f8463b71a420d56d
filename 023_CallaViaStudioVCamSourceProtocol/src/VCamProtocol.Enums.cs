/*
 * Numeric codes for frame layout, frame slots, GPU capability, pixel format, handle kind and
 * protocol state. Several members are aliases that share another member's value, so they compare
 * equal to it and map to the same slot or state.
 */
namespace CallaVia.Studio.VCamSource.Protocol;

public enum VCamFrameLayout : int
{
    Nv12 = 0,
}

public enum VCamFrameSlot : int
{
    Cpu0 = 0,
    Cpu1 = 1,
    Gpu = 2,
    BgraGpuCopy = Gpu,
}

public enum VCamGpuCapability : uint
{
    Unknown = 0,
    GpuOk = 1,
    NeedCpu = 2,
    None = Unknown,
    Engaged = GpuOk,
    Declared = NeedCpu,
}

public enum VCamProtocolFormat : uint
{
    Nv12 = 0,
    Bgra = 1,
}

public enum VCamProtocolHandleKind : uint
{
    None = 0,
    DxgiNtHandle = 1,
    IoSurfaceId = 2,
    DmaBufFd = 3,
    D3D11Texture = DxgiNtHandle,
}

public enum VCamProtocolState : uint
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Stopping = 3,
    Error = 4,
    Configured = Starting,
    Ready = Running,
}
