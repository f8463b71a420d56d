/*
 * Builds a TextBlock whose text is bound to the given property path on its data context and wraps
 * onto several lines.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Properties;

public partial class CameraSettingsPanel : UserControl
{
    private static TextBlock BuildWrappedTextBlock(string propertyPath)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
        // Without wrapping, long bound values stay on one line past the panel's width.
        textBlock.TextWrapping = TextWrapping.Wrap;
        return textBlock;
    }
}
