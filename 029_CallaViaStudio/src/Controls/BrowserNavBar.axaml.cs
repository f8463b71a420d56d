using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls;

public partial class BrowserNavBar : UserControl
{
    public BrowserNavBar()
    {
        InitializeComponent();
        // Clicks do nothing while DataContext is not a BrowserProperties.
        BackBtn.Click += (_, _) => Props?.RequestBack();
        ForwardBtn.Click += (_, _) => Props?.RequestForward();
        ReloadBtn.Click += (_, _) => Props?.RequestReload();
        GoBtn.Click += (_, _) => CommitAddress();
        AddressBox.KeyDown += OnAddressKeyDown;

        // Hidden unless DataContext is a regular (non-MAP) Browser element.
        DataContext = null;
        // Visibility is recomputed on every DataContext change, so switching to a MAP element or
        // clearing the context hides the bar again.
        DataContextChanged += (_, _) => IsVisible = ShouldShowNavigation(DataContext);
    }

    // A Browser element can be either a regular navigable page (shows this
    // chrome) or a MAP tile source (doesn't). Exposed internal for testing.
    internal static bool ShouldShowNavigation(object? dataContext) =>
        dataContext is BrowserProperties p && !p.IsMap;

    private BrowserProperties? Props => DataContext as BrowserProperties;

    private void OnAddressKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitAddress();
            // Marking Enter handled keeps it from bubbling to parent key handlers after the
            // address is committed.
            e.Handled = true;
        }
    }

    private void CommitAddress()
    {
        if (Props is { } p)
        {
            var text = AddressBox.Text;
            // A null Text leaves Address unchanged; an empty string is still committed.
            if (text != null) p.Address = text;
        }
    }
}
