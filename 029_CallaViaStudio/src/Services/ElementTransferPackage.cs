using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>Client clipboard/template DTO; element JSON matches <see cref="ProjectCodec"/>.</summary>
public sealed record ElementTransferPackage(
    string Kind,
    int Version,
    double BaseWidth,
    double BaseHeight,
    List<ElementTransferItem> Items,
    List<AnimationEntryDto> Animations,
    IReadOnlyList<AudioBusDefinition>? AudioBuses = null);
