/*
 * Adds a helper to WorkstationSettingsPanel that builds a TextBlock whose text is bound to a given
 * path and cut off with a trailing ellipsis when it does not fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Domain;
using SkiaSharp;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Project;
using MatIcon = Material.Icons.Avalonia.MaterialIcon;

namespace CallaVia.Studio.Controls.Properties;

public partial class WorkstationSettingsPanel : UserControl
{
    private static TextBlock CreateTrimmedTextBlock(string bindingPath)
    {
        var textBlock = new TextBlock();
        // The path is resolved against the TextBlock's DataContext, which it inherits from
        // wherever it is placed.
        textBlock.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        return textBlock;
    }
}
