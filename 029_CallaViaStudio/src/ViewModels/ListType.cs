/*
 * Identifies the list style of text: none, bulleted or numbered.
 */
using CallaVia.Studio.Models;

namespace CallaVia.Studio.ViewModels;

public enum ListType
{
    None,
    Bulleted,
    Numbered
}
