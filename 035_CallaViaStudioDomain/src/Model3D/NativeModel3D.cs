using System;
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Model3D;

/// <summary>Describes deterministic parametric surface generation without storing evaluated geometry.</summary>
public sealed record NativeModel3DSurfaceSettings
    : IEquatable<NativeModel3DSurfaceSettings>
{
    public string Expression { get; init; } = "sin(x) + cos(y)";

    public double XMin { get; init; } = -4d;

    public double XMax { get; init; } = 4d;

    public double YMin { get; init; } = -4d;

    public double YMax { get; init; } = 4d;

    /// <summary>
    /// Mesh resolution used when Rows or Columns is left null.
    /// </summary>
    public int Segments { get; init; } = 64;

    public int? Rows { get; init; }

    public int? Columns { get; init; }

    public bool PreserveCoordinates { get; init; }

    public ColorRgba ColorFrom { get; init; } = new ColorRgba(226, 232, 240, 255);

    public ColorRgba ColorTo { get; init; } = new ColorRgba(59, 130, 246, 255);
}

/// <summary>Reports diagnostic material texture descriptors for a loaded native model without exposing file contents.</summary>
/// <remarks>Positive quality values identify square mip-zero texture maps. Quality zero means no texture map was requested, so <see cref="MaximumMipDrop"/> must be zero.</remarks>
public sealed record NativeModel3DTextureInfo
    : IEquatable<NativeModel3DTextureInfo>
{
    public NativeModel3DTextureInfo(
        int quality,
        uint maximumMipDrop,
        ulong textureBytes,
        ulong geometryBytes)
    {
        // Quality 1 is accepted alongside the power-of-two sizes; zero means no texture map was
        // requested.
        bool qualityIsValid = quality is 0 or 1 or 512 or 1024 or 2048 or 4096;
        // The geometry check subtracts from the cap, so it cannot overflow; texture plus geometry
        // stays within 0x2000_0000 bytes.
        if (!qualityIsValid
            || maximumMipDrop > 16
            || textureBytes > 0x2000_0000UL
            || geometryBytes > 0x2000_0000UL - textureBytes
            || (quality == 0 && maximumMipDrop != 0))
        {
            // Every failed condition is reported against quality, even when another argument
            // caused it.
            throw new ArgumentOutOfRangeException(nameof(quality), "Invalid native texture receipt.");
        }

        Quality = quality;
        MaximumMipDrop = maximumMipDrop;
        TextureBytes = textureBytes;
        GeometryBytes = geometryBytes;
    }

    public int Quality { get; }

    public uint MaximumMipDrop { get; }

    public ulong TextureBytes { get; }

    public ulong GeometryBytes { get; }
}
