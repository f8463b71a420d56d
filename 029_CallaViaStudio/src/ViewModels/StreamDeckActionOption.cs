/*
 * Immutable record describing one selectable action: an identifier, the text shown for it, an
 * optional default argument, and flags for whether it takes an argument or a page target.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Threading;
using Material.Icons;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine;
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Record equality compares all five values, so same-identifier options with different display text
/// are unequal.
/// </summary>
public sealed record StreamDeckActionOption(
    string ActionId,
    string DisplayName,
    string? DefaultArgument = null,
    bool UsesArgument = false,
    bool UsesPageTarget = false)
{
    /// <summary>
    /// Returns the user-facing action name for Stream Deck menus and bindings.
    /// </summary>
    public override string ToString() => DisplayName;
}
