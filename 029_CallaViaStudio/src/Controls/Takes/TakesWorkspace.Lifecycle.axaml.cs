/*
 * Binds keyboard shortcuts to the Preview player, loads recording sessions into a playback object,
 * and cancels any export and releases playback when disposed asynchronously. Shortcuts only take
 * effect between Activate and Deactivate calls. The constructor starts preview setup without
 * awaiting it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Takes;

public partial class TakesWorkspace : UserControl, System.IAsyncDisposable
{
    private const double TimelineLabelWidth = 52;

    private static readonly FuncDataTemplate<object> TakeCardTemplate = new((_, _) => new TakeCard());

    private readonly Playback _playback = new();
    private int _trackRenderedIndex = -1;
    private RecordingExport.State _exportState = RecordingExport.State.Idle;
    private CancellationTokenSource? _exportCts;
    private bool _active;

    public TakesWorkspace()
    {
        InitializeComponent();
        UiDispatcher.Initialize();
        // The task is discarded, so the constructor returns before preview setup finishes, and any
        // exception from it is not observed here.
        _ = InitializePreviewAsync();
    }

    public void Activate()
    {
        // Repeated calls do nothing; setting Focusable lets the control receive key events.
        if (_active) return;
        _active = true;
        Focusable = true;
    }

    public void Deactivate()
    {
        if (!_active) return;
        _active = false;
    }

    /// <summary>
    /// This handler is async void, so each case sets e.Handled before awaiting, while the routed
    /// event is still being processed.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Keys pass through when already handled, inactive, typed into a text entry, or pressed
        // with any modifier, so Shift+Left is not consumed.
        if (e.Handled || !_active || KeyboardShortcutInputGuard.IsTextEntry(e.Source, focused) || e.KeyModifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.Space:
                e.Handled = true;
                await Preview.TogglePlaybackAsync();
                break;
            case Key.Left:
                e.Handled = true;
                await Preview.StepAsync(-1);
                break;
            case Key.Right:
                e.Handled = true;
                await Preview.StepAsync(1);
                break;
            case Key.Home:
                e.Handled = true;
                await Preview.SeekAsync(0d);
                break;
            case Key.End:
                e.Handled = true;
                await Preview.SeekAsync(Preview.Duration);
                break;
        }
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Cancel runs before Dispose so a running export sees the cancellation; clearing the field
        // makes a second DisposeAsync skip both calls.
        _exportCts?.Cancel();
        _exportState = RecordingExport.State.Cancelled;
        _exportCts?.Dispose();
        _exportCts = null;
        await _playback.DisposeAsync();
    }

    public TakesWorkspace? SourceWorkspace { get; set; }

    public void LoadSession(RecordingSession rec)
    {
        _playback.Load(rec);
    }
}
