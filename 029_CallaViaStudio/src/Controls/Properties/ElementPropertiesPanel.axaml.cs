/*
 * Picks the editor shown for the properties content: a selection gets the selection panel, and
 * image properties with a positive page number get the PDF page panel; anything else falls to the
 * existing templates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

public partial class ElementPropertiesPanel : UserControl
{
    public ElementPropertiesPanel()
    {
        InitializeComponent();
        PropertiesContent.DataTemplates.Insert(0, new FuncDataTemplate<ElementPropertySelection>(
            selection => selection is not null,
            (_, _) => new SelectionElementPropertiesPanel()));
        // Inserting at index zero places this template before the selection one added above, so it
        // is tried first.
        PropertiesContent.DataTemplates.Insert(0, new FuncDataTemplate<ImageProperties>(
            properties => properties is not null && properties.PageNumber > 0,
            (_, _) => new PdfPagePropertiesPanel()));
    }
}
