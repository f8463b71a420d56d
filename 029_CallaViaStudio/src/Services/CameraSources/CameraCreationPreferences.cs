/*
 * Stores the device and format last chosen for a camera in the settings and later fills a new
 * camera's properties from that record. UpdateDevices publishes a snapshot of the current device
 * catalog, Remember writes the preference record, and Apply reads both to pick a device, an input
 * connection and a format. Apply does nothing until UpdateDevices has supplied at least one
 * device, because an empty snapshot gives no device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// Flat copy of one Format's fields plus device identity and input connection; PixelFormat is kept
/// as its ToString text so it can be compared after reloading.
/// </summary>
public sealed record CameraCreationPreference
{
    public string DeviceId { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public double MinimumFps { get; init; }
    public double MaximumFps { get; init; }
    public string PixelFormat { get; init; } = string.Empty;
    public uint? V4L2FourCc { get; init; }
    public uint? DeckLinkModeId { get; init; }
    public uint? DeckLinkFieldDominance { get; init; }
    public long? FrameRateNumerator { get; init; }
    public long? FrameRateDenominator { get; init; }
    public CameraInputConnection InputConnection { get; init; }
}

/// <summary>
/// Remembers the last camera device and format that was used and applies it
/// to new camera elements, falling back to a default device and format when
/// the remembered one is not available.
/// </summary>
public sealed class CameraCreationPreferences
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Replaced as a whole array through Volatile, so Apply always reads one complete catalog
    /// without locking.
    /// </summary>
    private Device[] _devices = [];

    public CameraCreationPreferences(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public void UpdateDevices(IEnumerable<Device> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // ToArray copies the sequence, so later changes to the caller's collection do not reach
        // the snapshot.
        Volatile.Write(ref _devices, devices.ToArray());
    }

    public void Remember(Device device, Format format, CameraHardwareDto hardware)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(hardware);
        // On any failed check the earlier preference is left in place rather than cleared.
        if (string.IsNullOrWhiteSpace(device.Path)
            || !device.AvailableFormats.Contains(format)
            || !IsUsable(format)) return;

        _settings.NewCameraPreference = new CameraCreationPreference
        {
            DeviceId = device.Path,
            FriendlyName = device.Name,
            Width = format.Width,
            Height = format.Height,
            MinimumFps = format.MinFPS,
            MaximumFps = format.MaxFPS,
            PixelFormat = format.PixelFormat.ToString(),
            V4L2FourCc = format.V4L2FourCc,
            DeckLinkModeId = format.DeckLinkModeId,
            DeckLinkFieldDominance = format.DeckLinkFieldDominance,
            FrameRateNumerator = format.FrameRateNumerator,
            FrameRateDenominator = format.FrameRateDenominator,
            InputConnection = hardware.InputConnection
        };
    }

    public void Apply(CameraProperties properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var saved = _settings.NewCameraPreference;
        var devices = Volatile.Read(ref _devices);

        // The stored device path is tried first because it identifies the exact device.
        Device? matched = devices.FirstOrDefault(item => item.Path == saved?.DeviceId);
        if (matched is null && saved is not null && !string.IsNullOrWhiteSpace(saved.FriendlyName))
        {
            // Take(2) is enough to tell one match from many; two devices with the same name, such
            // as identical webcams, are ambiguous, so none is chosen by name.
            Device[] sameName = [.. devices.Where(item => item.Name == saved.FriendlyName).Take(2)];
            if (sameName.Length == 1) matched = sameName[0];
        }
        Device? device = matched ?? CameraDeviceHeuristics.PickDefault(devices);
        if (device is null) return;

        // The saved input is only reused for the device the preference came from, and only if it
        // is still a defined enum value.
        var inputConnection = saved is not null
            && matched is not null
            && Enum.IsDefined(saved.InputConnection)
            ? saved.InputConnection
            : CameraInputConnection.Default;
        var connection = SharedCameraSource.VideoConnectionOf(inputConnection);
        if (connection != CameraVideoConnection.None
            && (device.InputConnections & connection) == CameraVideoConnection.None)
        {
            // The saved input is not offered by this device; fall back to
            // the automatic selection below.
            inputConnection = CameraInputConnection.Default;
            connection = CameraVideoConnection.None;
        }
        // None means no explicit input, so formats are filtered by the device's own resolved
        // connection instead.
        if (connection == CameraVideoConnection.None)
            connection = device.ResolvedInputConnection;
        // A format passes if it is usable and either no connection applies, it declares none, or
        // it shares at least one connection flag with the chosen one.
        var usableFormats = device.AvailableFormats.Where(format =>
            IsUsable(format)
            && (connection == CameraVideoConnection.None
                || format.InputConnections == CameraVideoConnection.None
                || (format.InputConnections & connection) != 0)).ToArray();
        // Exact reuse is only tried on the remembered device; another device falls straight to the
        // preferred-format choice.
        var selected = saved is not null && matched is not null
            ? usableFormats.FirstOrDefault(format => Matches(saved, format))
            : null;
        if (selected is null)
        {
            selected = CameraSettingsViewModel.SelectPreferredCameraFormat(usableFormats);
            if (saved is not null)
                DiagnosticsLogger.Log("CameraCreationPreferences",
                    "Last camera/format is unavailable; using the current catalog's maximum supported format.");
        }
        // This can still be null when no format of the device passed the filter, leaving the
        // properties unchanged.
        if (selected is null) return;

        // The batch stays open until the method returns, after RaiseHardwareChanged has run.
        using var batch = properties.BeginBatch();
        properties.DeviceId = device.Path;
        properties.FriendlyName = device.Name;
        properties.FormatWidth = selected.Width;
        properties.FormatHeight = selected.Height;
        // The cast truncates, so 29.97 becomes 29; ExactFrameRate below keeps the full value, and
        // IsUsable keeps MaxFPS within int range.
        properties.FormatFps = (int)selected.MaxFPS;
        properties.Hardware.PixelFormat = selected.DisplayName;
        properties.Hardware.InputConnection = inputConnection;
        properties.Hardware.DeckLinkModeId = selected.DeckLinkModeId;
        properties.Hardware.DeckLinkFieldDominance = selected.DeckLinkFieldDominance;
        properties.Hardware.FrameRateNumerator = selected.FrameRateNumerator;
        properties.Hardware.FrameRateDenominator = selected.FrameRateDenominator;
        properties.Hardware.ExactFrameRate = selected.MaxFPS;
        properties.IsEnabled = true;
        properties.RaiseHardwareChanged();
    }

    /// <summary>
    /// Exact double comparison works because the saved rates were copied from a Format;
    /// InputConnection and device identity are not compared here.
    /// </summary>
    private static bool Matches(CameraCreationPreference saved, Format format)
        => format.Width == saved.Width
        && format.Height == saved.Height
        && format.MinFPS == saved.MinimumFps
        && format.MaxFPS == saved.MaximumFps
        && format.PixelFormat.ToString() == saved.PixelFormat
        && format.V4L2FourCc == saved.V4L2FourCc
        && format.DeckLinkModeId == saved.DeckLinkModeId
        && format.DeckLinkFieldDominance == saved.DeckLinkFieldDominance
        && format.FrameRateNumerator == saved.FrameRateNumerator
        && format.FrameRateDenominator == saved.FrameRateDenominator;

    /// <summary>
    /// Rejects zero sizes, NaN or infinite rates, negative minimums and ranges where the minimum
    /// exceeds the maximum.
    /// </summary>
    private static bool IsUsable(Format format)
        => format.Width > 0 && format.Height > 0
        && double.IsFinite(format.MinFPS) && double.IsFinite(format.MaxFPS)
        && format.MinFPS >= 0 && format.MaxFPS > 0
        && format.MinFPS <= format.MaxFPS
        && format.MaxFPS <= int.MaxValue;
}
