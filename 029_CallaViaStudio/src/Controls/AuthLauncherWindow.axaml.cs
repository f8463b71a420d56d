/*
 * Shows a startup window that keeps the main studio window hidden until a valid license is found.
 * On open it checks the stored lease, then tries online recovery when a recoverable lease exists,
 * then tries offline leases found on drives. If none of these work, it shows an activation panel
 * where the user can enter a key or sign in and pick an account license. Every successful path
 * ends in OpenStudioAsync, which checks the lease again, hands the desktop over to the main window
 * and closes this one with authorized set. The closed flag and one shared cancellation source stop
 * pending work and UI updates once the window goes away.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls;

public partial class AuthLauncherWindow : Window
{
    /// <summary>
    /// Shared by every startup and activation request, so cancelling it on close stops pending
    /// license, drive-scan and sign-in work at once.
    /// </summary>
    private readonly CancellationTokenSource startupCancellation = new();
    /// <summary>
    /// Restarted by each ShowValidation call, so it only fires when one validation message has
    /// stayed on screen for 15 seconds without being replaced.
    /// </summary>
    private readonly DispatcherTimer slowStartupTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Set only in OpenStudioAsync just before Close; OnClosing uses it to tell a successful
    /// hand-off from the user closing the launcher.
    /// </summary>
    private bool authorized;
    /// <summary>
    /// Checked after awaits and in every UI helper so that handlers still running stop touching
    /// controls once closing has begun.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Holds the plain message so OnSlowStartup appends the long-wait note to it rather than to
    /// text that was already extended.
    /// </summary>
    private string validationStatus = string.Empty;

    public AuthLauncherWindow()
    {
        InitializeComponent();
        slowStartupTimer.Tick += OnSlowStartup;
        // Checks start only after the window is shown, so the first validation message is visible
        // before any license work runs.
        Opened += OnOpened;
    }

    /// <summary>
    /// An unauthorized close becomes an application shutdown. The close is cancelled and the
    /// shutdown is posted so it runs after this event returns. If App reports shutdown completed or
    /// the lifetime is not a classic desktop one, the window simply closes.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (authorized) return;
        if (Application.Current is App { IsShutdownCompleted: false } && Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            e.Cancel = true;
            closed = true;
            // Makes pending awaits in OnOpened throw OperationCanceledException, which that
            // handler swallows without showing anything.
            startupCancellation.Cancel();
            Dispatcher.UIThread.Post(() => App.RequestShutdown(desktop, nameof(OnClosing)));
        }
    }

    /// <summary>
    /// Stopping and unhooking the timer keeps a late tick from touching controls of a closed
    /// window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        closed = true;
        slowStartupTimer.Stop();
        slowStartupTimer.Tick -= OnSlowStartup;
        startupCancellation.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// As an async void event handler it catches everything itself, since no caller can observe its
    /// exceptions.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        try
        {
            ShowValidation(LocalizationManager.Instance.Get("LicenseLauncher_Checking"));
            // Awaiting an empty background-priority call lets the dispatcher render the checking
            // message before license initialization begins.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
            LicenseValidationResult result = await Manager.InitializeAsync(startupCancellation.Token);
            if (result.IsValid)
            {
                await OpenStudioAsync();
                return;
            }

            // Online recovery is attempted only for a recoverable lease. A failure other than
            // cancellation is logged as a warning, and startup falls through to the drive search.
            if (Manager.HasRecoverableLease)
            {
                ShowValidation(LocalizationManager.Instance.Get("Startup_RestoreLicense"));
                try
                {
                    LicenseValidationResult recovery = await App.Services.GetRequiredService<LicenseMaintenanceService>().MaintainOnceAsync(startupCancellation.Token);
                    if (recovery.IsValid)
                    {
                        await OpenStudioAsync();
                        return;
                    }
                }
                catch (Exception exception) when (!startupCancellation.IsCancellationRequested)
                {
                    DiagnosticsLogger.Warn("LicenseLauncher", "Online recovery deferred: " + exception.GetType().Name + ".");
                }
            }

            // Recovery may take long enough for the user to close the window, so the drive scan is
            // skipped in that case.
            if (closed) return;
            ShowValidation(LocalizationManager.Instance.Get("Startup_FindLicense"));
            var discovered = await UsbTransport.FindOnAllDrivesAsync(startupCancellation.Token);
            // Candidates are tried in the order found; the first one whose lease activates opens
            // the studio and the rest are not tried.
            foreach (var candidate in discovered)
            {
                var usbResult = await Manager.ActivateOfflineLeaseAsync(candidate.Lease, startupCancellation.Token);
                if (usbResult.IsValid)
                {
                    await OpenStudioAsync();
                    return;
                }
            }

            // Reached when no path produced a valid license; an empty status shows the activation
            // panel with no message line.
            ShowActivation(string.Empty);
        }
        catch (OperationCanceledException) when (startupCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation from closing is swallowed silently above; any other failure is logged
            // and leaves the user on the activation panel with a failure message.
            DiagnosticsLogger.Error("LicenseLauncher", exception);
            ShowActivation(LocalizationManager.Instance.Get("Startup_CheckFailed"));
        }
    }

    private async void OnActivateInputClick(object? sender, RoutedEventArgs e)
    {
        // Whitespace-only input trims to empty and is rejected before any request is made.
        string value = LicenseInput.Text?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            SetStatus(LocalizationManager.Instance.Get("LicenseLauncher_EnterKey"));
            return;
        }

        try
        {
            SetBusy(true, LocalizationManager.Instance.Get("LicenseLauncher_CheckKey"));
            var result = await Manager.ActivateInputAsync(value, startupCancellation.Token);
            if (!result.IsValid)
            {
                // The user stays on the activation panel with text describing why the key was
                // rejected.
                SetBusy(false, LicenseStatusText.Describe(result));
                return;
            }

            await OpenStudioAsync();
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("LicenseLauncher", exception);
            SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_ActivationFailed"));
        }
    }

    private async void OnBrowserActivationClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Hides the picker from an earlier attempt while the new sign-in runs.
            AccountLicensePickerPanel.IsVisible = false;
            SetBusy(true, LocalizationManager.Instance.Get("LicenseLauncher_SigningIn"));
            if (!await AuthManager.Account.EnsureSignedInAsync(true, startupCancellation.Token))
            {
                SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_SignInCancelled"));
                return;
            }

            // Only activatable licenses are kept. None shows a message, exactly one is activated
            // without asking, and two or more fill the picker with the first one preselected.
            var licenses = (await ExecuteAuthenticatedAsync(
                    accessToken => Manager.GetAccountLicensesAsync(accessToken, startupCancellation.Token),
                    startupCancellation.Token))
                .Where(static license => license.CanActivate)
                .ToArray();
            if (licenses.Length == 0)
            {
                SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_NoAccountLicense"));
                return;
            }
            if (licenses.Length == 1)
            {
                await ActivateAccountLicenseAsync(licenses[0]);
                return;
            }

            AccountLicensePicker.ItemsSource = licenses;
            AccountLicensePicker.SelectedIndex = 0;
            AccountLicensePickerPanel.IsVisible = true;
            SetBusy(false, string.Empty);
        }
        catch (OperationCanceledException)
        {
            // Catches any OperationCanceledException, not only one caused by closing; SetBusy does
            // nothing once the window is closed.
            SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_Cancelled"));
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("LicenseLauncher", exception);
            SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_ActivationFailed"));
        }
    }

    private async void OnActivateAccountLicenseClick(object? sender, RoutedEventArgs e)
    {
        // Stops a click when nothing is selected in the picker.
        if (AccountLicensePicker.SelectedItem is not AccountLicense license)
        {
            SetStatus(LocalizationManager.Instance.Get("LicenseLauncher_SelectLicense"));
            return;
        }

        try
        {
            await ActivateAccountLicenseAsync(license);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("LicenseLauncher", exception);
            SetBusy(false, LocalizationManager.Instance.Get("LicenseLauncher_ActivationFailed"));
        }
    }

    /// <summary>
    /// Used both by the single-license shortcut and by the picker button; exceptions go to the
    /// calling handler, which logs them.
    /// </summary>
    private async Task ActivateAccountLicenseAsync(AccountLicense license)
    {
        SetBusy(true, LocalizationManager.Instance.Get("LicenseLauncher_Activating"));
        var result = await ExecuteAuthenticatedAsync(
                accessToken => Manager.ActivateAccountLicenseAsync(license, accessToken, startupCancellation.Token),
                startupCancellation.Token);
        if (!result.IsValid)
        {
            SetBusy(false, LicenseStatusText.Describe(result));
            return;
        }

        await OpenStudioAsync();
    }

    /// <summary>
    /// Runs a request with a freshly fetched access token and allows one retry after HTTP 401. For
    /// example, attempt 0 gets a 401, refresh or sign-in succeeds, and attempt 1 fetches a new
    /// token. On attempt 1 the filter no longer matches, so a second 401 reaches the caller as the
    /// HttpRequestException itself.
    /// </summary>
    private static async Task<T> ExecuteAuthenticatedAsync<T>(Func<string, Task<T>> request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? accessToken = await AuthManager.Service.GetValidAccessTokenAsync(cancellationToken);
            // A blank token fails at once; only a 401 from the request itself leads to the retry.
            if (string.IsNullOrWhiteSpace(accessToken)) throw new InvalidOperationException("Не удалось получить сессию CallaVia.");
            try
            {
                return await request(accessToken);
            }
            catch (System.Net.Http.HttpRequestException exception)
                when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // A silent refresh is tried first, and an interactive sign-in runs only when the
                // refresh returns no token. The method gives up, with the 401 as the inner
                // exception, only if the sign-in also fails.
                bool needsInteractiveLogin = string.IsNullOrWhiteSpace(await AuthManager.Service.RefreshAsync(cancellationToken));
                if (needsInteractiveLogin) needsInteractiveLogin = !await AuthManager.Account.SignInAsync(cancellationToken);
                if (needsInteractiveLogin)
                {
                    throw new InvalidOperationException("Сессия CallaVia отклонена. Повторный вход не выполнен.", exception);
                }
            }
        }
        throw new InvalidOperationException("Сервис лицензий повторно отклонил сессию CallaVia.");
    }

    /// <summary>
    /// The guard makes a repeated call return without doing anything. The current lease is checked
    /// locally again before any window is switched.
    /// </summary>
    private async Task OpenStudioAsync()
    {
        if (closed || authorized)
            return;

        LicenseValidationResult result = Manager.ValidateCurrentLease();
        if (!result.IsValid)
        {
            ShowActivation(LicenseStatusText.Describe(result));
            return;
        }

        ShowValidation(LocalizationManager.Instance.Get("Startup_LoadWorkspace"));
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
        // The window may have closed during the yield above, so closed is checked again before
        // continuing.
        if (closed) return;

        IApplicationLifetime? lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The main window is resolved before CompleteLicensedStartup runs and is shown only
            // after that call.
            var main = App.Services.GetRequiredService<MainWindow>();
            ShowValidation(LocalizationManager.Instance.Get("Startup_StartServices"));
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
            if (closed) return;
            if (Application.Current is App app) app.CompleteLicensedStartup();
            desktop.MainWindow = main;
            main.Show();
        }

        // Must be set before Close so OnClosing treats this as a hand-off and does not shut the
        // application down.
        authorized = true;
        Close();
    }

    private void SetBusy(bool busy, string status)
    {
        if (closed) return;
        // Ending busy work while the validation panel is still showing switches to the activation
        // panel. That panel calls back here with the validation panel hidden, so the recursion
        // stops after one step.
        if (!busy && ValidationPanel.IsVisible)
        {
            ShowActivation(status);
            return;
        }

        ActionsPanel.IsEnabled = !busy;
        ActivationProgress.IsVisible = busy;
        SetStatus(status);
    }

    private void SetStatus(string status)
    {
        if (closed) return;
        StatusText.Text = status;
        // An empty or whitespace status hides the status line.
        StatusText.IsVisible = !string.IsNullOrWhiteSpace(status);
    }

    private void ShowValidation(string status)
    {
        if (closed) return;
        SetWindowMode(false);
        ValidationPanel.IsVisible = true;
        ActivationPanel.IsVisible = false;
        validationStatus = status;
        ValidationStatusText.Text = status;
        slowStartupTimer.Stop();
        // Stopping before starting resets the 15-second countdown for each new message.
        slowStartupTimer.Start();
    }

    private void OnSlowStartup(object? sender, EventArgs e)
    {
        // Acts as a one-shot timer. It does nothing if the activation panel has replaced the
        // validation panel in the meantime.
        slowStartupTimer.Stop();
        if (closed || !ValidationPanel.IsVisible) return;
        ValidationStatusText.Text = validationStatus + "\n" + LocalizationManager.Instance.Get("Startup_LongWait");
    }

    private void ShowActivation(string status)
    {
        if (closed) return;
        SetWindowMode(true);
        slowStartupTimer.Stop();
        ValidationPanel.IsVisible = false;
        ActivationPanel.IsVisible = true;
        SetBusy(false, status);
    }

    private void SetWindowMode(bool activation)
    {
        // Activation mode is 480x380 with full decorations; validation mode is a borderless
        // 440x190 window.
        double targetWidth = activation ? 480 : 440;
        double targetHeight = activation ? 380 : 190;
        var position = Position;
        double scaling = RenderScaling;
        // Width and Height are scaled to pixels because Position is in pixels, and the window
        // keeps its center when resized. For example, going from 480x380 to 440x190 at scaling 1.5
        // gives x = round(40*1.5/2) = 30 and y = round(142.5) = 142 under Math.Round's default
        // rounding to even.
        int x = (int)Math.Round((Width - targetWidth) * scaling / 2);
        int y = (int)Math.Round((Height - targetHeight) * scaling / 2);
        WindowDecorations = activation ? WindowDecorations.Full : WindowDecorations.None;
        Width = targetWidth;
        Height = targetHeight;
        // The window is only moved while it is visible.
        if (IsVisible) Position = new PixelPoint(position.X + x, position.Y + y);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Without authorization, closing goes through OnClosing, which turns it into an
        // application shutdown while the App is still running.
        Close();
    }

    private async void OnCopyFingerprintClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            IClipboard? clipboard = Clipboard;
            // If no clipboard is available, the click does nothing and shows no message.
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(FingerprintProvider.GetCurrent().Hex);
                SetStatus(LocalizationManager.Instance.Get("LicenseLauncher_DeviceIdCopied"));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("LicenseLauncher", exception);
            SetStatus(LocalizationManager.Instance.Get("LicenseLauncher_CopyFailed"));
        }
    }

    /// <summary>
    /// Resolved from App.Services on every access instead of being stored in a field.
    /// </summary>
    private static LicenseManager Manager =>
        App.Services.GetRequiredService<LicenseManager>();

    private static UsbLicenseTransport UsbTransport =>
        App.Services.GetRequiredService<UsbLicenseTransport>();

    private static MachineFingerprintProvider FingerprintProvider =>
        App.Services.GetRequiredService<MachineFingerprintProvider>();
}
