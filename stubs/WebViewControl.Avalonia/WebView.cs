// Stand-in for WebViewControl.Avalonia (not served; it embeds Chromium, which is not part of this build): the control keeps its address and shows that web content is not available here.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace WebViewControl;

public class WebView : ContentControl
{
    public static readonly StyledProperty<string?> AddressProperty =
        AvaloniaProperty.Register<WebView, string?>(nameof(Address));

    public WebView()
    {
        Content = new TextBlock
        {
            Text = "Web content is not available in this build.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    public string? Address
    {
        get => GetValue(AddressProperty);
        set => SetValue(AddressProperty, value);
    }
}
