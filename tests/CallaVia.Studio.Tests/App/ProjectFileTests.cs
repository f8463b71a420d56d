/*
 * Drives the main window headlessly under xUnit's Avalonia fixture to check how presentations are
 * saved, closed, reopened, imported, relayed from a second start and recovered from autosave, plus
 * what the sync chip offers. Every test runs inside WithMainWindow, which builds a fresh service
 * provider with a scripted file dialog, installs it as the app's static Services, shows the
 * window, waits for the starting document and afterwards restores everything it changed. Menu
 * items are found in the title bar's file menu by comparing each item's Command with the view
 * model's own command instance, and Click runs one and pumps the dispatcher until it can run
 * again. Test files live in the temporary folder that WithMainWindow deletes at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Dialogs;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DependencyInjection;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Startup;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

/// <summary>The title bar's file menu and the second-start relay, behind the licence gate on the program's services.</summary>
[Collection(AppProfileCollection.Name)]
public sealed class ProjectFileTests
{
    /// <summary>
    /// File dialog stub that shows no UI and answers both open and save with whatever Path holds at
    /// that moment, ignoring title, extension and filters, so a test sets Path before clicking a
    /// menu item that asks for a file.
    /// </summary>
    private sealed class ChosenPath : IFileDialogService
    {
        public string? Path { get; set; }
        public Task<string?> ShowSaveDialogAsync(string title, string defaultExtension,
            IReadOnlyList<(string Name, string Extension)> filters, string? suggestedFileName = null) => Task.FromResult(Path);
        public Task<string?> ShowOpenDialogAsync(string title, IReadOnlyList<(string Name, string Extensions)> filters) => Task.FromResult(Path);
    }

    /// <summary>
    /// Order matters here: the environment variable and profile root are set before the provider is
    /// built so the registrations see them, and the finally block undoes each change in reverse
    /// after closing the window and disposing the provider. The body receives the window, its view
    /// model, the dialog stub and the temporary folder.
    /// </summary>
    private static async Task WithMainWindow(Func<MainWindow, MainViewModel, ChosenPath, string, Task> body)
    {
        // Holds both the redirected profile and every file a test writes, and is deleted
        // recursively at the end.
        var folder = Directory.CreateTempSubdirectory("callavia-file-").FullName;
        var previousUrl = Environment.GetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable);
        // Points the web API base URL at a local loopback port for the run; the previous value,
        // possibly null, is put back in the finally block.
        Environment.SetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable, "http://127.0.0.1:9/");
        // The returned scope keeps profile data under the temporary folder until it is disposed in
        // the finally block.
        var scope = StudioDataPaths.UseProfileRoot(Path.Combine(folder, "profile"));
        var previousServices = StudioApp.Services;
        var dialogs = new ChosenPath();
        // The stub is registered after the app's own registrations, and Microsoft's container
        // resolves the last registration of a service type, so the window gets ChosenPath as its
        // file dialog.
        var services = new ServiceCollection()
            .AddBrireVia(ApplicationLaunchPolicy.CreateNormalMode(), AppSettings.Load())
            .AddSingleton<IFileDialogService>(dialogs)
            .BuildServiceProvider();
        // The static Services property is replaced through reflection and the earlier provider is
        // saved first so it can be put back afterwards.
        var servicesProperty = typeof(StudioApp).GetProperty(nameof(StudioApp.Services))!;
        servicesProperty.SetValue(null, services);
        MainWindow? window = null;
        try
        {
            window = services.GetRequiredService<MainWindow>();
            window.Show();
            var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
            // Each test assumes the workspace starts with exactly one document, so the body waits
            // until it exists.
            await ProgramWindow.PumpUntil(() => viewModel.Workspace.Documents.Count == 1);
            await body(window, viewModel, dialogs, folder);
        }
        finally
        {
            window?.Close();
            // With a predicate that never holds, this just runs the dispatcher for one second so
            // work posted by the window's closing can finish before the services go away.
            await ProgramWindow.PumpUntil(() => false, TimeSpan.FromSeconds(1));
            // Disposal is started and the dispatcher is pumped until it completes, so any disposal
            // work that needs the UI thread can run; awaiting it afterwards rethrows any failure.
            var disposal = services.DisposeAsync().AsTask();
            await ProgramWindow.PumpUntil(() => disposal.IsCompleted);
            await disposal;
            servicesProperty.SetValue(null, previousServices);
            scope.Dispose();
            Environment.SetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable, previousUrl);
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Runs the menu item's bound command with a null parameter and then pumps until CanExecute is
    /// true again; for a command that disables itself while running, this waits until the run ends.
    /// </summary>
    private static async Task Click(MenuItem item)
    {
        var command = item.Command!;
        command.Execute(null);
        await ProgramWindow.PumpUntil(() => command.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task SavedPresentationClosesAndOpensAgainWithItsText()
    {
        await WithMainWindow(async (window, viewModel, dialogs, folder) =>
        {
            // The name filter picks the specific menu instance named TitleBarFileMenu in case
            // other TitleBarFileMenu controls are present.
            var menu = window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu");
            var items = menu.GetLogicalDescendants().OfType<MenuItem>().Where(item => item.Command is not null).ToList();
            // Looks up the named command property on MainViewModel through reflection and returns
            // the one menu item bound to that exact instance; Single throws if no item or several
            // items use it.
            MenuItem Item(string commandName) => items.Single(item => ReferenceEquals(item.Command,
                typeof(MainViewModel).GetProperty(commandName)!.GetValue(viewModel)));

            var text = new SceneElement("title", ElementType.Text, new Rect2D(100, 100, 400, 120), new TextProperties { Text = "Hello file" });
            viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, text);
            // Set before saving so the save dialog returns this path; the later open reuses the
            // same path.
            dialogs.Path = Path.Combine(folder, "talk.vlsp");

            await Click(Item(nameof(MainViewModel.SaveProjectCommand)));
            Assert.True(File.Exists(dialogs.Path));
            Assert.Equal(dialogs.Path, viewModel.Workspace.ActiveDocument!.FilePath);
            var saved = viewModel.Workspace.ActiveDocument;

            // Closing removes the saved document, yet the workspace still has an active document,
            // and that document has no file path.
            await Click(Item(nameof(MainViewModel.ClosePresentationCommand)));
            Assert.DoesNotContain(saved, viewModel.Workspace.Documents);
            Assert.Null(viewModel.Workspace.ActiveDocument!.FilePath);

            // The open dialog answers with the path just saved, so this reopens the file written a
            // few lines above.
            await Click(Item(nameof(MainViewModel.OpenProjectCommand)));
            var opened = viewModel.Workspace.ActiveDocument!;
            Assert.Equal(dialogs.Path, opened.FilePath);
            var scene = Assert.Single(opened.Project.Scenes);
            // The element is found by its id, so the reopened project keeps the id as well as the
            // text.
            var element = Assert.Single(scene.Elements, e => e.Id == "title");
            Assert.Equal("Hello file", element.GetProperties<TextProperties>().Text);
        });
    }

    [AvaloniaFact]
    public async Task StreamingOutputKeepsItsAddressAndKeyThroughSaveAndOpenButTheFileHoldsNoKey()
    {
        await WithMainWindow(async (_, viewModel, _, folder) =>
        {
            var cancellation = TestContext.Current.CancellationToken;
            var path = Path.Combine(folder, "stream.vlsp");
            var document = viewModel.Workspace.ActiveDocument!;
            // Single also asserts that a new project's output graph holds exactly one RTMP output.
            var rtmp = document.Project.OutputGraph.Nodes.Select(node => node.Config).OfType<global::CallaVia.Studio.Domain.Output.RtmpOutputConfig>().Single();
            rtmp.Url = "rtmp://127.0.0.1:1935/live";
            rtmp.StreamKey = "secret-key-42";

            Assert.True(await viewModel.Workspace.SaveAsAsync(document, path, cancellation));
            Assert.True(await viewModel.Workspace.CloseAsync(document, cancellation));
            // The saved presentation is a zip archive; each entry is read as text and none may
            // contain the stream key.
            using (var archive = System.IO.Compression.ZipFile.OpenRead(path))
                Assert.DoesNotContain(archive.Entries, entry => new StreamReader(entry.Open()).ReadToEnd().Contains("secret-key-42"));

            var opened = await viewModel.Workspace.OpenAsync(path, cancellation);
            var reopened = opened.Project.OutputGraph.Nodes.Select(node => node.Config).OfType<global::CallaVia.Studio.Domain.Output.RtmpOutputConfig>().Single();
            // Both the URL and the key are back after reopening even though no archive entry holds
            // the key, so the key is restored from outside the file.
            Assert.Equal(("rtmp://127.0.0.1:1935/live", "secret-key-42"), (reopened.Url, reopened.StreamKey));
            // Opening a saved file must not mark the document as changed.
            Assert.False(opened.IsDirty);
        });
    }

    [AvaloniaFact]
    public async Task FileFromASecondStartOpensAsAnotherActiveDocument()
    {
        await WithMainWindow(async (_, viewModel, _, folder) =>
        {
            var path = Path.Combine(folder, "second.vlsp");
            // Saving and closing a second document makes the first one active again, which is the
            // starting state for the relay below.
            var first = viewModel.Workspace.ActiveDocument!;
            var document = await viewModel.Workspace.NewAsync(TestContext.Current.CancellationToken);
            Assert.True(await viewModel.Workspace.SaveAsAsync(document, path, TestContext.Current.CancellationToken));
            Assert.True(await viewModel.Workspace.CloseAsync(document, TestContext.Current.CancellationToken));
            Assert.Same(first, viewModel.Workspace.ActiveDocument);

            // Stands in for the relay that forwards a file passed to a second start of the
            // program.
            Assert.True(await viewModel.OpenPresentationFromExternalRequestAsync(path));

            // Two documents: the starting one and the file opened by the relay, which becomes
            // active.
            Assert.Equal(2, viewModel.Workspace.Documents.Count);
            Assert.Equal(path, viewModel.Workspace.ActiveDocument!.FilePath);
            // The workspace and the project view model must agree on the active document after the
            // relay.
            Assert.Same(viewModel.Workspace.ActiveDocument, viewModel.Project.ActiveDocument);
        });
    }
    [AvaloniaFact]
    public async Task DocumentRecoveredFromItsAutoSaveAsksToSaveOnClose()
    {
        await WithMainWindow(async (window, viewModel, _, folder) =>
        {
            var cancellation = TestContext.Current.CancellationToken;
            var path = Path.Combine(folder, "recovered.vlsp");
            var document = viewModel.Workspace.ActiveDocument!;
            Assert.True(await viewModel.Workspace.SaveAsAsync(document, path, cancellation));
            // The slide is added after saving, so the file holds one scene and the autosave
            // flushed next holds two.
            document.Project.AddSlide(new global::CallaVia.Studio.Domain.Project.Scene());
            await viewModel.Project.FlushAutoSaveAsync();

            // What the next start does with the session entry a killed session left.
            var restored = await viewModel.Workspace.RestoreAutoSaveAsync(document.StorageContext.PresentationId, path, cancellation);
            // Two scenes shows the autosave content was restored rather than the one-scene file.
            Assert.Equal(2, restored!.Project.Scenes.Count);
            // Not awaited yet, because closing a recovered document waits on a prompt; the test
            // pumps until that prompt opens as an owned window and closes it with Cancel, so
            // CloseAsync returns false and the document stays.
            var closing = viewModel.Workspace.CloseAsync(restored, cancellation);
            await ProgramWindow.PumpUntil(() => window.OwnedWindows.Count > 0);
            Assert.Single(window.OwnedWindows).Close(CloseDocumentDecision.Cancel);
            Assert.False(await closing);
        });
    }
    [AvaloniaFact]
    public async Task ImportOfAnotherKindOfFileSaysItsFormatIsNotSupported()
    {
        await WithMainWindow(async (window, viewModel, dialogs, folder) =>
        {
            var menu = window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu");
            dialogs.Path = Path.Combine(folder, "notes.txt");
            // A plain text file is written at the path the import dialog will return.
            File.WriteAllText(dialogs.Path, "notes");

            await Click(menu.GetLogicalDescendants().OfType<MenuItem>().Single(item => ReferenceEquals(item.Command, viewModel.ImportDocumentCommand)));

            // The expected text comes from the localization manager, so the check holds in
            // whatever language is loaded.
            var message = LocalizationManager.Instance.Get("UnsupportedPresentationFormat");
            // The message appears asynchronously, so the test pumps until a TextBlock shows it
            // before asserting.
            await ProgramWindow.PumpUntil(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == message));
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == message);
        });
    }
    [AvaloniaFact]
    public async Task EditorVlspOpensAsANewPresentationOfItsSlides()
    {
        await WithMainWindow(async (window, viewModel, dialogs, folder) =>
        {
            var menu = window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu");
            var text = new SceneElement("title", ElementType.Text, new Rect2D(100, 100, 400, 120), new TextProperties { Text = "Hello editor" });
            viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, text);
            dialogs.Path = Path.Combine(folder, "editor.vlsp");
            // The file is written by the export service, not by the workspace's own save, and
            // opening it imports it as a new presentation.
            await new VlspExportService().ExportAsync(viewModel.Project.Project, dialogs.Path, TestContext.Current.CancellationToken);

            await Click(menu.GetLogicalDescendants().OfType<MenuItem>().Single(item => ReferenceEquals(item.Command, viewModel.OpenProjectCommand)));

            // Two documents: the starting one and the imported one.
            Assert.Equal(2, viewModel.Workspace.Documents.Count);
            var opened = viewModel.Workspace.ActiveDocument!;
            // The imported presentation is not bound to the file it came from, so its FilePath
            // stays null.
            Assert.Null(opened.FilePath);
            Assert.Contains(Assert.Single(opened.Project.Scenes).Elements, e => e.Properties is TextProperties { Text: "Hello editor" });
        });
    }
    [AvaloniaFact]
    public async Task ExportedJpresOpensAsANewPresentationOfItsSlides()
    {
        await WithMainWindow(async (window, viewModel, dialogs, folder) =>
        {
            var menu = window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu");
            var text = new SceneElement("title", ElementType.Text, new Rect2D(100, 100, 400, 120), new TextProperties { Text = "Hello jpres" });
            viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, text);
            viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, new SceneElement("box", ElementType.Shape, new Rect2D(600, 400, 300, 200),
                new GeometricProperties { StartX = 600, StartY = 400, EndX = 900, EndY = 600, ShapeKind = GeometricShapeKind.Rectangle, HasFill = true, FillR = 255, FillG = 0, FillB = 0 }));
            dialogs.Path = Path.Combine(folder, "talk.jpres");
            await new JpresExportService().ExportAsync(viewModel.Project.Project, dialogs.Path, TestContext.Current.CancellationToken);

            await Click(menu.GetLogicalDescendants().OfType<MenuItem>().Single(item => ReferenceEquals(item.Command, viewModel.OpenProjectCommand)));

            Assert.Equal(2, viewModel.Workspace.Documents.Count);
            var elements = Assert.Single(viewModel.Workspace.ActiveDocument!.Project.Scenes).Elements;
            Assert.Contains(elements, e => e.Properties is TextProperties { Text: "Hello jpres" });
            // The one non-text element must come back from the jpres export with exactly its
            // original bounds.
            Assert.Equal(new Rect2D(600, 400, 300, 200), Assert.Single(elements, e => e.Properties is not TextProperties).Bounds);

            // A plain figure whose edges fall between pixels still comes back as a shape in its place.
            dialogs.Path = Path.Combine(folder, "plain.jpres");
            // A hand-made jpres archive holding only presentation.json with one figure object,
            // whose position and size are fractions and whose body is an SVG rectangle.
            using (var archive = System.IO.Compression.ZipFile.Open(dialogs.Path, System.IO.Compression.ZipArchiveMode.Create))
                using (var entry = new StreamWriter(archive.CreateEntry("presentation.json").Open()))
                    entry.Write("""{"Slides":[{"Groups":[{"Objects":[{"$type":"FigureSlideObject","X":0.0962,"Y":0.4463,"Width":0.2,"Height":0.15,"Body":"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 10 10' preserveAspectRatio='none'><rect width='10' height='10' fill='red'/></svg>"}]}]}]}""");
            await Click(menu.GetLogicalDescendants().OfType<MenuItem>().Single(item => ReferenceEquals(item.Command, viewModel.OpenProjectCommand)));
            // The active document is the one just opened, and its single scene must hold the
            // figure as one element.
            var plain = Assert.Single(Assert.Single(viewModel.Workspace.ActiveDocument!.Project.Scenes).Elements);
            Assert.Equal(ElementType.Shape, plain.Type);
            // The expected values are the fractional X and Y multiplied by 1920 and 1080 (0.0962 ×
            // 1920 = 184.704, 0.4463 × 1080 = 482.004), compared to three decimals.
            Assert.Equal(184.704, plain.Bounds.X, 3);
            Assert.Equal(482.004, plain.Bounds.Y, 3);
        });
    }
    [AvaloniaFact]
    public async Task NewPresentationIsUnchangedAndAFailedImportIntoOneLeavesNoTab()
    {
        await WithMainWindow(async (window, viewModel, dialogs, folder) =>
        {
            // A freshly started presentation counts as unchanged.
            Assert.False(viewModel.Workspace.ActiveDocument!.IsDirty);
            dialogs.Path = Path.Combine(folder, "broken.vlsp");
            // The archive's presentation.json holds only an opening brace, which cannot be parsed
            // as JSON.
            using (var archive = System.IO.Compression.ZipFile.Open(dialogs.Path, System.IO.Compression.ZipArchiveMode.Create))
                using (var entry = new StreamWriter(archive.CreateEntry("presentation.json").Open())) entry.Write("{");

            await Click(window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu")
                .GetLogicalDescendants().OfType<MenuItem>().Single(item => ReferenceEquals(item.Command, viewModel.OpenProjectCommand)));

            // After the failed open only the starting document remains, so the failure left no
            // extra tab behind.
            Assert.Single(viewModel.Workspace.Documents);
        });
    }
    [AvaloniaFact]
    public async Task ImportDialogOpensOnThePdfPreviewAndRangeAndImportsPagesTwoToThree()
    {
        await WithMainWindow(async (window, viewModel, _, folder) =>
        {
            // A three-page PDF from the shared import tests helper.
            var path = DocumentImportTests.WritePdf(folder, 3);
            var document = viewModel.Workspace.ActiveDocument!;
            // The dialog as File > Import builds it for a PDF.
            using var settings = new DocumentImportSettingsViewModel(StudioApp.Services.GetRequiredService<IProjectImportService>().PdfImportService) { FilePath = path };
            // The import goes into the current presentation, labelled with its title.
            settings.ConfigureDestination(document.Title, DocumentImportDestination.CurrentPresentation);
            var dialog = new DocumentImportSettingsDialog { DataContext = settings };
            // Not awaited yet: the dialog's result, the chosen settings, arrives only once the
            // import button closes it.
            var closing = dialog.ShowDialog<PdfImportSettings?>(window);
            // Waits until a visible preview image has a source, meaning a page preview has been
            // rendered.
            await ProgramWindow.PumpUntil(() => dialog.GetVisualDescendants().OfType<Image>().Any(image => image.IsEffectivelyVisible && image.Source is not null));
            var range = dialog.GetLogicalDescendants().OfType<NumericUpDown>().ToList();
            // The two range boxes start at the first and last page, 1 and 3, in that order.
            Assert.Equal([1m, 3m], range.Select(box => box.Value));

            // Moving the start to 2 selects pages 2 to 3; clicking Import closes the dialog with
            // those settings.
            range[0].Value = 2;
            dialog.FindControl<Button>("BtnImport")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // The dialog's result is imported at the end of the current presentation rather than
            // into a new one.
            Assert.True(await viewModel.Project.ImportPdfWithSettingsAsync(document, path, (await closing)!,
                new ImportPlacement(SlideInsertPosition.End, null, IntoNewPresentation: false)));
            // The assertion covers the whole scene list, so it holds only if the document ends
            // with exactly two scenes, titled for pages 2 and 3.
            Assert.Equal(["Страница 2", "Страница 3"], document.Project.Scenes.Select(scene => scene.Metadata.Title));
        });
    }
    [AvaloniaFact]
    public async Task FileMenuOffersTheAiPresentationWizardBesideNew()
    {
        await WithMainWindow(async (window, viewModel, _, _) =>
        {
            var menu = window.GetLogicalDescendants().OfType<TitleBarFileMenu>().First(m => m.Name == "TitleBarFileMenu");
            var items = menu.GetLogicalDescendants().OfType<MenuItem>().Where(item => item.Command is not null).ToList();
            // Waits until the second command-bearing menu item can run, then checks that the first
            // two such items are New and the AI wizard.
            await ProgramWindow.PumpUntil(() => items[1].Command?.CanExecute(null) == true);
            Assert.Same(viewModel.NewPresentationCommand, items[0].Command);
            Assert.Same(viewModel.Project.GenerateWithAiCommand, items[1].Command);
            Assert.True(items[1].Command!.CanExecute(null));
        });
    }
    [AvaloniaFact]
    public async Task SyncChipOfAnUnlinkedProjectOffersEverySyncAction()
    {
        await WithMainWindow(async (window, viewModel, _, _) =>
        {
            // The first sync status control in the window; for a project that was never linked it
            // must become visible and offer a button.
            var chip = window.GetLogicalDescendants().OfType<CallaVia.Studio.Controls.ProjectSync.ProjectSyncStatusControl>().First();
            await ProgramWindow.PumpUntil(() => chip.IsEffectivelyVisible);
            var button = Assert.IsType<Button>(chip.Content);
            Assert.True(viewModel.CloudSyncStatus.IsUnlinked && button.IsEffectivelyVisible);
            // Opens the button's flyout and pumps the dispatcher for 300 ms so its items are
            // created.
            button.Flyout!.ShowAt(button);
            await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
            var sync = viewModel.CloudSyncStatus;
            // The flyout must list exactly these eight commands in this order, since the sequences
            // are compared item by item.
            Assert.Equal([sync.SyncNowCommand, sync.LinkCommand, sync.OpenOtherCommand, sync.ApplyCommand, sync.ReviewPublishCommand,
                    sync.ReviewApplyCommand, sync.PostponeConflictCommand, sync.UnlinkCommand],
                Assert.IsType<MenuFlyout>(button.Flyout).Items.Cast<MenuItem>().Select(item => item.Command));
        });
    }
}
