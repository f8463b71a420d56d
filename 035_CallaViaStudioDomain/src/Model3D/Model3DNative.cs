namespace CallaVia.Studio.Domain.Model3D;

/// <summary>Native glTF renderer's tone-mapping operator.</summary>
public enum NativeModel3DToneMapping { None, KhronosNeutral }

/// <summary>glTF alpha mode.</summary>
public enum NativeModel3DAlphaMode { Opaque, Mask, Blend }

/// <summary>
/// Portable primitive shape; renderers generate geometry with their own asset-free
/// tessellation.
/// </summary>
public enum NativeModel3DPrimitiveShape { Cube, Sphere, Cylinder, Cone, Torus }

/// <summary>
/// Native glTF texture-slot bits this renderer honors. Extension-bearing slots
/// are deliberately grouped so a partial specular subset can never be mistaken
/// for complete KHR_materials_specular support.
/// </summary>
[System.Flags]
public enum NativeModel3DTextureChannels
{
    /// <summary>
    /// Flag values combine as a bit mask; a renderer honoring base color and normal reports 0b11,
    /// which is 3.
    /// </summary>
    None = 0,
    BaseColor = 1 << 0,
    Normal = 1 << 1,
    Metallic = 1 << 2,
    Roughness = 1 << 3,
    Occlusion = 1 << 4,
    Emissive = 1 << 5,
    /// <summary>
    /// The two specular bits are grouped as one extension subset, so check both before treating
    /// specular as supported.
    /// </summary>
    SpecularWeight = 1 << 6,
    SpecularColor = 1 << 7,
    Clearcoat = 1 << 8,
    ClearcoatRoughness = 1 << 9,
    ClearcoatNormal = 1 << 10,
}
