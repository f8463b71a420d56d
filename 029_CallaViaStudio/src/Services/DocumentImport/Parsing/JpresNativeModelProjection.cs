/*
 * Adds each scene's native 3D model elements to a per-scene element list keyed by scene id. Bounds
 * are converted from pixels to fractions of a 1920x1080 canvas, and the group id and lock flag are
 * stored as JSON properties. The dictionary must already hold an entry for every scene, or the
 * indexer throws. A model without a readable source object aborts the whole export with
 * NotSupportedException.
 */
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static class JpresNativeModelProjection
{
    internal static void Append(Project project,
        Dictionary<Guid, IReadOnlyList<Element>> elements)
    {
        foreach (var scene in project.Scenes)
        {
            // The list is copied, the models are added to the copy, and the copy then replaces the
            // dictionary entry for that scene.
            var projected = elements[scene.Metadata.Id].ToList();
            foreach (var source in scene.Elements.Where(element =>
                element.Properties is NativeModel3DProperties))
            {
                if (JpresSourceData.ReadObject(source) is null)
                    throw new NotSupportedException("Экспорт JPRES: нативная 3D-модель без исходного объекта Eldalor требует преобразования камеры и комплекта ресурсов.");
                // X 960 becomes 0.5 and Height 540 becomes 0.5. A null GroupId is stored as an
                // empty string.
                projected.Add(new Element {
                    Id = StableSerializedIdentity.ToInternalGuid(source.Id), SourceId = source.Id, SlideId = scene.Metadata.Id,
                    Type = ElementType.Model3D, Bounds = new ElementBounds(source.Bounds.X / 1920.0, source.Bounds.Y / 1080.0,
                    source.Bounds.Width / 1920.0, source.Bounds.Height / 1080.0, source.Rotation), IsVisible = source.IsVisible,
                    Opacity = source.Opacity, ZIndex = source.ZIndex, PropertiesJson = System.Text.Json.JsonSerializer.Serialize(
                        new Dictionary<string, object?> { ["groupId"] = source.GroupId ?? string.Empty, ["lock"] = source.IsLocked })
                });
            }
            elements[scene.Metadata.Id] = projected;
        }
    }
}
