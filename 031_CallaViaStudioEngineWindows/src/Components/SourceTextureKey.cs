/*
 * Identifies one layer of a source's texture, defaulting to primary.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

public readonly record struct SourceTextureKey(
    int SourceId,
    SourceTextureLayer Layer = SourceTextureLayer.Primary);
