namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// A typed UI-thread wait ticket for the preview owner's double-buffered external image
/// protocol.
/// </summary>
internal readonly record struct PreviewExternalImageWaitTicket(
    int Slot,
    long Generation)
{
    /// <summary>
    /// Packs the generation above the low 3 bits and places the slot there; for example Generation
    /// 2 and Slot 1 give 17. The slot is widened through uint, so it does not sign-extend.
    /// </summary>
    internal long Identity => (Generation << 3) | (uint)Slot;
}
