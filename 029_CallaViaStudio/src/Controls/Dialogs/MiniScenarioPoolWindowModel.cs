/*
 * Wraps a fixed array of catalog entries for display and pairs a pool action with an optional path
 * as a selection.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.Controls.Dialogs;

internal sealed class MiniScenarioPoolWindowModel
{
    internal MiniScenarioPoolWindowModel(ImmutableArray<MiniScenarioCatalogEntry> entries)
    {
        Entries = entries;
    }

    public ImmutableArray<MiniScenarioCatalogEntry> Entries { get; }
}

/// <summary>
/// Path defaults to null, so a selection can carry an action alone.
/// </summary>
internal sealed record MiniScenarioPoolSelection(
    MiniScenarioPoolAction Action,
    string? Path = null);
