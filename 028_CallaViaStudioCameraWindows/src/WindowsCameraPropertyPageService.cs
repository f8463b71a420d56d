/*
 * Opens the native DirectShow property dialog for a video capture device matched by exact name.
 * TryShowAsync screens the platform and the name, and turns any exception into false.
 * ShowPropertyPageSync enumerates video input devices, binds the matching device's moniker to its
 * filter, asks the filter for its property page CLSIDs, and hands them to OleCreatePropertyFrame.
 * Nested finally blocks free the CLSID array, release the filter and dispose every enumerated
 * device. The work runs synchronously on the caller's thread, and the returned task is already
 * complete.
 */
using System.Runtime.InteropServices;
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Camera.Windows;

public sealed class WindowsCameraPropertyPageService : ICameraPropertyPageService
{
    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    private static extern int OleCreatePropertyFrame(
        nint hwndOwner,
        int x,
        int y,
        [MarshalAs(UnmanagedType.LPWStr)] string? lpszCaption,
        int cObjects,
        [MarshalAs(UnmanagedType.Interface)] ref object ppUnk,
        int cPages,
        nint lpPageClsID,
        int lcid,
        int dwReserved,
        nint lpvReserved);

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Returns false for a non-Windows platform, a blank name, no matching device, no pages or any
    /// exception. It returns true once the frame call returns, whatever that call's HRESULT.
    /// </summary>
    public Task<bool> TryShowAsync(string deviceName, nint ownerHandle)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(false);
        }

        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return Task.FromResult(false);
        }

        try
        {
            return Task.FromResult(ShowPropertyPageSync(deviceName, ownerHandle));
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    private static bool ShowPropertyPageSync(string deviceName, nint ownerHandle)
    {
        var devices = DirectShowLib.DsDevice.GetDevicesOfCat(DirectShowLib.FilterCategory.VideoInputDevice);
        DirectShowLib.DsDevice? selected = null;
        try
        {
            foreach (var device in devices)
            {
                // The comparison is ordinal, so a name differing only in case does not match. If
                // two devices share a name, the first one enumerated wins.
                if (string.Equals(device.Name, deviceName, StringComparison.Ordinal))
                {
                    selected = device;
                    break;
                }
            }

            if (selected == null)
            {
                return false;
            }

            object? filterInterface = null;
            try
            {
                var guid = typeof(DirectShowLib.IBaseFilter).GUID;
                // Instantiates the capture filter from the device moniker, requesting it by the
                // IBaseFilter interface GUID.
                selected.Mon.BindToObject(null, null, ref guid, out filterInterface);
                if (filterInterface == null)
                {
                    return false;
                }

                if (filterInterface is not ISpecifyPropertyPages specifyPages)
                {
                    return false;
                }

                // Rejects a failed call, an empty page list or a null array. The array is
                // CoTaskMem-allocated, so it is freed here even when rejected.
                if (specifyPages.GetPages(out var cauuid) != 0 || cauuid.cElems == 0 || cauuid.pElems == IntPtr.Zero)
                {
                    if (cauuid.pElems != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(cauuid.pElems);
                    }
                    return false;
                }

                try
                {
                    object unk = filterInterface;
                    // Shows the filter as the single object with all its page CLSIDs. The call
                    // returns when the dialog closes, and its HRESULT is ignored.
                    OleCreatePropertyFrame(
                        ownerHandle,
                        0,
                        0,
                        deviceName,
                        1,
                        ref unk,
                        cauuid.cElems,
                        cauuid.pElems,
                        0,
                        0,
                        IntPtr.Zero);
                    return true;
                }
                finally
                {
                    // Frees the CLSID array whether or not the frame call throws.
                    Marshal.FreeCoTaskMem(cauuid.pElems);
                }
            }
            finally
            {
                if (filterInterface != null)
                {
                    Marshal.ReleaseComObject(filterInterface);
                }
            }
        }
        finally
        {
            // Every enumerated device is disposed, not only the selected one.
            foreach (var device in devices)
            {
                device.Dispose();
            }
        }
    }

    /// <summary>
    /// Matches the COM CAUUID layout: a count followed by a pointer to that many GUIDs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    /// <summary>
    /// The interface is declared locally with its standard IID. PreserveSig returns the HRESULT
    /// instead of throwing, so the caller can check it.
    /// </summary>
    [ComImport]
    [Guid("B196B28B-BAB4-101A-B69C-00AA00341D07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpecifyPropertyPages
    {
        [PreserveSig]
        int GetPages(out CAUUID pPages);
    }
}
