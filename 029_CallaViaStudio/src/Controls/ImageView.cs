using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>Image element view: the view model's image, stretched and rotated as it says.</summary>
public class ImageView : UserControl
{
    public ImageView()
    {
        var image = new Image { RenderTransformOrigin = RelativePoint.Center };
        image.Bind(Image.SourceProperty, new Binding(nameof(ImageViewModel.Image)));
        image.Bind(Image.StretchProperty, new Binding(nameof(ImageViewModel.Stretch)));
        image.Bind(IsVisibleProperty, new Binding(nameof(ImageViewModel.IsSupported)));
        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, new Binding(nameof(ImageViewModel.Rotation)));
        image.RenderTransform = rotate;

        var unsupported = new UnsupportedElementView();
        unsupported.Bind(IsVisibleProperty, new Binding("!" + nameof(ImageViewModel.IsSupported)));

        var grid = new Grid();
        grid.Children.Add(image);
        grid.Children.Add(unsupported);
        Content = grid;
    }

    public ImageView(ImageViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
