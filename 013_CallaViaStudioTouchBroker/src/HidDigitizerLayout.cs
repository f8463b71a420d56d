/*
 * Reads finger contacts from Raw Input touch screen reports. TryCreate fetches the device's
 * preparsed HID data and keeps it only if the top-level collection is a Digitizer touch screen.
 * Each link collection carrying a contact identifier and usable X and Y ranges becomes one finger,
 * and TryCreate also notes where the contact count lives. Read parses each report against that
 * layout. Dispose frees the preparsed buffer, so Read must not run after Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.TouchBroker;

/// <summary>
/// X and Y are already scaled by HidCollectionPath.Normalize to 0 through 1,048,576; Id is the raw
/// contact identifier.
/// </summary>
internal readonly record struct HidTouchContact(uint Id, bool Tip, int X, int Y);

internal sealed class HidDigitizerLayout : IDisposable
{
    private readonly nint _preparsed;
    /// <summary>
    /// A scratch buffer for HidP_GetUsages that every Read reuses, so concurrent Read calls on one
    /// instance would share it.
    /// </summary>
    private readonly ushort[] _usages = new ushort[16];
    private readonly FingerLayout[] _fingers;
    /// <summary>
    /// The link collection holding Contact Count, or 0 when TryCreate found none.
    /// </summary>
    private readonly ushort _contactCountLink;
    private const uint RidiPreparsedData = 0x2000_0005;
    private const int HidpInput = 0;
    private const int HidpStatusSuccess = 0x0011_0000;
    private const ushort DigitizerPage = 0x0D, GenericDesktopPage = 0x01;
    private const ushort TipSwitchUsage = 0x42, ContactIdentifierUsage = 0x51, ContactCountUsage = 0x54, XUsage = 0x30, YUsage = 0x31;
    private const uint Win32Failure = 0xffff_ffff;

    [StructLayout(LayoutKind.Sequential)]
    private struct HidCaps
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
        public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HidLinkCollectionNode
    {
        public ushort LinkUsage, LinkUsagePage, Parent, NumberOfChildren, NextSibling, FirstChild;
        public uint Flags;
        public nint UserContext;
    }

    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct HidValueCaps
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportId;
        [FieldOffset(6)] public ushort LinkCollection;
        [FieldOffset(40)] public int LogicalMin;
        [FieldOffset(44)] public int LogicalMax;
        [FieldOffset(56)] public ushort Usage;
    }

    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint preparsed, out HidCaps caps);
    [DllImport("hid.dll")] private static extern int HidP_GetLinkCollectionNodes([Out] HidLinkCollectionNode[] nodes, ref uint length, nint preparsed);
    [DllImport("hid.dll")] private static extern int HidP_GetSpecificValueCaps(int reportType, ushort usagePage, ushort link, ushort usage,
        [Out] HidValueCaps[] caps, ref ushort length, nint preparsed);
    [DllImport("hid.dll")] private static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort link, ushort usage,
        out uint value, nint preparsed, nint report, uint reportLength);
    [DllImport("hid.dll")] private static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort link, [Out] ushort[] usages,
        ref uint usageLength, nint preparsed, nint report, uint reportLength);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetRawInputDeviceInfoW(nint device, uint command, nint data, ref uint size);

    private HidDigitizerLayout(nint preparsed, FingerLayout[] fingers, ushort contactCountLink)
    {
        _preparsed = preparsed;
        _contactCountLink = contactCountLink;
        _fingers = fingers;
    }

    /// <summary>
    /// Validates a real Raw Input digitizer without modifying its private axis
    /// orientation. Non-zero logical minimums and asymmetric ranges are retained.
    /// </summary>
    internal static HidDigitizerLayout? TryCreate(nint device, out string? rejection)
    {
        rejection = null;
        uint size = 0;
        // The first call, with a null buffer, only reports the needed byte count in size.
        if (GetRawInputDeviceInfoW(device, RidiPreparsedData, nint.Zero, ref size) == Win32Failure || size == 0)
        {
            rejection = "preparsed-size";
            return null;
        }
        var preparsed = Marshal.AllocHGlobal(checked((int)size));
        // Becomes true only once the buffer is handed to the new instance. Until then, the finally
        // frees it on every rejection or exception.
        var ownsPreparsed = false;
        try
        {
            if (GetRawInputDeviceInfoW(device, RidiPreparsedData, preparsed, ref size) == Win32Failure ||
                HidP_GetCaps(preparsed, out var caps) != HidpStatusSuccess ||
                caps.UsagePage != DigitizerPage || caps.Usage != 0x04)
            {
                rejection = "caps";
                return null;
            }
            uint nodeCount = caps.NumberLinkCollectionNodes;
            var nodes = new HidLinkCollectionNode[nodeCount];
            if (nodeCount == 0 || HidP_GetLinkCollectionNodes(nodes, ref nodeCount, preparsed) != HidpStatusSuccess)
            {
                rejection = "link-collections";
                return null;
            }
            var fingers = new List<FingerLayout>();
            // Index 0 is the top-level collection, so the scan for per-finger collections starts
            // at 1.
            for (ushort linkIndex = 1; linkIndex < nodeCount; linkIndex++)
            {
                // A collection qualifies only with a Contact Identifier plus X and Y ranges that
                // pass TryGetRange. Others, such as one lacking an axis, are skipped silently.
                if (!HasValue(preparsed, linkIndex, DigitizerPage, ContactIdentifierUsage) ||
                    !TryGetRange(preparsed, linkIndex, XUsage, out var minX, out var maxX) ||
                    !TryGetRange(preparsed, linkIndex, YUsage, out var minY, out var maxY))
                    continue;
                fingers.Add(new FingerLayout(linkIndex, minX, maxX, minY, maxY));
            }
            if (fingers.Count == 0)
            {
                rejection = "no-finger-collections";
                return null;
            }
            var contactUsage = new HidValueCaps[1];
            ushort usageCount = 1;
            // Link 0 in this query searches every link collection, and the Contact Count's own
            // link is kept for Read. If the usage is absent, the stored link is 0.
            var contactCountLink = HidP_GetSpecificValueCaps(HidpInput, DigitizerPage, 0, ContactCountUsage,
                contactUsage, ref usageCount, preparsed) == HidpStatusSuccess && usageCount > 0 ? contactUsage[0].LinkCollection : (ushort)0;
            ownsPreparsed = true;
            return new HidDigitizerLayout(preparsed, [.. fingers], contactCountLink);
        }
        finally
        {
            if (!ownsPreparsed) Marshal.FreeHGlobal(preparsed);
        }
    }
    /// <summary>
    /// Fills the caller's list with this report's fingers and returns the report's Contact Count,
    /// capped at 255, or 0 when it cannot be read. The two are independent: contacts lists only the
    /// fingers whose identifier, X and Y were all read from this report.
    /// </summary>
    internal int Read(nint report, int length, List<HidTouchContact> contacts)
    {
        contacts.Clear();
        var contactCount = HidP_GetUsageValue(HidpInput, DigitizerPage, _contactCountLink, ContactCountUsage, out var rawCount,
            _preparsed, report, (uint)length) == HidpStatusSuccess ? (int)Math.Min(rawCount, 255) : 0;
        foreach (var finger in _fingers)
        {
            // A finger missing its identifier, X or Y in this report is skipped without affecting
            // the others.
            if (HidP_GetUsageValue(HidpInput, DigitizerPage, finger.Link, ContactIdentifierUsage, out var id, _preparsed, report, (uint)length) != HidpStatusSuccess ||
                HidP_GetUsageValue(HidpInput, GenericDesktopPage, finger.Link, XUsage, out var x, _preparsed, report, (uint)length) != HidpStatusSuccess ||
                HidP_GetUsageValue(HidpInput, GenericDesktopPage, finger.Link, YUsage, out var y, _preparsed, report, (uint)length) != HidpStatusSuccess)
                continue;
            // buttonCount goes in as the buffer capacity and comes back as the number of pressed
            // usages.
            var buttonCount = (uint)_usages.Length;
            var tip = false;
            // tip is set if Tip Switch is among the pressed Digitizer usages of this finger's
            // collection; if the call fails, tip stays false.
            if (HidP_GetUsages(HidpInput, DigitizerPage, finger.Link, _usages, ref buttonCount, _preparsed, report, (uint)length) == HidpStatusSuccess)
                for (var i = 0; i < buttonCount; i++) tip |= _usages[i] == TipSwitchUsage;
            // Each axis is scaled against the finger's own logical range. For example, X 512 in
            // 0..1023 becomes 512 * 1,048,576 / 1023 = 524,800.
            contacts.Add(new HidTouchContact(id, tip,
                HidCollectionPath.Normalize((int)x, finger.MinX, finger.MaxX),
                HidCollectionPath.Normalize((int)y, finger.MinY, finger.MaxY)));
        }
        return contactCount;
    }

    /// <summary>
    /// Frees the buffer that TryCreate handed over.
    /// </summary>
    public void Dispose() => Marshal.FreeHGlobal(_preparsed);

    private static bool HasValue(nint preparsed, ushort link, ushort usagePage, ushort usage)
    {
        var caps = new HidValueCaps[1];
        ushort length = 1;
        return HidP_GetSpecificValueCaps(HidpInput, usagePage, link, usage, caps, ref length, preparsed) == HidpStatusSuccess && length > 0;
    }

    /// <summary>
    /// Reads one axis's logical range from the Generic Desktop page in a single link collection. A
    /// negative minimum, or a range that is empty or reversed, is refused, so Normalize never
    /// throws for a stored finger.
    /// </summary>
    private static bool TryGetRange(nint preparsed, ushort link, ushort usage, out int minimum, out int maximum)
    {
        var caps = new HidValueCaps[1];
        ushort length = 1;
        minimum = maximum = 0;
        if (HidP_GetSpecificValueCaps(HidpInput, GenericDesktopPage, link, usage, caps, ref length, preparsed) != HidpStatusSuccess || length == 0)
            return false;
        minimum = caps[0].LogicalMin;
        maximum = caps[0].LogicalMax;
        return minimum >= 0 && maximum > minimum;
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void WriteVerbose(string message)
    {
    }

    /// <summary>One HID link collection per finger contact.</summary>
    private readonly record struct FingerLayout(ushort Link, int MinX, int MaxX, int MinY, int MaxY);
}
