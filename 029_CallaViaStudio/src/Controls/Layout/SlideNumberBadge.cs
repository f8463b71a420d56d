/*
 * Shows "#n" for a Scene data context, where n is the one-based index that the nearest ancestor
 * SlidesPanel resolves for it, and empty text otherwise. The badge refreshes when its data context
 * changes and when the panel raises SlideNumbersChanged. That subscription exists only while the
 * badge is attached to the visual tree.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia;

namespace CallaVia.Studio.Controls.Layout
{
    public sealed class SlideNumberBadge : TextBlock
    {
        private SlidesPanel? _panel;

        public SlideNumberBadge()
        {
            IsHitTestVisible = false;
            DataContextChanged += Refresh;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _panel = this.FindAncestorOfType<SlidesPanel>();
            if (_panel != null)
            {
                _panel.SlideNumbersChanged += Refresh;
            }

            // Refreshes on attach because the panel, and so the index, is only known once the
            // badge is in the tree.
            Refresh(this, EventArgs.Empty);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_panel != null)
            {
                _panel.SlideNumbersChanged -= Refresh;
            }

            _panel = null;
            base.OnDetachedFromVisualTree(e);
        }

        private void Refresh(object? sender, EventArgs e)
        {
            // With no panel, or a negative index from it, the result stays -1 and the text is
            // cleared.
            int index = DataContext is CallaVia.Studio.Domain.Project.Scene scene
                ? _panel?.ResolveSceneIndex(scene) ?? -1
                : -1;
            Text = index >= 0
                ? "#" + (index + 1).ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }
}
