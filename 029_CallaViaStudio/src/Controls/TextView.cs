/*
 * Wraps a borderless, background-free TextBox in a control whose DataContext is a TextViewModel;
 * each box property is bound by name to that model, and the parameterless constructor supplies a
 * fresh model.
 */
using Avalonia.Controls;
using Avalonia.Data;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>Text element view: an editable text box styled by its <see cref="TextViewModel"/>.</summary>
public class TextView : UserControl
{
    public TextView() : this(new TextViewModel())
    {
    }

    public TextView(TextViewModel viewModel)
    {
        DataContext = viewModel;
        var box = new TextBox { Background = null, BorderThickness = default };
        // Only the text is two-way, so typing writes back into the model; the style bindings below
        // use each property's default mode.
        box.Bind(TextBox.TextProperty, new Binding(nameof(TextViewModel.Text)) { Mode = BindingMode.TwoWay });
        box.Bind(FontSizeProperty, new Binding(nameof(TextViewModel.FontSize)));
        box.Bind(FontFamilyProperty, new Binding(nameof(TextViewModel.FontFamily)));
        box.Bind(FontWeightProperty, new Binding(nameof(TextViewModel.FontWeight)));
        box.Bind(FontStyleProperty, new Binding(nameof(TextViewModel.FontStyle)));
        box.Bind(ForegroundProperty, new Binding(nameof(TextViewModel.Foreground)));
        box.Bind(TextBox.TextWrappingProperty, new Binding(nameof(TextViewModel.TextWrapping)));
        box.Bind(TextBox.AcceptsReturnProperty, new Binding(nameof(TextViewModel.AcceptsReturn)));
        Content = box;
    }
}
