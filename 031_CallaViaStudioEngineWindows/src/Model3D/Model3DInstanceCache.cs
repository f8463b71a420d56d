/*
 * Declares sequential-layout structs whose fields match native 3D model structs field for field.
 * They carry texture and geometry byte counts, pairs of native pointers, asset counts, material
 * values, per-index material overrides, render settings and a frame descriptor. Every field is a
 * uint, float, ulong or nint, so each struct is blittable and crosses the native boundary without
 * conversion.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// Two uints then two ulongs: offsets 0, 4, 8 and 16, for 24 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DTextureInfoAbi
{
    internal uint Quality;
    internal uint MaximumMipDrop;
    internal ulong TextureBytes;
    internal ulong GeometryBytes;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DAlias
{
    /// <summary>
    /// nint fields are 8 bytes in a 64-bit process and 4 bytes in a 32-bit one, so this struct is
    /// 16 or 8 bytes.
    /// </summary>
    internal nint Source;
    internal nint Relative;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DAssetInfo
{
    internal uint Materials;
    internal uint Meshes;
    internal uint Textures;
    internal uint Cameras;
    internal uint Lights;
    internal uint Animations;
}

/// <summary>
/// Field order is the layout, so reordering, inserting or removing a field shifts every offset
/// after it. All 25 fields are 4 bytes, giving 100 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DMaterialInfo
{
    internal float Red;
    internal float Green;
    internal float Blue;
    internal float Opacity;
    internal float Metallic;
    internal float Roughness;
    internal float AlphaCutoff;
    /// <summary>
    /// DoubleSided, AlphaMode, Textures and Unlit are uint rather than bool, which keeps the struct
    /// blittable with fixed 4-byte fields.
    /// </summary>
    internal uint DoubleSided;
    internal uint AlphaMode;
    internal uint Textures;
    internal float EmissiveRed;
    internal float EmissiveGreen;
    internal float EmissiveBlue;
    internal float EmissiveIntensity;
    internal float NormalScale;
    internal float OcclusionStrength;
    internal uint Unlit;
    internal float Ior;
    internal float SpecularWeight;
    internal float SpecularRed;
    internal float SpecularGreen;
    internal float SpecularBlue;
    internal float Clearcoat;
    internal float ClearcoatRoughness;
    internal float ClearcoatNormalScale;
}

/// <summary>
/// There are 27 four-byte fields, giving 108 bytes. Shared fields sit in a different order than in
/// NativeModel3DMaterialInfo: Metallic is the 12th field here but the 5th there, so values cannot
/// be copied between the two by offset.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DMaterialOverrideInfo
{
    internal uint Index;
    internal float Red;
    internal float Green;
    internal float Blue;
    internal float Opacity;
    internal float AlphaCutoff;
    internal uint DoubleSided;
    internal uint AlphaMode;
    internal uint Visible;
    internal uint Reserved;
    internal uint SurfaceFlags;
    internal float Metallic;
    internal float Roughness;
    internal float EmissiveRed;
    internal float EmissiveGreen;
    internal float EmissiveBlue;
    internal float EmissiveIntensity;
    internal float NormalScale;
    internal float OcclusionStrength;
    internal float Ior;
    internal float SpecularWeight;
    internal float SpecularRed;
    internal float SpecularGreen;
    internal float SpecularBlue;
    internal float Clearcoat;
    internal float ClearcoatRoughness;
    internal float ClearcoatNormalScale;
}

/// <summary>
/// Four floats then two uints, giving 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DRenderSettingsInfo
{
    internal float EnvironmentIntensity;
    internal float DirectLightIntensity;
    internal float EnvironmentRotation;
    internal float ExposureEv;
    internal uint ToneMapping;
    internal uint Flags;
}

/// <summary>
/// Four uints then four ulongs sit at offsets 0 to 12 and 16 to 40, 48 bytes in all. There is no
/// padding, because the first ulong falls on an 8-byte boundary.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeModel3DFrame
{
    internal uint Size;
    internal uint Backend;
    internal uint Width;
    internal uint Height;
    internal ulong Lease;
    internal ulong Version;
    internal ulong Epoch;
    internal ulong Resource;
}
