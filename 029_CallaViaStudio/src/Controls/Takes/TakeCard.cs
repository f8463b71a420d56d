/*
 * Builds one row of the takes list in code: a text column bound to the take in the DataContext and
 * a column of icon buttons. The bindings are plain paths, so they resolve against whatever
 * RecordedTakeItem the list places in the card. The buttons look up the owning TakesWorkspace only
 * when clicked and hand its view model and the take to the given callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Takes;

/// <summary>
/// One take in the workspace list (its DataContext is a <see cref="RecordedTakeItem"/>): name, time,
/// length, size and subtitle status, with play, accept and reject through the workspace's takes.
/// </summary>
public sealed class TakeCard : UserControl
{
    public TakeCard()
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Line(nameof(RecordedTakeItem.FileName), FontWeight.SemiBold));
        var facts = new TextBlock();
        facts.Classes.Add("action-description");
        // The three facts share one line separated by two spaces, so values A, B and C render as
        // "A  B  C".
        facts.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}  {1}  {2}",
            Bindings =
            {
                new Binding(nameof(RecordedTakeItem.RecordedAtText)),
                new Binding(nameof(RecordedTakeItem.DurationText)),
                new Binding(nameof(RecordedTakeItem.SizeText)),
            },
        });
        text.Children.Add(facts);
        var status = Line(nameof(RecordedTakeItem.SubtitleStatusText), FontWeight.Normal);
        // The status and error lines are laid out only while their flags are true, so a take
        // without status or error takes no vertical space.
        status.Bind(IsVisibleProperty, new Binding(nameof(RecordedTakeItem.HasSubtitleStatus)));
        text.Children.Add(status);
        var error = Line(nameof(RecordedTakeItem.RejectErrorText), FontWeight.Normal);
        error.Bind(IsVisibleProperty, new Binding(nameof(RecordedTakeItem.HasRejectError)));
        text.Children.Add(error);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Action(MaterialIconKind.Play, (takes, take) => takes.Play(take)));
        actions.Children.Add(Action(MaterialIconKind.Check, (takes, take) => takes.Accept(take)));
        var reject = Action(MaterialIconKind.Close, (takes, take) => takes.Reject(take));
        // Only reject is gated by CanReject and carries a tooltip from resources; play and accept
        // get no binding here.
        reject.Bind(IsEnabledProperty, new Binding(nameof(RecordedTakeItem.CanReject)));
        reject.Bind(ToolTip.TipProperty, reject.GetResourceObservable("TakesReject"));
        actions.Children.Add(reject);

        // The text takes the remaining width of the star column and trims with an ellipsis, while
        // the buttons keep their natural width in the Auto column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Margin = new Thickness(4) };
        grid.Children.Add(text);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        Content = grid;
    }

    private static TextBlock Line(string path, FontWeight weight)
    {
        var line = new TextBlock { FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis };
        line.Bind(TextBlock.TextProperty, new Binding(path));
        return line;
    }

    /// <summary>
    /// The click handler resolves the take and the workspace each time it fires, not when the
    /// button is built, so a recycled card acts on its current DataContext; a card outside a
    /// TakesWorkspace, or one whose workspace has no view model, does nothing.
    /// </summary>
    private Button Action(MaterialIconKind kind, Action<RecordedTakesViewModel, RecordedTakeItem> run)
    {
        var button = new Button { Content = new MaterialIcon { Kind = kind, Width = 18, Height = 18 } };
        button.Classes.Add("touch");
        button.Click += (_, _) =>
        {
            if (DataContext is RecordedTakeItem take
                && this.FindAncestorOfType<TakesWorkspace>()?.ViewModel is { } takes)
                run(takes, take);
        };
        return button;
    }
}
