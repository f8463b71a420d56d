using System;

namespace CallaVia.Studio.Models;

/// <summary>
/// Camera preset with all effect parameters.
/// </summary>
/// <remarks>
/// Serialization: Use preset.ToDto() / CameraPreset.FromDto(dto) for JSON operations.
/// CreatedAt uses UTC kind to ensure consistent date representation.
/// </remarks>
public class CameraPreset
{
    /// <summary>
    /// Gets or sets the preset name.
    /// </summary>
    public string Name { get; set; } = "New Preset";

    /// <summary>
    /// Gets or sets the effects configuration.
    /// </summary>
    public CallaVia.Studio.Domain.Serialization.CameraEffectsDto Effects { get; set; } = new();

    /// <summary>
    /// Each format field stays null when it is unset or when an invalid value is assigned.
    /// </summary>
    private int? _rotation;
    private string? _deviceId;
    private string? _friendlyName;
    private int? _formatWidth;
    private int? _formatHeight;
    private int? _formatFps;
    private string? _pixelFormat;

    /// <summary>
    /// Rotation, degrees (clockwise): 0 / 90 / 180 / 270.
    /// </summary>
    public int? Rotation
    {
        get => _rotation;
        // Any other angle, including 360 or -90, is stored as null rather than being normalized.
        set => _rotation = value is 0 or 90 or 180 or 270 ? value : null;
    }

    /// <summary>
    /// Gets or sets the FFmpeg device identifier.
    /// </summary>
    public string? DeviceId
    {
        get => _deviceId;
        set => _deviceId = value;
    }

    /// <summary>
    /// Gets or sets the human-readable device name.
    /// </summary>
    public string? FriendlyName
    {
        get => _friendlyName;
        set => _friendlyName = value;
    }

    /// <summary>
    /// Gets or sets the desired video format width.
    /// </summary>
    public int? FormatWidth
    {
        get => _formatWidth;
        // Zero is kept and negatives become null. For example, -1 is stored as null and 0 stays 0.
        set => _formatWidth = value is >= 0 ? value : null;
    }

    /// <summary>
    /// Gets or sets the desired video format height.
    /// </summary>
    public int? FormatHeight
    {
        get => _formatHeight;
        set => _formatHeight = value is >= 0 ? value : null;
    }

    /// <summary>
    /// Gets or sets the desired video format frame rate.
    /// </summary>
    public int? FormatFps
    {
        get => _formatFps;
        set => _formatFps = value is >= 0 ? value : null;
    }

    /// <summary>
    /// Gets or sets the provider-specific pixel format, such as NV12 or YUYV422.
    /// </summary>
    public string? PixelFormat
    {
        get => _pixelFormat;
        set => _pixelFormat = value;
    }

    /// <summary>
    /// DeckLink-native mode identity; null when no mode was chosen.
    /// </summary>
    public uint? DeckLinkModeId { get; set; }
    /// <summary>
    /// These values are stored and copied as given, with no validation.
    /// </summary>
    public uint? DeckLinkFieldDominance { get; set; }
    public long? FrameRateNumerator { get; set; }
    public long? FrameRateDenominator { get; set; }
    public double? ExactFrameRate { get; set; }

    /// <summary>
    /// Gets the preset creation timestamp.
    /// </summary>
    /// <remarks>
    /// Defaults to DateTime.UtcNow for correct serialization.
    /// </remarks>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Converts to serializable DTO.
    /// </summary>
    /// <returns>A new CameraPresetDto object.</returns>
    public CallaVia.Studio.Domain.Serialization.CameraPresetDto ToDto()
    {
        return new CallaVia.Studio.Domain.Serialization.CameraPresetDto
        {
            Name = Name,
            Effects = Effects,
            Rotation = Rotation,
            DeviceId = DeviceId,
            FriendlyName = FriendlyName,
            FormatWidth = FormatWidth,
            FormatHeight = FormatHeight,
            FormatFps = FormatFps,
            DeckLinkModeId = DeckLinkModeId,
            DeckLinkFieldDominance = DeckLinkFieldDominance,
            FrameRateNumerator = FrameRateNumerator,
            FrameRateDenominator = FrameRateDenominator,
            ExactFrameRate = ExactFrameRate,
            PixelFormat = PixelFormat,
            CreatedAt = CreatedAt
        };
    }

    /// <summary>
    /// Creates a preset from DTO.
    /// </summary>
    /// <param name="dto">The DTO to convert from.</param>
    /// <returns>A new CameraPreset instance.</returns>
    public static CameraPreset FromDto(CallaVia.Studio.Domain.Serialization.CameraPresetDto dto)
    {
        // Values go through the property setters, so out-of-range rotation or negative format
        // values in the DTO come back as null.
        return new CameraPreset
        {
            Name = dto.Name,
            Effects = dto.Effects ?? new CallaVia.Studio.Domain.Serialization.CameraEffectsDto(),
            Rotation = dto.Rotation,
            DeviceId = dto.DeviceId,
            FriendlyName = dto.FriendlyName,
            FormatWidth = dto.FormatWidth,
            FormatHeight = dto.FormatHeight,
            FormatFps = dto.FormatFps,
            DeckLinkModeId = dto.DeckLinkModeId,
            DeckLinkFieldDominance = dto.DeckLinkFieldDominance,
            FrameRateNumerator = dto.FrameRateNumerator,
            FrameRateDenominator = dto.FrameRateDenominator,
            ExactFrameRate = dto.ExactFrameRate,
            PixelFormat = dto.PixelFormat,
            CreatedAt = dto.CreatedAt
        };
    }
}
