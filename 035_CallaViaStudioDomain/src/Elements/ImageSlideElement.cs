/*
 * Represents an image on a slide as a path plus a stretch mode; both setters go through the base
 * SetProperty, so they raise change notifications. Its two overrides extend the base export and
 * import. The base class first writes or reads the bounds keys, then calls these to add or read
 * the image entries.
 */
using Avalonia;
using Avalonia.Media;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Элемент слайда для изображения
/// </summary>
public class ImageSlideElement : BaseSlideElement
{
    #region Fields
    
    private string _imagePath = string.Empty;
    private Stretch _stretch = Stretch.Uniform;
    
    #endregion

    #region Properties

    public string ImagePath { get => _imagePath; set => SetProperty(ref _imagePath, value); }
    public Stretch Stretch { get => _stretch; set => SetProperty(ref _stretch, value); }

    #endregion

    #region Drawing Methods

    public override void Draw(DrawingContext context, bool isSelected)
    {
        if (!IsVisible) return;
    }

    #endregion

    #region Serialization

    protected override void ExportTypeSpecificProperties(Dictionary<string, object> properties)
    {
        properties["imagePath"] = ImagePath;
        // The enum is stored by name, so Stretch.Uniform is exported as the string "Uniform" and
        // read back with Enum.TryParse.
        properties["stretch"] = Stretch.ToString();
    }

    protected override void ImportTypeSpecificProperties(Dictionary<string, object> properties)
    {
        // A missing key or a value that is not a string leaves the current path unchanged.
        if (properties.TryGetValue("imagePath", out var imagePath) && imagePath is string path)
            ImagePath = path;
            
        // The stretch mode changes only when the value is a string that parses to a Stretch
        // member; otherwise the current mode is kept.
        if (properties.TryGetValue("stretch", out var stretch) && stretch is string stretchStr &&
            Enum.TryParse<Stretch>(stretchStr, out var stretchValue))
            Stretch = stretchValue;
    }

    #endregion
}
