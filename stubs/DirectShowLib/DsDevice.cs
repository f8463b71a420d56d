// Stand-in for DirectShowLib: the DirectShow system device enumerator is not part of this build, so no capture device is ever listed.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib;

public static class FilterCategory
{
    /// <summary>CLSID_VideoInputDeviceCategory.</summary>
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
}

[ComImport]
[Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBaseFilter
{
}

public sealed class DsDevice : IDisposable
{
    private DsDevice(IMoniker moniker, string name)
    {
        Mon = moniker;
        Name = name;
    }

    public IMoniker Mon { get; private set; }

    public string Name { get; }

    /// <summary>Lists the devices of a filter category; without DirectShow there are none.</summary>
    public static DsDevice[] GetDevicesOfCat(Guid filterCategory) => [];

    public void Dispose()
    {
        if (Mon is not null && OperatingSystem.IsWindows())
            Marshal.ReleaseComObject(Mon);
        Mon = null!;
    }
}
