/*
 * Builds the slide list's item template and items panel in code rather than markup. Each item's
 * visual tree is a single content presenter that takes its content and layout values from the
 * templated item, and the items are stacked in a vertical virtualizing panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace CallaVia.Studio.Controls.Layout;

public partial class SlidesPanel
{
    private static ContentPresenter BuildContentPresenter(INameScope nameScope)
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        // Registered in the template's name scope so lookups by this name find the presenter.
        nameScope.Register("PART_ContentPresenter", presenter);

        // Template bindings pass the item's own values through, so background, padding and content
        // set on the item reach the presenter.
        presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        return presenter;
    }

    /// <summary>
    /// The container's whole visual tree is the presenter, with no border or other chrome around
    /// it.
    /// </summary>
    private static Control BuildSlideItemContainer(ListBoxItem item, INameScope nameScope) =>
        BuildContentPresenter(nameScope);

    /// <summary>
    /// Stacks slides top to bottom, realizing only those in view.
    /// </summary>
    private static VirtualizingStackPanel BuildSlidesItemsPanel() =>
        new() { Orientation = Orientation.Vertical };
}
