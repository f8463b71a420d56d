using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Factory interface for creating scene elements from DTOs
/// </summary>
public interface IElementFactory {
    /// <summary>
    /// Create element instance from DTO
    /// </summary>
    SceneElement CreateElement(SceneElementDto dto, Size2D slideSize);

    /// <summary>
    /// Prepare a DTO before deserialization. By default the DTO is returned unchanged.
    /// </summary>
    SceneElementDto PrepareForDeserialization(SceneElementDto dto, Size2D slideSize) => dto;
}
