using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;

namespace CallaVia.Studio.Serialization
{
    /// <summary>
    /// UI implementation of <see cref="IElementFactory"/> with type registry support
    /// </summary>
    public class UIElementFactory : IElementFactory
    {
        /// <summary>
        /// Resolve rich-text halos for imported scene elements before their snapshot baseline is recorded.
        /// </summary>
        public SceneElementDto PrepareForDeserialization(SceneElementDto dto, Size2D slideSize)
        {
            // Only text elements carry rich-text HTML; every other type passes through unchanged,
            // and so does the same DTO instance.
            if (!string.Equals(dto.Type, "text", StringComparison.OrdinalIgnoreCase))
                return dto;

            // A missing or empty "html" property leaves nothing to resolve, so the DTO is returned
            // as is.
            if (dto.Properties?.GetValueOrDefault("html") is not string html || html.Length == 0)
                return dto;

            // Copy the properties so the mapper's writes never reach the caller's DTO when nothing
            // changed.
            var properties = new Dictionary<string, object?>(dto.Properties!);
            // The scale is slide width over 1280, so a 1920-wide slide gives 1.5 and a 1280-wide
            // slide gives 1.0.
            float multiplier = ImportedSceneMapper.ApplyRichTextHtml(
                properties, html, (float)(slideSize.Width / 1280.0), new DiagnosticsImportLog(),
                "элемент " + dto.Id, out bool changed, true);
            // Returning the original DTO keeps reference identity when the HTML produced no
            // change.
            if (!changed) return dto;

            // The returned multiplier folds into the element opacity, so 0.8 opacity with a 0.5
            // multiplier becomes 0.4.
            return dto with
            {
                Properties = properties,
                Opacity = dto.Opacity * multiplier,
            };
        }

        /// <summary>
        /// Create an element from DTO using the type registry
        /// </summary>
        public SceneElement? CreateElement(SceneElementDto dto, Size2D slideSize)
        {
            // A DTO without a type cannot be resolved through the registry, so it yields no
            // element and logs no warning.
            if (string.IsNullOrEmpty(dto.Type))
                return null;

            var bounds = new Rect2D(dto.X, dto.Y, dto.Width, dto.Height);
            var properties = dto.Properties ?? new Dictionary<string, object?>();

            // Normalize legacy type names to current names understood by ElementTypeRegistry.
            //  - "gif"      → "image"  (GifElement was unified with ImageElement; анимированный GIF
            //                 сам определяется по content type при загрузке)
            //  - "3d"       → "model3d" (3D model element registered under its real name; legacy
            //                 packages still use the short alias "3d")
            //  - "video-call" → "webrtc_source" (WebRTC VideoCall element registered under the
            //                 canonical name the palette/editor uses; legacy packages used the
            //                 shorter alias "video-call")
            var typeName = NormalizeTypeName(dto.Type, properties);

            // The registry returns null for unknown type names; that case is logged below and the
            // element is dropped.
            var element = ElementTypeRegistry.Instance.CreateElement(typeName, properties, bounds, slideSize, dto.Id);
            if (element is not null)
            {
                // Base properties are applied after construction, so a non-empty DTO id overrides
                // whatever id the registry assigned.
                ApplyBaseProperties(element, dto);
                if (element.Properties is MediaProperties mediaProps)
                {
                    // "audioVolume" is the dedicated scene audio mixer volume. Older builds only
                    // stored media volume in the media properties blob, so restore that value as
                    // a fallback while leaving audioVolume as the canonical timeline mute/level
                    // state for audio, video and WebRTC elements.
                    if (!properties.ContainsKey("audioVolume")
                        && properties.ContainsKey("volume"))
                        element.AudioVolume = (float)mediaProps.Volume;

                    // "audioMonitoring" is the per-listening-point routing (new, stored as int);
                    // older/unknown scenes fall back to the prior default of Mixed routing on
                    // every point, so loading them behaves the way the scene was created.
                    if (!properties.ContainsKey("audioRouting")
                        && !properties.ContainsKey("audioMonitoring"))
                        element.AudioMonitoring = AudioMonitoring.Mixed;
                }
            }
            else
            {
                // An unknown type is a warning rather than an exception, so one bad element never
                // blocks the rest of the scene from opening.
                DiagnosticsLogger.Warn(
                    "UIElementFactory",
                    $"неизвестный тип элемента '{dto.Type}' (id {dto.Id}) — элемент пропущен при открытии");
            }

            return element;
        }

        private static string NormalizeTypeName(string type, Dictionary<string, object?> properties)
        {
            if (string.Equals(type, "gif", StringComparison.OrdinalIgnoreCase))
                return "image";

            if (string.Equals(type, "3d", StringComparison.OrdinalIgnoreCase))
                return "model3d";

            if (string.Equals(type, "video-call", StringComparison.OrdinalIgnoreCase))
                return "webrtc_source";

            if (string.Equals(type, "screenCapture", StringComparison.OrdinalIgnoreCase))
                return "screen_capture";

            // Every name besides the aliases above and "media" passes through unchanged, casing
            // included.
            if (!string.Equals(type, "media", StringComparison.OrdinalIgnoreCase))
                return type;

            // "media" splits on its "kind" property; anything other than "audio", including a
            // missing or non-string kind, becomes "video".
            var kind = properties != null && properties.TryGetValue("kind", out var k) && k is string s
                ? s
                : string.Empty;
            return string.Equals(kind, "audio", StringComparison.OrdinalIgnoreCase) ? "audio" : "video";
        }

        private static void ApplyBaseProperties(SceneElement element, SceneElementDto dto)
        {
            // A null or empty id keeps the id the element already has rather than blanking it.
            if (!string.IsNullOrEmpty(dto.Id))
                element.Id = dto.Id;

            element.ZIndex = dto.ZIndex;
            element.IsVisible = dto.IsVisible;
            element.Opacity = (float)dto.Opacity;
            element.Rotation = (float)dto.Rotation;
        }
    }
}
