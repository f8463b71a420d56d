/*
 * Turns a PPTX file into a list of scenes by one of two routes: one hands the whole job to
 * PptxImageImport, and the other runs the parser, font extraction and scene mapper itself. Both
 * routes report font substitutions as a warning through an optional notification service, and the
 * second route also reports slides with animation diagnostics. Without a service, nothing is
 * reported. Package checks run PptxArchiveLimits.Validate before opening the file, let the limit
 * exception propagate, and log other open failures as "invalid" or "zero slides". Previews are
 * delegated to PptxImageImport using 1-based slide numbers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.DocumentImport;
using CallaVia.Studio.Services.DocumentImport.Parsing;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services
{
    /// <summary>
    /// Imports PPTX through the shared document-import pipeline.
    /// </summary>
    public class PptxImportService : IPptxImportService
    {
        private readonly INotificationService? _notifications;

        public PptxImportService(INotificationService? notifications = null)
        {
            _notifications = notifications;
        }

        public async Task<System.Collections.Generic.List<Scene>> ImportPptxAsElementsAsync(
            string pptxFilePath,
            string tempResourcesPath,
            PdfImportSettings settings,
            IProgress<(int current, int total)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Keys compare case-insensitively, so font names that differ only in case share one
            // entry. ImportAsync fills this map and it is reported once the scenes are built.
            var substitutions = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            var scenes = await PptxImageImport.ImportAsync(
                pptxFilePath, tempResourcesPath, settings, progress, cancellationToken,
                substitutions);
            ReportFontSubstitutions(substitutions);
            return scenes;
        }

        public async Task<System.Collections.Generic.List<Scene>> ImportPptxAsSlidesAsync(
            string pptxFilePath,
            string tempResourcesPath,
            int dpi = 200,
            IProgress<(int current, int total)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // This check sits outside the try, so its ArgumentException and any
            // PptxArchiveLimitException rethrown by IsValidPptx reach the caller unwrapped.
            if (!IsValidPptx(pptxFilePath))
            {
                throw new System.ArgumentException(
                    "Указанный файл не является валидным PPTX", nameof(pptxFilePath));
            }

            try
            {
                // The parser, the font extraction and the mapper share one log, and the parser and
                // the mapper share one sink, so images the parser writes are available to the
                // mapper.
                var log = new DiagnosticsImportLog();
                var sink = new FolderImageSink(tempResourcesPath);
                var parser = new PptxPresentationParser(sink, log);
                System.Collections.Generic.List<ImportedSlide> imported;
                // The stream is disposed before font extraction and size reading reopen the file
                // by path.
                await using (var stream = System.IO.File.OpenRead(pptxFilePath))
                {
                    imported = await parser.ParseAsync(
                        stream, System.Guid.NewGuid(), cancellationToken, progress);
                }

                var embeddedFonts = PptxEmbeddedFonts.Extract(
                    pptxFilePath, tempResourcesPath, log, cancellationToken);
                var mapper = new ImportedSceneMapper(
                    sink,
                    log,
                    sourceSizePoints: PptxImageImport.ReadSizePoints(pptxFilePath),
                    embeddedFonts: embeddedFonts);

                var scenes = mapper.Map(imported, cancellationToken);
                // If cancellation was requested during mapping, this stops the import before any
                // warning is shown.
                cancellationToken.ThrowIfCancellationRequested();
                ReportFontSubstitutions(mapper.FontSubstitutions);
                ReportAnimationWarnings(parser.AnimationWarningSlides, scenes);
                return scenes;
            }
            catch (System.Exception ex) when (ex is not System.ArgumentException
                                              and not System.OperationCanceledException)
            {
                // Every failure except argument errors and cancellation is rethrown as
                // InvalidOperationException, with the message prefixed and the original kept as
                // the inner exception.
                throw new System.InvalidOperationException(
                    "Ошибка при импорте PPTX: " + ex.Message, ex);
            }
        }

        private void ReportFontSubstitutions(
            System.Collections.Generic.IReadOnlyDictionary<string, string> substitutions)
        {
            // Nothing is shown without a service or when no font was substituted.
            if (_notifications is null || substitutions.Count == 0) return;
            // Each pair becomes one "key → value" line, so two substitutions give two lines under
            // the message.
            var details = string.Join("\n", substitutions.Select(
                pair => pair.Key + " → " + pair.Value));
            _notifications.ShowWarning(
                LocalizationManager.Instance.Get("DocumentImport_FontSubstitutionsTitle"),
                LocalizationManager.Instance.Get("DocumentImport_FontSubstitutionsMessage")
                + "\n" + details);
        }

        private void ReportAnimationWarnings(
            System.Collections.Generic.IReadOnlyCollection<int> parserSlides,
            System.Collections.Generic.IReadOnlyList<Scene> scenes)
        {
            if (_notifications is null) return;
            // Scene positions become 1-based numbers: a scene at index 0 with schedule diagnostics
            // counts as slide 1.
            var mapperSlides = scenes
                .Select((scene, index) => new { scene, index })
                .Where(item => item.scene.AnimationStore.Schedule.Diagnostics.Length > 0)
                .Select(item => item.index + 1);
            // The two sources are merged, deduplicated and sorted ascending. For example, parser
            // {3, 1} and mapper {1, 5} give 1, 3, 5.
            int[] slides = parserSlides
                .Concat(mapperSlides)
                .Distinct()
                .Order()
                .ToArray();
            if (slides.Length == 0) return;
            // At most 20 numbers are listed, and "…" marks the rest. With 25 slides the list ends
            // after the 20th.
            var list = string.Join(", ", slides.Take(20));
            if (slides.Length > 20) list += "…";
            _notifications.ShowWarning(
                LocalizationManager.Instance.Get("DocumentImport_AnimationWarningsTitle"),
                LocalizationManager.Instance.Get("DocumentImport_AnimationWarningsMessage") + " " + list);
        }

        public bool IsValidPptx(string filePath)
        {
            if (!System.IO.File.Exists(filePath)) return false;
            // The extension is lowercased first, so ".PPTX" also passes.
            var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            if (extension != ".pptx") return false;
            try
            {
                // The archive limits are checked before the package is opened. A limit breach is
                // rethrown so callers see it rather than a plain false.
                PptxArchiveLimits.Validate(filePath);
                using var presentation = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(filePath, false);
                return presentation.PresentationPart != null;
            }
            catch (PptxArchiveLimitException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // Any other failure, such as a corrupt zip, is logged and treated as "not a PPTX".
                Engine.Diagnostics.DiagnosticsLogger.Warn(
                    "PptxImport", "Not a PPTX package: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The blocking package open runs on a thread-pool thread.
        /// </summary>
        public Task<int> GetSlideCountAsync(string pptxFilePath) =>
            Task.Run(() => GetSlideCountCore(pptxFilePath));

        private static int GetSlideCountCore(string pptxFilePath)
        {
            try
            {
                PptxArchiveLimits.Validate(pptxFilePath);
                using var presentation =
                    DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(pptxFilePath, false);
                // A package without a presentation part counts as zero slides.
                return presentation.PresentationPart?.SlideParts.Count() ?? 0;
            }
            catch (PptxArchiveLimitException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                Engine.Diagnostics.DiagnosticsLogger.Warn(
                    "PptxImport", "Slide count unavailable: " + ex.Message);
                return 0;
            }
        }

        public Task<Avalonia.Media.Imaging.Bitmap> GetFirstSlidePreviewAsync(
            string pptxFilePath, int dpi = 96) =>
            PptxImageImport.PreviewAsync(pptxFilePath, dpi, slide: 1);

        public Task<Avalonia.Media.Imaging.Bitmap> GetSlidePreviewAsync(
            string pptxFilePath, int slide, int dpi = 96,
            CancellationToken cancellationToken = default) =>
            PptxImageImport.PreviewAsync(pptxFilePath, dpi, slide, cancellationToken);

        /// <summary>
        /// Always reports that import is available.
        /// </summary>
        public bool IsImportAvailable() => true;
    }
}
