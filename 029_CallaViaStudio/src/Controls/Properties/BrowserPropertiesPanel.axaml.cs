/*
 * Routes the panel's buttons and address box to the BrowserProperties found in the DataContext.
 * The address is written back only on Go or Enter, not on each keystroke. The map handlers act
 * only when the element is a map, and zoom steps are clamped to a fixed range.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Inspector panel that edits the address of a <see cref="BrowserProperties"/>
/// and, for map elements, the map position, zoom and style.
/// </summary>
public partial class BrowserPropertiesPanel : UserControl
{
    private const int MinimumMapZoom = 1;
    private const int MaximumMapZoom = 19;

    public BrowserPropertiesPanel()
    {
        InitializeComponent();

        // Null-conditional calls make these clicks do nothing while the DataContext is not a
        // BrowserProperties.
        BackBtn.Click += (_, _) => Props?.RequestBack();
        ForwardBtn.Click += (_, _) => Props?.RequestForward();
        ReloadBtn.Click += (_, _) => Props?.RequestReload();
        GoBtn.Click += (_, _) => CommitAddress();
        AddressBox.KeyDown += OnAddressKeyDown;
    }

    /// <summary>
    /// Read on each use, so a new DataContext takes effect without rewiring any handlers.
    /// </summary>
    private BrowserProperties? Props => DataContext as BrowserProperties;

    private void OnAddressKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitAddress();
            // Marking Enter handled keeps it from bubbling further once the address has been
            // committed.
            e.Handled = true;
        }
    }

    private void CommitAddress()
    {
        // Writes only when both a properties object and non-null text exist; empty text is still
        // written.
        if (Props is { } props && AddressBox.Text is { } text)
        {
            props.Address = text;
        }
    }

    private void OnResetMapViewClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Props is not { IsMap: true } props)
        {
            return;
        }

        props.ResetMapView();
    }

    private void OnMapZoomOutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ChangeMapZoom(-1);

    private void OnMapZoomInClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ChangeMapZoom(1);

    private void ChangeMapZoom(int delta)
    {
        if (Props is not { IsMap: true } props)
        {
            return;
        }

        // Example: at zoom 19, zooming in gives 20, which is clamped back to 19.
        props.MapZoom = Math.Clamp(props.MapZoom + delta, MinimumMapZoom, MaximumMapZoom);
    }
}
