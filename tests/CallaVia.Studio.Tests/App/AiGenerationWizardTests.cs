using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.AiGeneration;
using Xunit;

[assembly: AssemblyFixture(typeof(CallaVia.Studio.Tests.App.LoopbackFileHostRoot))]

namespace CallaVia.Studio.Tests.App;

/// <summary>
/// The file host's certificate, trusted by this user as a root before any certificate chain is built in the
/// test process (chains read the user's roots once).
/// </summary>
public sealed class LoopbackFileHostRoot : IDisposable
{
    private readonly X509Store _roots = new(StoreName.Root, StoreLocation.CurrentUser);
    private readonly X509Certificate2 _trusted;

    public LoopbackFileHostRoot()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(2));
        _trusted = X509CertificateLoader.LoadCertificate(Certificate.RawData);
        _roots.Open(OpenFlags.ReadWrite);
        _roots.Add(_trusted);
    }

    public X509Certificate2 Certificate { get; }

    public void Dispose()
    {
        _roots.Remove(_trusted);
        _roots.Dispose();
        _trusted.Dispose();
        Certificate.Dispose();
    }
}

/// <summary>The File menu's AI wizard against a loopback web API, for an account whose session the program restores.</summary>
[Collection(AppProfileCollection.Name)]
public sealed class AiGenerationWizardTests(LoopbackFileHostRoot root)
{
    [AvaloniaFact]
    public Task TheWizardAddsTheGeneratedPresentationToTheWorkspace()
        => ProgramWindow.RunAsync((window, viewModel) => GenerateAsync(window, viewModel, root.Certificate));

    private static async Task GenerateAsync(MainWindow window, MainViewModel viewModel, X509Certificate2 certificate)
    {
        var ct = TestContext.Current.CancellationToken;
        // The deck the web API "generated": a presentation the program itself saved.
        var deckPath = Path.Combine(StudioDataPaths.Root, "generated.vlsp");
        var source = await viewModel.Workspace.NewAsync(ct);
        Assert.True(await viewModel.Workspace.SaveAsAsync(source, deckPath, ct));
        var slides = source.Project.Scenes.Count;
        Assert.True(await viewModel.Workspace.CloseAsync(source, ct));
        var deck = File.ReadAllBytes(deckPath);

        // A session an earlier sign-in left in the store; the program restores it and the web API checks its bearer.
        await ProgramWindow.SaveSessionAsync(new TokenSet { AccessToken = "loopback-token", RefreshToken = "loopback-refresh",
            AccessTokenExpiration = DateTimeOffset.UtcNow.AddHours(1), ProjectSyncActorIssuer = AuthManager.Authority, ProjectSyncActorSubject = "user-1" });
        Assert.True(await AuthManager.Service.TrySilentLoginAsync());

        var files = new TcpListener(IPAddress.Loopback, 0);
        files.Start();
        var download = $"https://127.0.0.1:{((IPEndPoint)files.LocalEndpoint).Port}/generated.vlsp";
        var fileServed = Task.Run(async () =>
        {
            using var client = await files.AcceptTcpClientAsync(ct);
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var head = new byte[4096];
            await tls.ReadAsync(head, ct);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {deck.Length}\r\nConnection: close\r\n\r\n"), ct);
            await tls.WriteAsync(deck, ct);
        }, ct);

        using var api = new HttpListener();
        api.Prefixes.Add(Environment.GetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable)!);
        api.Start();
        var generation = Guid.NewGuid();
        var export = Guid.NewGuid();
        string? generateBody = null;
        _ = Task.Run(async () =>
        {
            while (api.IsListening)
            {
                var context = await api.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync(ct);
                var route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
                if (route == "POST /api/v1/ai/generate")
                    generateBody = body;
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
        var lifetime = typeof(Avalonia.Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance)!;
        try
        {
            // The wizard's owner is the lifetime's main window, as the licence gate leaves it; the headless
            // application has no lifetime and takes none once set up.
            lifetime.SetValue(Avalonia.Application.Current, new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime { MainWindow = window });
            viewModel.Project.GenerateWithAiCommand.Execute(null);
            AiGenerationWizardWindow? wizard = null;
            await ProgramWindow.PumpUntil(() => (wizard = window.OwnedWindows.OfType<AiGenerationWizardWindow>().FirstOrDefault()) is not null);
            var wizardModel = Assert.IsType<AiGenerationWizardViewModel>(wizard!.DataContext);
            var primary = wizard.GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "PrimaryButton");
            wizardModel.Topic = "Photosynthesis";
            primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await ProgramWindow.PumpUntil(() => wizardModel.CanGenerate);
            primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await ProgramWindow.PumpUntil(() => wizardModel.IsDoneStep || wizardModel.ErrorMessage is not null, TimeSpan.FromSeconds(60));

            Assert.Null(wizardModel.ErrorMessage);
            Assert.Equal(slides, wizardModel.SlidesAdded);
            Assert.Contains("Photosynthesis", generateBody);
            Assert.Equal(2, viewModel.Workspace.Documents.Count);
            Assert.Same(viewModel.Workspace.ActiveDocument, viewModel.Project.ActiveDocument);
            Assert.Equal(slides, viewModel.Project.Project!.Scenes.Count);
            wizard.Close();
            await fileServed;
        }
        finally
        {
            lifetime.SetValue(Avalonia.Application.Current, null);
            api.Stop();
            files.Stop();
            await AuthManager.Service.ResetLocalSessionAsync();
        }
    }
}
