/*
 * Switches a touch screen into multi-input mode by writing a Device Mode feature report to a
 * configuration collection on the same HID device. EnumerateHidInterfaces lists HID interface
 * paths through the configuration manager. IsTouchScreen and HidCollectionPath.IsSibling pick out
 * the touch collections and their siblings. EnableMultiInputMode reads each sibling's descriptor,
 * builds the report with the HidP helpers and sends it with HidD_SetFeature. Results are 0, one of
 * the negative codes declared here, or a Win32 error code, and IsFailure sorts real failures from
 * devices that lack the feature.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.TouchBroker;

/// <summary>
/// Selects Windows' explicit touchscreen mode through HID when a sibling
/// collection of the selected device group exposes the feature.
/// </summary>
internal static class HidDeviceMode
{
    private static readonly Guid HidInterfaceClass = new("4d1e55b2-f16f-11cf-88cb-001111000030");

    private const ushort DigitizerPage = 0x0D, TouchScreenUsage = 0x04, DeviceConfigurationUsage = 0x0E, DeviceModeUsage = 0x52;
    private const uint DeviceModeMultiInput = 0x02;
    private const int HidpFeature = 2, HidpStatusSuccess = 0x110000, HidpStatusUsageNotFound = unchecked((int)0xc0110004);
    private const uint GenericRead = 0x8000_0000, GenericWrite = 0x4000_0000, FileShareReadWrite = 3, OpenExisting = 3;
    private const int CrBufferSmall = 0x1a;
    /// <summary>
    /// These codes are zero or negative, and EnableMultiInputMode also returns Win32 error codes
    /// through the same int.
    /// </summary>
    internal const int Enabled = 0, NoConfigurationCollection = -3, NoDeviceModeUsage = -1, ReportBuildFailed = -2,
        DescriptorReadFailed = -4, InterfaceEnumerationFailed = -5;

    /// <summary>
    /// Mirrors the native capabilities layout field for field, including the 17 reserved words, so
    /// the counts after them land at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidCaps
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
        public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    /// <summary>
    /// Only the fields read here are mapped, at their native offsets. The fixed 72-byte size keeps
    /// the array stride matching what HidP_GetSpecificValueCaps writes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct HidValueCaps
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportId;
        [FieldOffset(56)] public ushort Usage;
    }

    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint preparsed, out HidCaps caps);
    [DllImport("hid.dll")] private static extern int HidP_GetSpecificValueCaps(int reportType, ushort usagePage, ushort link, ushort usage,
        [Out] HidValueCaps[] caps, ref ushort length, nint preparsed);
    [DllImport("hid.dll")] private static extern int HidP_InitializeReportForID(int reportType, byte reportId, nint preparsed,
        [Out] byte[] report, uint reportLength);
    [DllImport("hid.dll")] private static extern int HidP_SetUsageValue(int reportType, ushort usagePage, ushort link, ushort usage, uint value,
        nint preparsed, [In, Out] byte[] report, uint reportLength);
    [DllImport("hid.dll", SetLastError = true)][return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle device, out nint preparsed);
    [DllImport("hid.dll")][return: MarshalAs(UnmanagedType.U1)] private static extern bool HidD_FreePreparsedData(nint preparsed);
    [DllImport("hid.dll", SetLastError = true)][return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_SetFeature(SafeFileHandle device, [In] byte[] report, uint length);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_SizeW(out uint length, ref Guid interfaceClass, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_ListW(ref Guid interfaceClass, string deviceId, [Out] char[] buffer, uint length, uint flags);

    /// <summary>
    /// Takes the touch collection's path and walks its siblings until one is a Digitizer Device
    /// Configuration collection with a feature report. Once that collection is found, the method
    /// returns whatever happens there, and later siblings are not tried.
    /// </summary>
    internal static int EnableMultiInputMode(string touchCollectionPath)
    {
        var paths = EnumerateHidInterfaces(out var enumeration);
        if (enumeration != 0)
            return InterfaceEnumerationFailed;
        var descriptorError = 0;
        foreach (var path in paths)
        {
            if (!HidCollectionPath.IsSibling(touchCollectionPath, path)) continue;
            // Zero access is enough to read the descriptor; read/write access is requested only
            // once a report is ready to send.
            using var handle = CreateFileW(path, 0, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
            if (handle.IsInvalid || !HidD_GetPreparsedData(handle, out var preparsed))
            {
                // Keeps only the latest failure and moves on, so a later matching sibling can
                // still succeed. A zero last error becomes DescriptorReadFailed so it cannot read
                // as Enabled.
                descriptorError = Marshal.GetLastWin32Error();
                if (descriptorError == 0) descriptorError = DescriptorReadFailed;
                continue;
            }
            // The finally frees the preparsed data on every exit from this try, including continue
            // and return.
            try
            {
                if (HidP_GetCaps(preparsed, out var caps) != HidpStatusSuccess)
                {
                    descriptorError = DescriptorReadFailed;
                    continue;
                }
                if (caps.UsagePage != DigitizerPage || caps.Usage != DeviceConfigurationUsage || caps.FeatureReportByteLength == 0) continue;
                var value = new HidValueCaps[1];
                ushort count = 1;
                var found = HidP_GetSpecificValueCaps(HidpFeature, DigitizerPage, 0, DeviceModeUsage, value, ref count, preparsed);
                // A configuration collection without Device Mode ends the search with
                // NoDeviceModeUsage, which IsFailure does not count as a failure.
                if (found == HidpStatusUsageNotFound) return NoDeviceModeUsage;
                if (found != HidpStatusSuccess || count == 0) return DescriptorReadFailed;
                var feature = new byte[caps.FeatureReportByteLength];
                // The report is initialized for the Device Mode value's own report ID before the
                // multi-input value is written into it.
                if (HidP_InitializeReportForID(HidpFeature, value[0].ReportId, preparsed, feature, (uint)feature.Length) != HidpStatusSuccess ||
                    HidP_SetUsageValue(HidpFeature, DigitizerPage, 0, DeviceModeUsage, DeviceModeMultiInput, preparsed,
                        feature, (uint)feature.Length) != HidpStatusSuccess)
                    return ReportBuildFailed;
                using var write = CreateFileW(path, GenericRead | GenericWrite, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
                if (write.IsInvalid || !HidD_SetFeature(write, feature, (uint)feature.Length))
                {
                    var error = Marshal.GetLastWin32Error();
                    // A zero last error maps to ReportBuildFailed so a failed write never reads as
                    // Enabled.
                    return error == 0 ? ReportBuildFailed : error;
                }
                return Enabled;
            }
            finally { HidD_FreePreparsedData(preparsed); }
        }
        // When no configuration sibling is found, the last descriptor error takes precedence over
        // NoConfigurationCollection.
        return descriptorError != 0 ? descriptorError : NoConfigurationCollection;
    }

    /// <summary>
    /// NoConfigurationCollection and NoDeviceModeUsage mean the device lacks the feature, so only
    /// the other codes, Win32 errors included, count as failures.
    /// </summary>
    internal static bool IsFailure(int result) => result is not (Enabled or NoConfigurationCollection or NoDeviceModeUsage);

    /// <summary>
    /// Counts the touch screen collections switched to multi-input mode. Each one goes to
    /// EnableMultiInputMode, which enumerates the interfaces again for every call. An enumeration
    /// failure is reported once with an empty path and leaves nothing to iterate.
    /// </summary>
    internal static int EnableMultiInputModeForAllTouchScreens(Action<string, int>? onFailure = null)
    {
        var enabled = 0;
        var paths = EnumerateHidInterfaces(out var enumeration);
        if (enumeration != 0)
            onFailure?.Invoke(string.Empty, InterfaceEnumerationFailed);
        foreach (var path in paths)
        {
            if (!IsTouchScreen(path)) continue;
            var result = EnableMultiInputMode(path);
            if (result == Enabled) enabled++;
            else if (IsFailure(result)) onFailure?.Invoke(path, result);
        }
        return enabled;
    }

    internal static IReadOnlyList<string> EnumerateHidInterfaces() => EnumerateHidInterfaces(out _);

    /// <summary>
    /// Sizes the multi-string list and then fills it. If the list grew between the two calls, it
    /// retries, and after three attempts it reports CrBufferSmall. Off Windows it returns an empty
    /// list with error 0. A zero size also returns an empty list, with the configuration manager's
    /// result, which may be 0.
    /// </summary>
    private static IReadOnlyList<string> EnumerateHidInterfaces(out int error)
    {
        error = 0;
        if (!OperatingSystem.IsWindows()) return [];
        var hidInterfaceClass = HidInterfaceClass;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = CM_Get_Device_Interface_List_SizeW(out var length, ref hidInterfaceClass, null, 0);
            if (result != 0 || length == 0)
            {
                error = result;
                return [];
            }
            var buffer = new char[length];
            result = CM_Get_Device_Interface_ListW(ref hidInterfaceClass, null, buffer, length, 0);
            if (result == CrBufferSmall) continue;
            if (result != 0)
            {
                error = result;
                return [];
            }
            // The buffer holds NUL-separated paths with a trailing extra NUL, so empty entries are
            // dropped.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        error = CrBufferSmall;
        return [];
    }

    /// <summary>
    /// Returns true only when the path opens and its top-level collection is a Digitizer touch
    /// screen; any failure along the way gives false.
    /// </summary>
    private static bool IsTouchScreen(string path)
    {
        using var handle = CreateFileW(path, 0, FileShareReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        if (handle.IsInvalid || !HidD_GetPreparsedData(handle, out var preparsed)) return false;
        try
        {
            return HidP_GetCaps(preparsed, out var caps) == HidpStatusSuccess &&
                   caps.UsagePage == DigitizerPage && caps.Usage == TouchScreenUsage;
        }
        finally { HidD_FreePreparsedData(preparsed); }
    }
}
