using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.AiText;

namespace CallaVia.Studio.ViewModels.AiText;

/// <summary>
/// State for the AI improve-text dialog.
/// The provider call runs off the UI thread; every state change is
/// dispatched back through the injectable dispatch action. Accept
/// revalidates and applies the improvement, then requests close;
/// Retry re-runs; Cancel aborts the in-flight request and closes — no partial
/// edit is ever written.
/// </summary>
public sealed class TextImprovementViewModel : BaseViewModel
{
    private readonly ITextImprovementService _service;
    private readonly Scene _scene;
    private readonly SceneElement _element;
    private readonly TextProperties _text;
    private readonly long _baselineVersion;
    private readonly Action<Action> _dispatch;
    private CancellationTokenSource? _cts;
    private TextImprovementResult? _result;

    /// <summary>Fired when the dialog should close (Accept/Cancel).</summary>
    public event Action? RequestClose;

    public TextImprovementViewModel(
        ITextImprovementService service,
        Scene scene,
        SceneElement element,
        TextProperties text,
        Action<Action>? dispatch = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        // Without a dispatcher, state changes run inline on whatever thread finishes the request.
        _dispatch = dispatch ?? (a => a());

        OriginalText = text.Text;
        // The version at open is kept so Accept can tell whether the text was edited while the
        // dialog was open.
        _baselineVersion = text.ContentVersion;

        AcceptCommand = new Command(Accept, () => CanAccept);
        RetryCommand = new AsyncCommand(RunAsync, () => !IsBusy);
        CancelCommand = new Command(Cancel);
    }

    /// <summary>The text at dialog open (unchanged; Cancel keeps it).</summary>
    public string OriginalText { get; }

    /// <summary>The improved text once an improvement arrives; null otherwise.</summary>
    public string? ProposedText { get; private set; }

    public bool IsBusy { get; private set; }

    /// <summary>True when an improvement is ready to accept.</summary>
    public bool HasProposal { get; private set; }

    /// <summary>True when the last request ended in an error.</summary>
    public bool HasError { get; private set; }

    public string? ErrorMessage { get; private set; }

    public bool CanAccept => HasProposal && !IsBusy;

    public Command AcceptCommand { get; }

    public AsyncCommand RetryCommand { get; }

    public Command CancelCommand { get; }

    /// <summary>Runs one improvement request (also used by Retry).</summary>
    public async Task RunAsync()
    {
        // A second request while one is running is ignored rather than queued.
        if (IsBusy)
        {
            return;
        }

        // The old proposal and error are cleared before the call, so a retry never shows a stale
        // proposal next to a new request.
        IsBusy = true;
        HasProposal = false;
        HasError = false;
        ProposedText = null;
        ErrorMessage = null;
        RaiseState();

        var cts = new CancellationTokenSource();
        _cts = cts;
        try
        {
            try
            {
                // ConfigureAwait(false) means the rest may run off the UI thread, so every state
                // change below goes through the dispatch action.
                var result = await _service.ImproveAsync(_text, cts.Token).ConfigureAwait(false);
                _dispatch(() => ApplyResult(result));
            }
            catch (OperationCanceledException)
            {
                // A cancelled request only clears the busy flag and sets no error message.
                _dispatch(ClearBusy);
            }
            catch (Exception ex)
            {
                Engine.Diagnostics.DiagnosticsLogger.Error("AiText", ex);
                _dispatch(() => ApplyError(TextImprovementStatus.Failed));
            }
        }
        finally
        {
            // Disposal is dispatched too, so it is ordered after the result handlers; _cts is
            // cleared only if no newer request has replaced it.
            _dispatch(() =>
            {
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                }
                cts.Dispose();
            });
        }
    }

    private void Accept()
    {
        // When there is no improved result Accept just closes without writing anything.
        if (_result is { IsImproved: true })
        {
            // If the text changed since the dialog opened, the proposal is dropped and an error
            // shown instead of overwriting the newer edit.
            if (_text.ContentVersion != _baselineVersion)
            {
                // Stale — the text changed underneath.
                HasProposal = false;
                HasError = true;
                ErrorMessage = Describe(TextImprovementStatus.Formatting);
                RaiseState();
                return;
            }

            _service.Apply(_scene, _element, _text, _result);
        }

        RequestClose?.Invoke();
    }

    /// <summary>
    /// Cancels the in-flight request without closing the dialog — the host
    /// calls this on a dismissal from outside (the window's X), so a request
    /// can never complete invisibly after the dialog left the screen.
    /// </summary>
    public void CancelInFlight() => _cts?.Cancel();

    /// <summary>
    /// Cancel aborts any running request and closes at once; the original text is left as it was.
    /// </summary>
    private void Cancel()
    {
        CancelInFlight();
        RequestClose?.Invoke();
    }

    private void ClearBusy()
    {
        IsBusy = false;
        RaiseState();
    }

    private void ApplyResult(TextImprovementResult result)
    {
        _result = result;
        IsBusy = false;
        if (result.IsImproved)
        {
            // The proposal is shown as the plain concatenation of its runs; any run formatting is
            // kept only in _result for Apply.
            ProposedText = string.Concat(result.Runs.Select(r => r.Text));
            HasProposal = true;
        }
        else
        {
            HasError = true;
            ErrorMessage = Describe(result.Status);
        }

        RaiseState();
    }

    private void ApplyError(TextImprovementStatus status)
    {
        // A failed call discards any earlier result so Accept cannot apply it.
        _result = null;
        IsBusy = false;
        HasError = true;
        ErrorMessage = Describe(status);
        RaiseState();
    }

    /// <summary>
    /// Every state field is raised together because each change touches several flags, and
    /// CanAccept depends on both IsBusy and HasProposal.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(HasProposal));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ProposedText));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(CanAccept));
        AcceptCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
    }

    private static string Describe(TextImprovementStatus status)
    {
        // Statuses not listed, including Failed, map to the generic "unavailable" message.
        var key = status switch
        {
            TextImprovementStatus.NoChange => "AiText_ErrNothing",
            TextImprovementStatus.Invalid => "AiText_ErrInvalid",
            TextImprovementStatus.Empty => "AiText_ErrEmpty",
            TextImprovementStatus.Formatting => "AiText_ErrFormatting",
            TextImprovementStatus.InvalidRequest => "AiText_ErrInvalidRequest",
            TextImprovementStatus.Authentication => "AiText_ErrAuthentication",
            TextImprovementStatus.AccessDenied => "AiText_ErrAccessDenied",
            TextImprovementStatus.QuotaOrBilling => "AiText_ErrQuota",
            TextImprovementStatus.Upstream => "AiText_ErrProvider",
            TextImprovementStatus.Timeout => "AiText_ErrTimeout",
            _ => "AiText_ErrUnavailable",
        };
        return LocalizationManager.Instance.Get(key);
    }
}
