/*
 * Names where an interactive key press is routed; None is the default.
 */
namespace CallaVia.Studio.Controls;

enum InteractiveKeyRoute
{
    None,
    ApplicationShortcut,
    InteractiveElement,
    ElementControls
}
