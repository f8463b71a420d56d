using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>Android TV settings sidebar panel.</summary>
public sealed partial class AndroidTvSettingsPanel : UserControl
{
    // Track the DataContext we observe so OnDetachedFromVisualTree can cancel its
    // pairing even if the DataContext has already been swapped.
    private AndroidTvSettingsViewModel? _observed;

    public AndroidTvSettingsPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Cancel pairing on the previous view model before switching, so a pairing it started
            // never outlives its view.
            _observed?.CancelPairingForView();
            _observed = DataContext as AndroidTvSettingsViewModel;
        };
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Closing the panel ends any pairing in progress on the last observed view model.
        _observed?.CancelPairingForView();
        base.OnDetachedFromVisualTree(e);
    }
}
