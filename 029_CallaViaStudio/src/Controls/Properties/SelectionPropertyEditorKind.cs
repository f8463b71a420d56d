/*
 * Editor kinds a selection property can use; Number is the zero default.
 */
namespace CallaVia.Studio.Controls.Properties;

enum SelectionPropertyEditorKind
{
    Number,
    Boolean,
    Text,
    FontFamily,
    Choice,
    Color,
    Action
}
