/*
 * Holds one command's title, description and example strings for display.
 */
using System.Collections.Generic;

namespace CallaVia.Studio.ViewModels;

public sealed record AliceCommandDisplayItem(string Title, string Description, IReadOnlyList<string> Examples);
