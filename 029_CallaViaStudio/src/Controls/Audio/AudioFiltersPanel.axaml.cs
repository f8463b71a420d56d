using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Audio;

/// <summary>
/// Audio filter chain editor, scoped to a single channel's ordered
/// filter list.
///
/// All mutation flows through <see cref="AudioChannelViewModel"/>'s
/// filter methods; this code-behind only routes the menu and button
/// events to them.
/// </summary>
public partial class AudioFiltersPanel : UserControl
{
    public AudioFiltersPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void, so the refresh runs after base loading without holding up the panel; the handler
    /// runs on every load, including re-attach to the visual tree.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await DependencyAvailability.Instance.RefreshAsync();
    }

    /// <summary>
    /// Refreshing again on open lets add-ons installed while the panel was open show up without
    /// reloading it.
    /// </summary>
    private async void OnDenoiseDropdownOpened(object? sender, EventArgs e)
    {
        await DependencyAvailability.Instance.RefreshAsync();
    }

    private void OnRetryDenoiseClick(object? sender, RoutedEventArgs e)
    {
        // The retry button's DataContext is the denoise filter row itself, not the channel view
        // model.
        if (sender is Button { DataContext: DenoiseFilter filter })
        {
            filter.RetryBackend();
        }
    }

    private void OnAddGainClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        try
        {
            vm.AddGainFilter();
        }
        catch (Exception)
        {
            // Keep the panel quiet — there's no log surface at this level.
        }
    }

    private void OnAddNoiseGatePresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        if (sender is not MenuItem { Tag: string tag })
        {
            return;
        }
        // Tag = "openThresholdDb,closeThresholdDb" — invariant-culture parse for
        // safety against locales with comma decimal separators.
        try
        {
            var parts = tag.Split(',');
            // Any other count, including a tag with no comma, adds nothing and gives no feedback;
            // "-26,-32" parses to open at -26 dB and close at -32 dB.
            if (parts.Length != 2) return;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold)) return;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var close)) return;
            vm.AddNoiseGateFilter(threshold, close);
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnAddCompressorPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        if (sender is not MenuItem { Tag: string tag })
        {
            return;
        }
        // Tag = "ratio,thresholdDb,attackMs,releaseMs,makeupGainDb"
        try
        {
            var parts = tag.Split(',');
            // Attack and release are parsed as integers, so a tag like "4,-18,5.5,100,3" stops
            // here without adding a compressor; "4,-18,5,100,3" adds ratio 4, threshold -18 dB, 5
            // ms attack, 100 ms release, 3 dB makeup.
            if (parts.Length != 5) return;
            var inv = CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[1], NumberStyles.Float, inv, out var threshold)) return;
            if (!float.TryParse(parts[0], NumberStyles.Float, inv, out var ratio)) return;
            if (!int.TryParse(parts[2], NumberStyles.Integer, inv, out var attack)) return;
            if (!int.TryParse(parts[3], NumberStyles.Integer, inv, out var release)) return;
            if (!float.TryParse(parts[4], NumberStyles.Float, inv, out var makeup)) return;
            vm.AddCompressorFilter(threshold, ratio, attack, release, makeup);
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnCompressorPresetsOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem parent || DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        // Walk the parent menu's direct children and toggle the
        // ducking-specific item. We identify it by its Tag, which the
        // XAML marks as "ducking" — every other item's Tag is the
        // comma-separated numeric string for the existing presets.
        foreach (var item in parent.Items)
        {
            // Numeric preset items never match here, because their Tag is a comma list and not the
            // literal "ducking".
            if (item is MenuItem mi && mi.Tag is string tag && tag == "ducking")
            {
                mi.IsEnabled = vm.CanAddDuckingCompressor;
            }
        }
    }

    private void OnAddDuckingCompressorClick(object? sender, RoutedEventArgs e)
    {
        // Unlike the other add handlers, this one does not catch exceptions, so anything
        // AddDuckingCompressor throws reaches the event dispatcher.
        if (DataContext is AudioChannelViewModel vm)
        {
            vm.AddDuckingCompressor();
        }
    }

    private void OnAddEqPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        if (sender is not MenuItem { Tag: string tag })
        {
            return;
        }
        // Tag = "lowGainDb,midGainDb,highGainDb" — invariant-culture
        // parse so the same XAML works under any locale.
        try
        {
            var parts = tag.Split(',');
            // "0,-3,2" becomes low 0 dB, mid -3 dB, high 2 dB; a malformed part drops the whole
            // preset.
            if (parts.Length != 3) return;
            var inv = CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0], NumberStyles.Float, inv, out var low)) return;
            if (!float.TryParse(parts[1], NumberStyles.Float, inv, out var mid)) return;
            if (!float.TryParse(parts[2], NumberStyles.Float, inv, out var high)) return;
            vm.AddThreeBandEqFilter(low, mid, high);
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnAddDenoiseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        try
        {
            vm.AddDenoiseFilter();
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnMoveFilterUpClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        // Move and remove buttons carry their filter in Tag, so the row's DataContext is not
        // consulted.
        if (sender is not Button { Tag: IAudioFilter filter })
        {
            return;
        }
        try
        {
            vm.MoveFilterUp(filter);
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnMoveFilterDownClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        if (sender is not Button { Tag: IAudioFilter filter })
        {
            return;
        }
        try
        {
            vm.MoveFilterDown(filter);
        }
        catch (Exception)
        {
            // See note above.
        }
    }

    private void OnRemoveFilterClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AudioChannelViewModel vm)
        {
            return;
        }
        if (sender is not Button { Tag: IAudioFilter filter })
        {
            return;
        }
        try
        {
            vm.RemoveFilter(filter);
        }
        catch (Exception)
        {
            // See note above.
        }
    }
}
