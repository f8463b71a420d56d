/*
 * Lists the monitors that DXGI reports as outputs of hardware adapters attached to the desktop.
 * Each becomes a ScreenCaptureDevice with its desktop origin, size, primary flag and an ID that
 * stays the same between runs. GetMonitors walks adapters and outputs by index, asks Win32 whether
 * each monitor is primary, and gets the ID through GetPersistentMonitorId. GetDxgiOutputIndex
 * repeats the same walk without any filtering to map an HMONITOR back to raw DXGI indexes. Window
 * listing and icon requests are passed straight through to WindowEnumerator.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.DXGI;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.ScreenCapture.Windows.Interop;

namespace CallaVia.Studio.ScreenCapture.Windows;

public class DxgiMonitorEnumerator : IScreenEnumerator
{
    /// <summary>
    /// The catch only logs, so this returns whatever was collected before any DXGI failure. An
    /// empty list means either no usable output or an exception on the first adapter. The result is
    /// always sorted with primary monitors first.
    /// </summary>
    public List<ScreenCaptureDevice> GetMonitors()
    {
        var monitors = new List<ScreenCaptureDevice>();

        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            var adapterIndex = 0;
            // Enumeration ends at the first index the factory rejects. Every skip path must
            // therefore still advance adapterIndex, or the loop would query the same adapter
            // forever.
            while (factory.EnumAdapters1((uint)adapterIndex, out var adapter).Success)
            {
                using (adapter)
                {
                    // Software-Adapter ueberspringen.
                    if ((adapter.Description1.Flags & AdapterFlags.Software) != 0)
                    {
                        adapterIndex++;
                        continue;
                    }

                    var outputIndex = 0;
                    // The same index rule applies to outputs: the continue path for detached
                    // outputs increments outputIndex itself before skipping.
                    while (adapter.EnumOutputs((uint)outputIndex, out var output).Success)
                    {
                        using (output)
                        {
                            var desc = output.Description;

                            // Nur an den Desktop angeschlossene Monitore aufnehmen.
                            if (!desc.AttachedToDesktop)
                            {
                                outputIndex++;
                                continue;
                            }

                            var isPrimary = false;
                            // cbSize must be set before the call. If GetMonitorInfoW fails, the
                            // monitor is simply treated as non-primary.
                            var monitorInfo = new NativeMethods.MONITORINFOEXW
                            {
                                cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFOEXW>()
                            };
                            if (NativeMethods.GetMonitorInfoW(desc.Monitor, ref monitorInfo))
                            {
                                isPrimary = (monitorInfo.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;
                            }

                            var coords = desc.DesktopCoordinates;
                            // Desktop coordinates are negative for monitors left of or above the
                            // origin, so size is taken from the difference. For example, Left
                            // -1920 and Right 0 give a width of 1920.
                            var width = coords.Right - coords.Left;
                            var height = coords.Bottom - coords.Top;
                            var adapterName = desc.DeviceName;
                            var id = GetPersistentMonitorId(adapterName);

                            // A device name such as \\.\DISPLAY2 becomes "Display 2", which yields
                            // a label like "Display 2: 2560x1440 (Primary)".
                            var adapterShortName = adapterName.Replace(@"\\.\DISPLAY", "Display ");
                            var primaryMark = isPrimary ? " (Primary)" : "";
                            var name = $"{adapterShortName}: {width}x{height}{primaryMark}";

                            // ConnectionId keeps the raw device name even when Id holds the
                            // interface path returned by GetPersistentMonitorId.
                            monitors.Add(new ScreenCaptureDevice(
                                id, name, width, height, isPrimary, desc.Monitor)
                            {
                                ConnectionId = adapterName,
                                DesktopX = coords.Left,
                                DesktopY = coords.Top
                            });

                            Debug.WriteLine($"[DxgiMonitorEnumerator] {name}, X={coords.Left}, Y={coords.Top}");
                        }

                        outputIndex++;
                    }
                }

                adapterIndex++;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DxgiMonitorEnumerator] EnumAdapters1 failed: {ex.Message}");
        }

        // Primary monitors sort ahead of all others, and ties are ordered by ordinal ID
        // comparison. The order therefore repeats between calls as long as the IDs do.
        monitors.Sort(static (a, b) =>
            a.IsPrimary == b.IsPrimary ? string.Compare(a.Id, b.Id, StringComparison.Ordinal) : a.IsPrimary ? -1 : 1);

        return monitors;
    }

    /// <summary>
    /// Liefert eine stabile Monitor-ID über den Geräteschnittstellenpfad
    /// (EDD_GET_DEVICE_INTERFACE_NAME). Ist keiner verfügbar, wird die Connection-ID zurückgegeben.
    /// </summary>
    private static string GetPersistentMonitorId(string connectionId)
    {
        try
        {
            var device = new NativeMethods.DISPLAY_DEVICEW
            {
                cb = (uint)Marshal.SizeOf<NativeMethods.DISPLAY_DEVICEW>()
            };

            // The last argument is the flag named in the summary, which makes DeviceID hold the
            // interface path. Device index 0 asks for the first monitor on the named display
            // device.
            if (NativeMethods.EnumDisplayDevicesW(connectionId, 0, ref device, 1))
            {
                // Trailing NUL characters left by the fixed-size marshalled buffer are trimmed. An
                // empty or whitespace result falls through to returning the connection ID.
                var deviceId = device.DeviceID?.TrimEnd('\0');
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    return deviceId;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DxgiMonitorEnumerator] Monitor-ID lookup failed: {ex.Message}");
        }

        return connectionId;
    }

    /// <summary>
    /// Runs the synchronous DXGI walk on a thread-pool thread so callers can await it without
    /// blocking.
    /// </summary>
    public Task<IReadOnlyList<ScreenCaptureDevice>> GetAllDevicesAsync()
        => Task.Run<IReadOnlyList<ScreenCaptureDevice>>(GetMonitors);

    public List<CaptureWindow> GetWindows()
        => WindowEnumerator.GetWindows();

    public List<CaptureWindow> GetWindows(bool includeIcons)
        => WindowEnumerator.GetWindows(includeIcons);

    public byte[]? GetApplicationIcon(string executablePath)
        => WindowEnumerator.GetApplicationIcon(executablePath);

    /// <summary>
    /// Ermittelt Adapter- und Output-Index eines HMONITOR in der DXGI-Enumerationsreihenfolge.
    /// Gibt (-1, -1) zurueck, wenn der Monitor nicht gefunden wird.
    /// </summary>
    public static (int AdapterIndex, int OutputIndex) GetDxgiOutputIndex(nint hMonitor)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            // Unlike GetMonitors, this walk skips no software adapters and no detached outputs.
            // The returned pair therefore matches the raw indexes passed to EnumAdapters1 and
            // EnumOutputs. The first matching output wins, and (-1, -1) covers both "no match" and
            // an exception.
            var adapterIndex = 0;
            while (factory.EnumAdapters1((uint)adapterIndex, out var adapter).Success)
            {
                using (adapter)
                {
                    var outputIndex = 0;
                    while (adapter.EnumOutputs((uint)outputIndex, out var output).Success)
                    {
                        using (output)
                        {
                            if (output.Description.Monitor == hMonitor)
                            {
                                return (adapterIndex, outputIndex);
                            }
                        }

                        outputIndex++;
                    }
                }

                adapterIndex++;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DxgiMonitorEnumerator] GetDxgiOutputIndex failed: {ex.Message}");
        }

        return (-1, -1);
    }
}
