using System.Collections.Immutable;
using CallaVia.Studio.Domain.Audio;

namespace CallaVia.Studio.Services;

/// <summary>
/// One copy of slides on the slide clipboard: the format version, the copy's id, the serialized
/// scenes in deck order and the audio buses their elements route to.
/// </summary>
public sealed record SlideClipboardPayload(
    int FormatVersion,
    Guid PayloadId,
    ImmutableArray<SlideClipboardScenePayload> Scenes,
    IReadOnlyList<AudioBusDefinition> AudioBuses)
{
    /// <summary>The document the slides were copied from; pasting back into it keeps resource paths.</summary>
    public Guid? SourceDocumentSessionId { get; init; }
}
