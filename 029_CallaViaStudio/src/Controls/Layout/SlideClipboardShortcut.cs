/*
 * The two slide clipboard shortcuts: copy and paste.
 */
namespace CallaVia.Studio.Controls.Layout;

enum SlideClipboardShortcut
{
    Copy,
    Paste
}
