/*
 * Exports a two-scene project, a title and then a 64x48 image, to PPTX, JPRES and the editor's
 * VLSP format, and reads each file back with the matching importer. The tests then check the scene
 * count, text, bounds and image. Stub dialogs supply the format, the options and the output path,
 * and they run the export inline, so PresentationExportManager works without any UI. A
 * notification stub collects errors, which must stay empty. One further test checks that a JPRES
 * source archive holding a duplicate entry is refused as soon as its resources are enumerated.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DocumentImport;
using JpresExportBuilder = CallaVia.Studio.Services.DocumentImport.Parsing.JpresExportBuilder;
using JpresSourceResources = CallaVia.Studio.Services.DocumentImport.Parsing.JpresSourceResources;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels.Managers;
using DocumentFormat.OpenXml.Packaging;
using System.IO.Compression;
using SkiaSharp;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class PresentationExportTests
{
    /// <summary>
    /// Always answers with the given format and the options (format, false). It awaits the export
    /// inline with the caller's token and a Progress that nothing listens to, and returns the
    /// export's own count.
    /// </summary>
    private sealed class ExportDialog(PresentationExportFormat format) : IPresentationExportDialogService
    {
        public Task<PresentationExportFormat?> ShowFormatDialogAsync() => Task.FromResult<PresentationExportFormat?>(format);
        public Task<PresentationExportOptions?> ShowOptionsDialogAsync() => Task.FromResult<PresentationExportOptions?>(new(format, false));
        public async Task<int?> RunExportAsync(Func<CancellationToken, IProgress<(int Current, int Total)>?, Task<int>> export,
            CancellationToken cancellationToken) => await export(cancellationToken, new Progress<(int Current, int Total)>());
    }

    /// <summary>
    /// Every save dialog returns the fixed output path, and every open dialog returns null as if
    /// cancelled.
    /// </summary>
    private sealed class SaveDialog(string path) : IFileDialogService
    {
        public Task<string?> ShowSaveDialogAsync(string title, string defaultExtension,
            IReadOnlyList<(string Name, string Extension)> filters, string? suggestedFileName = null) => Task.FromResult<string?>(path);
        public Task<string?> ShowOpenDialogAsync(string title, IReadOnlyList<(string Name, string Extensions)> filters) => Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Keeps only error notices, as "title: message", so a test can assert that the export reported
    /// none.
    /// </summary>
    private sealed class Notices : INotificationService
    {
        public List<string> Errors { get; } = [];
        public void Attach(Avalonia.Controls.TopLevel host) { }
        public void ShowInfo(string title, string message) { }
        public void ShowWarning(string title, string message) { }
        public void ShowError(string title, string message) => Errors.Add($"{title}: {message}");
        public void ShowWarningAction(string title, string message, Action action) { }
    }

    // Scene 1: a title; scene 2: a 64x48 picture from the project's resource folder.
    private static CallaVia.Studio.Domain.Project.Project TwoSceneProject(string root)
    {
        // The picture is written as leaf.png into the "media" folder, and ResourceBasePath is set
        // to that folder so the relative ImagePath resolves there.
        var resources = Directory.CreateDirectory(Path.Combine(root, "media")).FullName;
        using (var bitmap = new SKBitmap(64, 48))
        {
            // A single solid colour lets the PPTX test find the leaf by reading one pixel.
            bitmap.Erase(SKColors.SeaGreen);
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(Path.Combine(resources, "leaf.png"), png.ToArray());
        }
        var project = new CallaVia.Studio.Domain.Project.Project { Title = "Biology" };
        // Each CreateNewSlide call adds a new scene, so the project ends with two scenes: the
        // title first, then the leaf.
        project.CreateNewSlide().AddElement(new SceneElement("title", ElementType.Text, new Rect2D(100, 100, 1200, 200),
            new TextProperties { Text = "Photosynthesis", FontSize = 48 }));
        project.CreateNewSlide().AddElement(new SceneElement("leaf", ElementType.Image, new Rect2D(160, 160, 640, 480),
            new ImageProperties { ImagePath = "leaf.png" }));
        project.ResourceBasePath = resources;
        return project;
    }

    private static async Task<string> ExportThroughManagerAsync(string root, PresentationExportFormat format, string extension)
    {
        // The save stub returns "out." plus the extension under root, which is the file the
        // asserts expect to exist.
        var output = Path.Combine(root, "out." + extension);
        var notices = new Notices();
        await new PresentationExportManager(new ExportDialog(format), new SaveDialog(output), notices)
            .ExportAsync(TwoSceneProject(root), TestContext.Current.CancellationToken);
        Assert.Empty(notices.Errors);
        Assert.True(File.Exists(output));
        return output;
    }

    [Fact]
    public async Task PptxExportWritesASlidePerSceneThatTheImporterReadsBack()
    {
        var root = Directory.CreateTempSubdirectory("callavia-export-").FullName;
        try
        {
            var output = await ExportThroughManagerAsync(root, PresentationExportFormat.Pptx, "pptx");
            // The package is opened read-only; its slide id list holds one child for each slide.
            using (var document = PresentationDocument.Open(output, false))
                Assert.Equal(2, document.PresentationPart!.Presentation!.SlideIdList!.ChildElements.Count);

            var scenes = await new PptxImportService().ImportPptxAsSlidesAsync(output, Path.Combine(root, "imported"),
                cancellationToken: TestContext.Current.CancellationToken);
            Assert.Equal(2, scenes.Count);
            // Each slide is a picture of its scene: the leaf shows where it stood on the second one.
            var slide = Assert.IsType<ImageProperties>(Assert.Single(scenes[1].Elements).Properties);
            using var bitmap = SKBitmap.Decode(slide.AbsoluteImagePath);
            Assert.Equal(SKColors.SeaGreen, bitmap.GetPixel(480, 400));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task JpresExportPassesValidationAndReimportsScenesAndText()
    {
        var root = Directory.CreateTempSubdirectory("callavia-export-").FullName;
        try
        {
            var output = await ExportThroughManagerAsync(root, PresentationExportFormat.Jpres, "jpres");
            // ValidateArchive throws on an invalid archive, so reaching the import means the
            // export passed validation.
            JpresExportBuilder.ValidateArchive(output);

            var imported = await new JpresImportService().ImportJpresAsSlidesAsync(output, Path.Combine(root, "imported"));
            Assert.Equal(2, imported.Scenes.Count);
            var title = Assert.Single(imported.Scenes[0].Elements);
            var text = Assert.IsType<TextProperties>(title.Properties);
            // The text, font size and bounds must come back exactly as they were built.
            Assert.Equal(("Photosynthesis", 48f, new Rect2D(100, 100, 1200, 200)), (text.Text, text.FontSize, title.Bounds));
            var image = Assert.IsType<ImageProperties>(Assert.Single(imported.Scenes[1].Elements).Properties);
            using var bitmap = SKBitmap.Decode(image.AbsoluteImagePath);
            // The image keeps its 64x48 size, so the export carries the picture file itself rather
            // than a render of the slide.
            Assert.Equal((64, 48), (bitmap.Width, bitmap.Height));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void RetainedJpresArchiveWithALateDuplicateYieldsNoEntry()
    {
        var root = Directory.CreateTempSubdirectory("callavia-export-").FullName;
        try
        {
            var project = TwoSceneProject(root);
            // The archive in the resource folder lists ".files/a.png" first and then
            // "presentation.json" twice, so the duplicate comes after a resource entry.
            using (var zip = ZipFile.Open(Path.Combine(project.ResourceBasePath!, "source.jpres"), ZipArchiveMode.Create))
                foreach (var name in new[] { ".files/a.png", "presentation.json", "presentation.json" })
                    zip.CreateEntry(name);
            // A hidden zero-size envelope element points at source.jpres through
            // jpresSourceArchivePath, relative to the resource folder.
            project.Scenes[0].AddPreservedOpaqueElement(new SceneElementDto
            {
                Id = "envelope", Type = JpresSourceResources.EnvelopeType, X = 0, Y = 0, Width = 0, Height = 0, ZIndex = 0,
                Rotation = 0, IsVisible = false, Properties = new() { ["jpresSourceArchivePath"] = "source.jpres" }
            });
            // The whole archive is refused before its first resource reaches the export.
            Assert.Throws<InvalidDataException>(() => JpresSourceResources.Files(project).First());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task VlspExportReadsBackThroughTheEditorBridge()
    {
        var root = Directory.CreateTempSubdirectory("callavia-export-").FullName;
        try
        {
            // The editor-.vlsp writer; the manager's .vlsp choice saves the native project instead.
            var output = Path.Combine(root, "out.vlsp");
            // This writes the editor's VLSP format directly, without going through the manager.
            await new VlspExportService().ExportAsync(TwoSceneProject(root), output, TestContext.Current.CancellationToken);
            // IsEditorVlsp must recognise the file as the editor's format before the bridge
            // importer reads it.
            Assert.True(VlspBridgeImporter.IsEditorVlsp(output));

            var (name, scenes) = await new VlspBridgeImporter().ImportAsync(output, Path.Combine(root, "imported"),
                TestContext.Current.CancellationToken);
            // The project Title comes back as the imported name.
            Assert.Equal("Biology", name);
            Assert.Equal(2, scenes.Count);
            var title = Assert.Single(scenes[0].Elements);
            var text = Assert.IsType<TextProperties>(title.Properties);
            Assert.Equal(("Photosynthesis", 48f, new Rect2D(100, 100, 1200, 200)), (text.Text, text.FontSize, title.Bounds));
            var image = Assert.IsType<ImageProperties>(Assert.Single(scenes[1].Elements).Properties);
            using var bitmap = SKBitmap.Decode(image.AbsoluteImagePath);
            Assert.Equal((64, 48), (bitmap.Width, bitmap.Height));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
