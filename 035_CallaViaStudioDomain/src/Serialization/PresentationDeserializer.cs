/*
 * Builds the domain Presentation from a deserialized PresentationDto. Slides are created in the
 * order the DTO lists them, and every slide takes the presentation's base size. Each element DTO
 * is handed to the injected IElementFactory, which decides what element, if any, to create.
 * ElementAnimationDto carries animation settings under JSON property names, with a default for
 * each property the JSON leaves out.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Avalonia;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Serialization
{
    /// <summary>
    /// 动画信息DTO
    /// </summary>
    public record ElementAnimationDto
    {
        /// <summary>
        /// When the JSON omits a property, the System.Text.Json deserializer leaves these
        /// initializers in place, so an empty object yields an enabled FadeIn with duration 300,
        /// delay 0 and order 0.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; init; } = "FadeIn";

        [JsonPropertyName("duration")]
        public int Duration { get; init; } = 300;

        [JsonPropertyName("delay")]
        public int Delay { get; init; } = 0;

        [JsonPropertyName("isEnabled")]
        public bool IsEnabled { get; init; } = true;

        [JsonPropertyName("order")]
        public int Order { get; init; } = 0;
    }

    /// <summary>
    /// 演示文稿反序列化器
    /// </summary>
    public class PresentationDeserializer
    {
        private readonly IElementFactory _elementFactory;

        public PresentationDeserializer(IElementFactory elementFactory)
        {
            // The factory is required because CreateSlide uses it for every element.
            _elementFactory = elementFactory ?? throw new ArgumentNullException(nameof(elementFactory));
        }

        public Presentation.Presentation CreatePresentation(PresentationDto dto)
        {
            var presentation = new Presentation.Presentation
            {
                Title = dto.Title
            };

            foreach (var slideDto in dto.Slides)
            {
                // The slide is sized from the presentation-wide BaseSize, so any per-slide size
                // the DTO may carry has no effect here.
                var slide = CreateSlide(slideDto, dto.BaseSize);
                presentation.AddSlide(slide);
            }

            return presentation;
        }

        private Slide CreateSlide(SlideDto dto, SizeDto baseSize)
        {
            // 使用基础尺寸
            Size slideSize = new Size(baseSize.Width, baseSize.Height);

            var metadata = new SlideMetadata
            {
                Id = Guid.TryParse(dto.Id, out var id) ? id : Guid.NewGuid(),
                Title = dto.Title,
                Size = slideSize,
                BackgroundResource = dto.BackgroundResource  // 直接使用资源引用
            };

            var slide = new Slide(metadata);

            // 创建所有元素，IElementFactory会根据类型决定是否延迟加载
            foreach (var dtoElement in dto.Elements.OrderBy(e => e.ZIndex))
            {
                // Elements are added in ascending ZIndex order, and OrderBy is stable, so two
                // elements with ZIndex 2 keep their DTO order. The factory also gets the slide
                // size, for example to turn relative geometry into absolute geometry.
                var element = _elementFactory.CreateElement(dtoElement, slideSize);
                // A null from the factory drops that element silently, and the remaining elements
                // are still added.
                if (element != null)
                {
                    slide.AddElement(element);
                }
            }

            return slide;
        }


    }
}
