using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.AiGeneration;
using Xunit;

namespace CallaVia.Studio.Tests.App;

/// <summary>The File menu's AI wizard against a loopback web API, for an account whose session the program restores.</summary>
[Collection(AppProfileCollection.Name)]
public sealed class AiGenerationWizardTests
{
    /// <summary>
    /// In English the wizard's button reads the English text; generation, export and the fetch of the
    /// exported file run through; the file host here is one no certificate check trusts, so the fetch
    /// fails and the wizard adds nothing.
    /// </summary>
    [AvaloniaFact]
    public Task TheWizardGeneratesExportsAndFetchesThePresentation() => ProgramWindow.RunAsync(GenerateAsync);

    /// <summary>
    /// Receives the program's window and view model; every step that touches controls waits through
    /// ProgramWindow.PumpUntil so that queued UI work can run.
    /// </summary>
    private static async Task GenerateAsync(MainWindow window, MainViewModel viewModel)
    {
        var ct = TestContext.Current.CancellationToken;

        // A session an earlier sign-in left in the store; the program restores it and the web API checks its bearer.
        await ProgramWindow.SaveSessionAsync(new TokenSet { AccessToken = "loopback-token", RefreshToken = "loopback-refresh",
            AccessTokenExpiration = DateTimeOffset.UtcNow.AddHours(1), ProjectSyncActorIssuer = AuthManager.Authority, ProjectSyncActorSubject = "user-1" });
        Assert.True(await AuthManager.Service.TrySilentLoginAsync());

        // Port 0 lets the OS pick a free port, which is then read back to build the download URL
        // the export task reports.
        var files = new TcpListener(IPAddress.Loopback, 0);
        files.Start();
        var download = $"https://127.0.0.1:{((IPEndPoint)files.LocalEndpoint).Port}/generated.vlsp";
        // Completes once the wizard opens a TCP connection to the file host; the client is
        // disposed at once, which makes the TLS handshake fail.
        var fileAsked = Task.Run(async () =>
        {
            using var client = await files.AcceptTcpClientAsync(ct);
        }, ct);

        using var api = new HttpListener();
        api.Prefixes.Add(Environment.GetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable)!);
        api.Start();
        var generation = Guid.NewGuid();
        var export = Guid.NewGuid();
        string? generateBody = null;
        // Serves requests one at a time until api.Stop in the finally block makes GetContextAsync
        // throw, which ends the discarded task.
        _ = Task.Run(async () =>
        {
            while (api.IsListening)
            {
                var context = await api.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync(ct);
                var route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
                // The generate body is kept so the test can later check that the topic reached the
                // server.
                if (route == "POST /api/v1/ai/generate")
                    generateBody = body;
                // The bearer check comes first, so a missing or stale token gets 401 on every
                // route. The two task routes match only the ids returned by generate and export,
                // so polling sees Completed right away. The export result carries the download
                // URL, and any other route gets 200 with an empty object.
                var (status, answer) = context.Request.Headers["Authorization"] != "Bearer loopback-token" ? (401, "{}") : route switch
                {
                    "GET /api/v1/users/me" => (200, """{"id":"user-1","email":"user@example.com","organizations":[{"id":"7d5c7a16-63c3-4b8c-9a7e-2a4f5f3f0c11","name":"Team"}]}"""),
                    "POST /api/v1/ai/generate" => (202, $$"""{"id":"{{generation}}","type":"Generation","status":"Pending"}"""),
                    "POST /api/v1/export" => (202, $$"""{"id":"{{export}}","type":"Export","status":"Pending"}"""),
                    _ when route == $"GET /api/v1/tasks/{generation}" =>
                        (200, $$"""{"id":"{{generation}}","type":"Generation","status":"Completed","presentationId":"{{Guid.NewGuid()}}"}"""),
                    _ when route == $"GET /api/v1/tasks/{export}" =>
                        (200, $$$"""{"id":"{{{export}}}","type":"Export","status":"Completed","output":{"downloadUrl":"{{{download}}}"}}"""),
                    _ => (200, "{}"),
                };
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer), ct);
                context.Response.Close();
            }
        }, ct);
        // The culture is captured before SetCulture("en") so that the finally block can put back
        // whatever language was active.
        var language = LocalizationManager.Instance.CaptureState();
        // Reaches the private lifetime field by reflection, because the headless application
        // offers no public way to give it a lifetime.
        var lifetime = typeof(Avalonia.Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance)!;
        try
        {
            // The wizard's owner is the lifetime's main window, as the licence gate leaves it; the headless
            // application has no lifetime and takes none once set up.
            lifetime.SetValue(Avalonia.Application.Current, new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime { MainWindow = window });
            LocalizationManager.Instance.SetCulture("en");
            viewModel.Project.GenerateWithAiCommand.Execute(null);
            AiGenerationWizardWindow? wizard = null;
            // The wizard opens as a window owned by the main window; the loop pumps until it shows
            // up.
            await ProgramWindow.PumpUntil(() => (wizard = window.OwnedWindows.OfType<AiGenerationWizardWindow>().FirstOrDefault()) is not null);
            var wizardModel = Assert.IsType<AiGenerationWizardViewModel>(wizard!.DataContext);
            var primary = wizard.GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "PrimaryButton");
            Assert.Equal("Continue", primary.Content);
            wizardModel.Topic = "Photosynthesis";
            primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The first click advances past the topic step; generation can only be started once
            // CanGenerate turns true.
            await ProgramWindow.PumpUntil(() => wizardModel.CanGenerate);
            primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Either outcome ends the wait, with a 60-second limit; the assertions below tell the
            // two apart.
            await ProgramWindow.PumpUntil(() => wizardModel.IsDoneStep || wizardModel.ErrorMessage is not null, TimeSpan.FromSeconds(60));

            Assert.Contains("Photosynthesis", generateBody);
            // Waits for the accepted connection so that the error is known to come from the failed
            // fetch and not from an earlier step.
            await ProgramWindow.PumpUntil(() => fileAsked.IsCompleted);
            Assert.True(fileAsked.IsCompletedSuccessfully);
            Assert.NotNull(wizardModel.ErrorMessage);
            Assert.Single(viewModel.Workspace.Documents);
            wizard.Close();
        }
        finally
        {
            // Clearing the lifetime again keeps this window from becoming the owner for later
            // tests in the collection.
            lifetime.SetValue(Avalonia.Application.Current, null);
            LocalizationManager.Instance.RestoreState(language);
            api.Stop();
            files.Stop();
            await AuthManager.Service.ResetLocalSessionAsync();
        }
    }
}
