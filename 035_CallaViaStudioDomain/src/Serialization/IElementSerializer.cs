using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Serialization;

    public interface IElementSerializer
    {
        /// <summary>
        /// Returns a DTO describing the element, or null if the element type
        /// is not supported by this serializer.
        /// </summary>
        SceneElementDto? SerializeElement(SceneElement element);
    }
