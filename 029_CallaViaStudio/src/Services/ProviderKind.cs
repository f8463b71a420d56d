namespace CallaVia.Studio.Services;

/// <summary>
/// Describes who owns a ProviderHandle produced by IFrameGeneratorRegistry.
/// Configuration-listed providers all use SharedProvider; native DLL deployment cannot restrict
/// an already loaded module, so absence from Services:ExternalProviders rejects registration.
/// </summary>
public enum ProviderKind
{
    /// <summary>No provider (default handle / empty registry).</summary>
    None,

    /// <summary>
    /// Kept so existing values still compile; new code should not produce it.
    /// </summary>
    [Obsolete("Image/Pdf are canvas-rendered and no longer require a frame provider.")]
    OwnedImage,

    /// <summary>
    /// Animated images now render as Image elements.
    /// </summary>
    [Obsolete("Animated images are Image elements rendered by ImageCanvasRenderer.")]
    OwnedGif,

    /// <summary>Provider registered by MCP tools or other shared services. Never disposed by this handle.</summary>
    Shared
}
