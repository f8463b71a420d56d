/*
 * Turns a PPTX file into scenes that each hold one locked, full-slide picture. ImportAsync parses
 * every slide into intermediate scenes inside a temporary staging folder and renders each one with
 * PptxSlideRasterizer. It then writes each render as a PNG under resourcesPath/images and wraps it
 * in a new scene sized to the target canvas. Progress runs over a doubled total, with parsing
 * filling the first half and rendering the second. PreviewAsync uses the same parse-and-render
 * path for a single slide at a capped size and returns an Avalonia bitmap. Staging folders and any
 * uncommitted PNGs are removed in finally blocks, and a failed removal is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using DocumentFormat.OpenXml.Packaging;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>Imports PPTX slides as high-resolution locked picture pages.</summary>
internal static class PptxImageImport
{
    /// <summary>
    /// Forwards the parser's progress but doubles the total so parsing fills the first half of the
    /// bar, e.g. a parser report of (3, 10) becomes (3, 20); checked throws OverflowException if
    /// doubling overflows.
    /// </summary>
    private sealed class ParseProgress(IProgress<(int Completed, int Total)> target)
        : IProgress<(int Completed, int Total)>
    {
        public void Report((int Completed, int Total) value)
            => target.Report((value.Completed, checked(value.Total * 2)));
    }

    /// <summary>
    /// Settings are checked before Task.Run, so invalid settings throw directly to the caller
    /// instead of faulting the returned task.
    /// </summary>
    internal static Task<List<Scene>> ImportAsync(
        string path, string resourcesPath, PdfImportSettings settings,
        IProgress<(int Completed, int Total)>? progress, CancellationToken ct,
        IDictionary<string, string>? fontSubstitutions = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Rejects Position values that are not named members of their enum.
        if (!Enum.IsDefined(
            settings.Position))
            throw new ArgumentOutOfRangeException(nameof(settings));
        // Only Uniform and UniformToFill are accepted as stretch modes.
        if (settings.StretchMode
            is not (Avalonia.Media.Stretch.Uniform or Avalonia.Media.Stretch.UniformToFill))
            throw new ArgumentOutOfRangeException(nameof(settings));
        // NaN and infinities fail IsFinite, and finite values must lie in [0, 1].
        if (!double.IsFinite(settings.Opacity)
            || settings.Opacity is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(settings));

        var dpi = settings.Dpi;
        // The stretch goes into the element properties as a double holding the enum's numeric
        // value.
        double stretch = (int)settings.StretchMode;
        var bounds = settings.GetContainerBounds(settings.TargetCanvasSize);
        // With grouping on, every page of this import shares one fresh id; without it, each page
        // gets an empty string.
        var groupId = settings.GroupPages ? Guid.NewGuid().ToString("N") : string.Empty;
        var zIndex = settings.ZIndex;
        var opacity = (float)settings.Opacity;
        return Task.Run(async () =>
        {
            ct.ThrowIfCancellationRequested();
            PptxArchiveLimits.Validate(path);
            // The pixel size is computed once from the first slide-size read and reused for every
            // slide; GetPixelSize throws when the dpi or the resulting size is out of range.
            var points = ReadSizePoints(path);
            var (pixelWidth, pixelHeight) = PptxSlideRasterizer.GetPixelSize(points, dpi);
            // Parsed media and extracted fonts go here and are thrown away afterwards; only the
            // final PNGs are written under resourcesPath.
            var staging = Directory.CreateTempSubdirectory("callavia-pptx-");
            // Holds the PNGs written so far, so that a cancellation or failure part-way through
            // deletes them in the finally block.
            var pending = new List<string>();
            try
            {
                var parseProgress = progress is null ? null : new ParseProgress(progress);
                var scenes = await ParseAsync(path, staging.FullName, points, ct,
                    parseProgress, fontSubstitutions: fontSubstitutions).ConfigureAwait(false);
                var imported = new List<Scene>(scenes.Count);
                var imagesDir = Path.Combine(resourcesPath, "images");
                // The images folder is created only when at least one slide was parsed.
                if (scenes.Count > 0)
                    Directory.CreateDirectory(imagesDir);
                for (var pageIndex = 0; pageIndex < scenes.Count; pageIndex++)
                {
                    ct.ThrowIfCancellationRequested();
                    using var image = PptxSlideRasterizer.Render(
                        scenes[pageIndex], pixelWidth, pixelHeight, ct);
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                        ?? throw new InvalidOperationException("Could not encode the slide image.");
                    ct.ThrowIfCancellationRequested();
                    var imagePath = Path.Combine(
                        imagesDir, $"pptx_slide_{Guid.NewGuid():N}.png");
                    // CreateNew throws rather than overwriting if the file name already exists.
                    using (var stream = new FileStream(imagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The path is recorded before any bytes are written, so a failed write
                        // still leaves the partial file for cleanup.
                        pending.Add(imagePath);
                        encoded.SaveTo(stream);
                    }
                    ct.ThrowIfCancellationRequested();

                    // pageNumber is 1-based and stored as a double, and the source path is made
                    // absolute.
                    var element = ElementTypeRegistry.Instance.CreateElement("image", new Dictionary<string, object?>
                    {
                        ["imagePath"] = imagePath,
                        ["stretch"] = stretch,
                        ["pageNumber"] = pageIndex + 1.0,
                        ["sourceDocumentPath"] = Path.GetFullPath(path),
                        ["documentGroupId"] = groupId
                    }, bounds)
                        ?? throw new InvalidOperationException("Image element handler is unavailable.");
                    element.IsLocked = true;
                    element.ZIndex = zIndex;
                    element.Opacity = opacity;
                    // Titles follow the pattern "Deck (3)" for the third slide of Deck.pptx.
                    var scene = new Scene(new SceneMetadata
                    {
                        Id = Guid.NewGuid(),
                        Title = $"{Path.GetFileNameWithoutExtension(path)} ({pageIndex + 1})",
                        Size = settings.TargetCanvasSize
                    });
                    scene.AddElement(element);
                    imported.Add(scene);
                    // This is the second half of the progress range: with 10 slides, the first
                    // rendered slide reports (11, 20) and the last reports (20, 20).
                    progress?.Report((scenes.Count + pageIndex + 1, checked(scenes.Count * 2)));
                }
                ct.ThrowIfCancellationRequested();
                // Emptying the list commits the PNGs, because the finally block then has nothing
                // to delete.
                pending.Clear();
                return imported;
            }
            finally
            {
                foreach (var imagePath in pending) DeleteFile(imagePath);
                DeleteStaging(staging);
            }
        }, ct);
    }

    /// <summary>
    /// slide is 1-based; the method returns null when parsing yields no scene for it.
    /// </summary>
    internal static Task<Bitmap?> PreviewAsync(
        string path, int dpi, int slide = 1, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(slide, 1);
        return Task.Run(async () =>
        {
            PptxArchiveLimits.Validate(path);
            var points = ReadSizePoints(path);
            var (width, height) = PptxSlideRasterizer.GetPixelSize(points, dpi);
            // Fits the render inside 960×540 without upscaling, e.g. a 1280×720 slide gives
            // min(0.75, 0.75) = 0.75 and renders at 960×540.
            var scale = Math.Min(1, Math.Min(960.0 / width, 540.0 / height));
            var staging = Directory.CreateTempSubdirectory("callavia-pptx-preview-");
            try
            {
                // Parses at most one slide, starting at the requested one, without progress
                // reporting.
                var scenes = await ParseAsync(
                    path, staging.FullName, points, cancellationToken, null, 1, firstSlide: slide)
                    .ConfigureAwait(false);
                if (scenes.Count == 0)
                    return null;
                // Truncating to int can reach zero for extreme aspect ratios, so each side is kept
                // at one pixel or more.
                using var image = PptxSlideRasterizer.Render(scenes[0],
                    Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)),
                    cancellationToken);
                using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                    ?? throw new InvalidOperationException("Could not encode the slide preview.");
                using var stream = encoded.AsStream();
                return new Bitmap(stream);
            }
            finally
            {
                DeleteStaging(staging);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Converts the slide size from EMU to points at 12700 EMU per point, e.g. 12192000×6858000 EMU
    /// gives 960×540 pt; a wrong extension or a missing or non-positive size throws.
    /// </summary>
    internal static Size2D ReadSizePoints(string path)
    {
        if (!Path.GetExtension(path).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Expected a PPTX file.", nameof(path));
        using var document = PresentationDocument.Open(path, false);
        var size = document.PresentationPart?.Presentation?.SlideSize;
        // A null size or a null component also matches "is not > 0", so absent values fall into
        // the same error.
        if (size?.Cx?.Value is not > 0 || size.Cy?.Value is not > 0)
            throw new InvalidDataException("The presentation does not specify a valid slide size.");
        return new Size2D(size.Cx.Value / 12700.0, size.Cy.Value / 12700.0);
    }

    /// <summary>
    /// Parses the package with the parser writing media into resourcesPath through the folder sink.
    /// It then checks every extracted image against the raster limits, extracts embedded fonts and
    /// maps the result to scenes. The mapper's font substitutions are copied into the caller's
    /// dictionary, overwriting existing keys.
    /// </summary>
    private static async Task<List<Scene>> ParseAsync(
        string path, string resourcesPath, Size2D size, CancellationToken ct,
        IProgress<(int Completed, int Total)>? progress = null,
        int maxSlides = int.MaxValue,
        IDictionary<string, string>? fontSubstitutions = null,
        int firstSlide = 1)
    {
        var log = new DiagnosticsImportLog();
        var sink = new FolderImageSink(resourcesPath);
        var parser = new PptxPresentationParser(sink, log, true);
        await using var input = File.OpenRead(path);
        var parsed = await parser.ParseAsync(
            input, Guid.NewGuid(), ct, progress, maxSlides, firstSlide).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        foreach (var imagePath in Directory.EnumerateFiles(Path.Combine(resourcesPath, "images")))
        {
            ct.ThrowIfCancellationRequested();
            // Files that Skia cannot open are not rejected here; only decodable images are
            // size-checked.
            PptxSlideRasterizer.ValidateEncodedImageSize(imagePath);
        }
        var fonts = PptxEmbeddedFonts.Extract(path, resourcesPath, log, ct);
        var mapper = new ImportedSceneMapper(
            sink, log, size, fonts, ImportedIdentity.Fresh);
        var scenes = mapper.Map(parsed);
        if (fontSubstitutions is not null)
        {
            foreach (var pair in mapper.FontSubstitutions)
                fontSubstitutions[pair.Key] = pair.Value;
        }
        return scenes;
    }

    /// <summary>
    /// Only IO and access errors are swallowed and logged; any other exception propagates out of
    /// the calling finally block.
    /// </summary>
    private static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Warn(nameof(PptxImageImport), $"Could not remove incomplete image '{path}': {ex.Message}");
        }
    }

    private static void DeleteStaging(DirectoryInfo staging)
    {
        // Deletes the staging folder recursively, including everything the parser and font
        // extraction wrote into it.
        try { staging.Delete(true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Warn(nameof(PptxImageImport), $"Could not remove temporary import '{staging.FullName}': {ex.Message}");
        }
    }
}
