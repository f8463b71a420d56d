/*
 * Renders a compiled Motion deck in two ways: a PNG contact sheet of individually sampled frames,
 * and an MP4 of the whole deck timeline. Each entry point first runs its validator (SelectScenes
 * or ValidateVideo), which checks sizes, counts and budgets before any surface or file is
 * allocated. Each sample or frame is then resolved to a scene, time, phase and optional transition
 * request and passed to a McpMotionBatchRenderSession. Video timing uses TimeSpan ticks
 * throughout: VideoSegments lays slides and transitions on one tick timeline, and FrameTicks and
 * FrameCount map frame indices onto it. The export writes to a private temporary file that is
 * hashed and then moved into place without overwriting anything.
 */
using System.Globalization;
using System.Security.Cryptography;
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Mcp;

namespace CallaVia.Studio.Services.Mcp
{
    /// <summary>Owns rendered-motion batch validation and sheet composition.</summary>
    internal static class McpMotionBatchService
    {
        /// <summary>
        /// Upper bound on samples per contact sheet, matching the 1..32 range in the validation
        /// message.
        /// </summary>
        internal const int MaximumSamples = 32;
        /// <summary>
        /// Height of the caption strip under each cell; the label baseline is drawn 19 pixels into
        /// it.
        /// </summary>
        private const int LabelHeight = 28;
        /// <summary>
        /// Cap on the encoded MP4 size (512 MiB), checked after every frame and again after the
        /// encoder completes.
        /// </summary>
        private const long MaximumVideoBytes = 512L * 1024 * 1024;
        /// <summary>
        /// Cap on frames multiplied by width and height for one video export.
        /// </summary>
        private const long MaximumVideoPixels = 2_000_000_000L;

        /// <summary>
        /// Validates a contact-sheet request and returns the distinct scenes its samples touch, so
        /// the render session is built only for those scenes.
        /// </summary>
        internal static IReadOnlyList<Scene> SelectScenes(
            MotionCompilation compilation,
            McpMotionBatchRequest request)
        {
            RequireCompilation(compilation);
            ArgumentNullException.ThrowIfNull(request);
            // A null sample list is rejected here along with an empty or oversized one, so later
            // code can rely on Samples.Count being 1..32.
            if (request.Samples is null || request.Samples.Count < 1 || request.Samples.Count > MaximumSamples)
            {
                throw new ArgumentException("Contact sheet requires 1..32 samples.", nameof(request));
            }

            ValidateDimensions(compilation, request.Width, request.Height);
            // The width check runs after ValidateDimensions, so the effective cell width range is
            // 16..960.
            if (request.Width > 960 || request.Columns is < 1 or > 8)
            {
                throw new ArgumentException("Contact sheet cells require width <=960 and columns 1..8.", nameof(request));
            }
            // Columns never exceed the sample count, so three samples with Columns 8 give a sheet
            // three cells wide instead of leaving five empty.
            var columns = Math.Min(request.Columns, request.Samples.Count);
            // Ceiling division done in long, which also makes sheetHeight long; for example 10
            // samples in 4 columns give (10 + 3) / 4 = 3 rows.
            var rows = (request.Samples.Count + columns - 1L) / columns;
            var sheetWidth = columns * request.Width;
            var sheetHeight = rows * (request.Height + LabelHeight);
            // Continuing the example with 320 by 180 cells: the sheet is 1280 wide and 3 * (180 +
            // 28) = 624 high, well inside both limits.
            if (sheetWidth > 4096 || sheetHeight > 4096 || sheetWidth * sheetHeight > 16_777_216)
            {
                throw new ArgumentException("Contact sheet exceeds 4096 per axis or 16 megapixels.", nameof(request));
            }
            var project = ProjectFor(compilation);
            // Keyed by scene id so that samples repeating a scene add it only once; TryAdd keeps
            // the first instance seen.
            var scenes = new Dictionary<Guid, Scene>();
            foreach (var sample in request.Samples)
            {
                if (sample is null)
                {
                    throw new ArgumentException("Samples cannot be null.", nameof(request));
                }

                // Resolving here also validates each sample's slide ids, phase, times and click
                // ordinal before anything is rendered.
                var resolved = ResolveSample(compilation, project, sample, request.Width, request.Height);
                scenes.TryAdd(resolved.Scene.Metadata.Id, resolved.Scene);
                if (resolved.Transition is not null)
                {
                    // A transition sample needs its outgoing scene as well as the incoming one, so
                    // both go into the set.
                    scenes.TryAdd(resolved.Transition.FromScene.Metadata.Id, resolved.Transition.FromScene);
                }
            }

            // The element budget counts each distinct scene once, not once per sample.
            if (scenes.Values.Sum(scene => scene.Elements.Count) > 2_000)
            {
                throw new ArgumentException("Contact sheet supports at most 2000 elements across selected scenes.", nameof(request));
            }

            return [.. scenes.Values];
        }

        /// <summary>
        /// Renders every sample into its grid cell, draws a caption under it and encodes the whole
        /// sheet as a PNG, returning the inspection data for each sample in order.
        /// </summary>
        public static McpMotionBatchResult Render(
            MotionCompilation compilation,
            McpMotionBatchRequest request,
            CancellationToken cancellationToken)
        {
            var scenes = SelectScenes(compilation, request);
            var project = ProjectFor(compilation);
            // Repeats the geometry from SelectScenes in int arithmetic; the bounds it enforced
            // keep these values within 4096 per axis.
            var columns = Math.Min(request.Columns, request.Samples.Count);
            var rows = (request.Samples.Count + columns - 1) / columns;
            var sheetWidth = columns * request.Width;
            var sheetHeight = rows * (request.Height + LabelHeight);
            using var sheet = SKSurface.Create(new SKImageInfo(sheetWidth, sheetHeight, SKColorType.Rgba8888, SKAlphaType.Premul))
                              ?? throw new InvalidOperationException("Contact sheet allocation failed.");
            using var batch = new McpMotionBatchRenderSession(scenes, request.Width, request.Height, cancellationToken);
            // Every cell and label strip starts from this dark fill, so an unrendered area shows
            // as background instead of transparency.
            sheet.Canvas.Clear(new(0x14, 0x14, 0x18));
            using var font = new SKFont(SKTypeface.Default, 13);
            using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            var motionResults = new List<McpMotionBatchFrameResult>(request.Samples.Count);
            for (var index = 0; index < request.Samples.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sample = request.Samples[index];
                // Samples are resolved a second time here because SelectScenes returns only the
                // scene set and not the per-sample results.
                var resolved = ResolveSample(compilation, project, sample, request.Width, request.Height);
                using var frame = batch.Render(
                    resolved.Scene,
                    resolved.Transition is null ? resolved.TimeMs : 0,
                    resolved.Phase,
                    resolved.ReleasedClickOrdinal,
                    resolved.Transition,
                    true,
                    cancellationToken,
                    out var inspection);
                // Cells fill row by row: with 4 columns, index 5 lands in column 1 of row 1.
                var x = index % columns * request.Width;
                var y = index / columns * (request.Height + LabelHeight);
                sheet.Canvas.DrawImage(frame, x, y);
                // Save and Restore scope the clip to this one caption, so a long label is cut at
                // its own strip instead of drawing into the neighbouring cell.
                sheet.Canvas.Save();
                sheet.Canvas.ClipRect(SKRect.Create(x, y + request.Height, request.Width, LabelHeight));
                var route = sample.ToSlideId is null ? sample.SlideId : $"{sample.SlideId} > {sample.ToSlideId}";
                // Invariant culture keeps the millisecond figure formatted the same way whatever
                // the host locale; D2 pads the one-based index to two digits.
                var label = string.Create(CultureInfo.InvariantCulture,
                    $"{index + 1:D2} | {route} | {sample.TimeMs} ms | {sample.Phase}");
                sheet.Canvas.DrawText(label, x + 8, y + request.Height + 19, font, paint);
                sheet.Canvas.Restore();
                motionResults.Add(new McpMotionBatchFrameResult(index, sample, inspection));
            }

            cancellationToken.ThrowIfCancellationRequested();
            using var image = sheet.Snapshot();
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                                ?? throw new InvalidOperationException("Contact sheet PNG encoding failed.");
            return new McpMotionBatchResult(encoded.ToArray(), sheetWidth, sheetHeight, motionResults);
        }

        /// <summary>
        /// Checks a video request without rendering: dimensions, even sizes, fps, output path,
        /// element count, absence of click or interactive tracks, and the duration, frame and pixel
        /// budgets.
        /// </summary>
        internal static void ValidateVideo(
            MotionCompilation compilation,
            McpMotionVideoRequest request)
        {
            RequireCompilation(compilation);
            ArgumentNullException.ThrowIfNull(request);
            ValidateDimensions(compilation, request.Width, request.Height);
            if ((request.Width & 1) != 0 || (request.Height & 1) != 0 || request.Fps is < 1 or > 60)
            {
                throw new ArgumentException("Video requires even width/height and integer fps 1..60.", nameof(request));
            }

            ValidateOutputPath(request.OutputPath);
            if (compilation.Scenes.Sum(scene => scene.Elements.Count) > 2_000)
            {
                throw new ArgumentException("Video supports at most 2000 elements across all scenes.", nameof(compilation));
            }
            // The export loop renders every frame with released click ordinal zero and no
            // interaction, so any click-triggered entry or interactive branch could never play;
            // such decks are refused outright.
            if (compilation.Scenes.SelectMany(scene => scene.AnimationStore.Entries).Any(entry =>
                    entry.Trigger == AnimationTrigger.Click || entry.Interaction is not null))
            {
                throw new NotSupportedException(
                    "Video export requires an explicit automatic timeline; click-triggered tracks or interactive branches need an authored release schedule. Use contact-sheet samples with explicit releasedClickOrdinal instead.");
            }

            // Segments are built here only to measure total duration; ExportVideo builds them
            // again for rendering.
            var segments = VideoSegments(compilation, request.IncludeTransitions);
            var duration = segments[^1].Start + segments[^1].Duration;
            var frames = FrameCount(duration, request.Fps);
            // Duration is in ticks, so 1_200_000_000 is 120 seconds; frames is long, so the pixel
            // product is computed in long.
            if (duration > 1_200_000_000L || frames > 3_600 || frames * request.Width * request.Height > MaximumVideoPixels)
            {
                throw new ArgumentException("Video exceeds 120 seconds, 3600 frames or two billion rendered pixels.", nameof(request));
            }
        }

        /// <summary>
        /// Renders the deck frame by frame into an H.264 stream in a temporary file beside the
        /// destination, hashes it and moves it into place; the optional callback runs after the
        /// file is closed and before the move.
        /// </summary>
        public static McpMotionVideoResult ExportVideo(
            MotionCompilation compilation,
            McpMotionVideoRequest request,
            CancellationToken cancellationToken,
            Action? releaseRenderResources = null)
        {
            ValidateVideo(compilation, request);
            cancellationToken.ThrowIfCancellationRequested();
            // ValidateVideo already checked the path; this second call supplies the normalised
            // full path used for the move.
            var destination = ValidateOutputPath(request.OutputPath);
            // Keeping the temporary file in the destination directory keeps the final move within
            // one directory, and the random name avoids clashing with other exports.
            var temp = Path.Combine(Path.GetDirectoryName(destination)!, $".callavia-motion-{Guid.NewGuid():N}.mp4");
            var segments = VideoSegments(compilation, request.IncludeTransitions);
            var frameCount = (int)FrameCount(segments[^1].Start + segments[^1].Duration, request.Fps);
            var deleteTemp = false;
            Exception? primary = null;
            try
            {
                long bytes;
                string sha256;
                // CreateNew fails if the name already exists and FileShare.None keeps others out
                // while frames are written.
                using (var temporaryOutput = new FileStream(
                           temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // Set only after the file was created by this call, so the cleanup in finally
                    // never deletes a file it does not own.
                    deleteTemp = true;
                    using var render = new McpMotionBatchRenderSession(compilation.Scenes, request.Width, request.Height, cancellationToken);
                    using var encoder = new FfmpegBatchVideoEncoder(temporaryOutput, request.Width, request.Height, request.Fps);
                    using var bitmap = new SKBitmap(new SKImageInfo(request.Width, request.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                    var segmentIndex = 0;
                    for (var i = 0; i < frameCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var ticks = FrameTicks(i, request.Fps);
                        // Frame times only increase, so the segment index only moves forward; the
                        // bound keeps it on the last segment even when the final frame's time
                        // reaches the end of the timeline.
                        while (segmentIndex + 1 < segments.Count && ticks >= segments[segmentIndex].Start + segments[segmentIndex].Duration)
                        {
                            segmentIndex++;
                        }
                        var segment = segments[segmentIndex];
                        // Time within the current segment in milliseconds; for a transition
                        // segment it is progress through the transition.
                        var localMs = (ticks - segment.Start) / (double)TimeSpan.TicksPerMillisecond;
                        // A segment carrying an outgoing scene is a transition; its FromTimeMs
                        // freezes the outgoing slide at its full duration.
                        var transition = segment.From is { } from
                            ? new McpMotionTransitionPreviewRequest(from, segment.Scene, segment.Transition!, localMs, segment.FromTimeMs,
                                AnimationPhase.Entry, request.Width, request.Height)
                            : null;
                        using var frame = render.Render(
                            segment.Scene,
                            transition is null ? localMs : 0,
                            AnimationPhase.Entry,
                            0,
                            transition,
                            false,
                            cancellationToken,
                            out _);
                        // The rendered frame is copied into one reused RGBA bitmap whose pixel
                        // span is handed to the encoder.
                        if (!frame.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes))
                        {
                            throw new InvalidOperationException("Native frame could not be read for offline encoding.");
                        }

                        encoder.EncodeCpuFrame(bitmap.GetPixelSpan(), bitmap.RowBytes, i);
                        // Checking after each frame stops an oversized export early instead of
                        // after the whole timeline is encoded.
                        if (temporaryOutput.Length > MaximumVideoBytes)
                        {
                            throw new InvalidOperationException("Video exceeds the 512 MiB artifact budget.");
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Completing the encoder can write more data, so the size is checked again on
                    // the final length.
                    encoder.Complete();
                    bytes = temporaryOutput.Length;
                    if (bytes > MaximumVideoBytes)
                    {
                        throw new InvalidOperationException("Video exceeds the 512 MiB artifact budget.");
                    }

                    // The hash is taken over the whole written file, so the stream is rewound
                    // before reading it.
                    temporaryOutput.Position = 0;
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(temporaryOutput));
                }

                // Runs after the using block has closed the render session, encoder and file, so
                // the file is no longer held open when it is moved.
                releaseRenderResources?.Invoke();
                cancellationToken.ThrowIfCancellationRequested();
                // With overwrite false the move fails if the destination appeared after
                // validation, leaving the temporary file to be deleted.
                File.Move(temp, destination, overwrite: false);
                // Cleared once the file has been moved so the finally block does not delete the
                // delivered video.
                deleteTemp = false;
                return new(destination, bytes, sha256, request.Width, request.Height, request.Fps, frameCount,
                    FrameTicks(frameCount, request.Fps), "h264/libopenh264");
            }
            catch (Exception exception)
            {
                // Kept so that a failed cleanup can be reported together with the error that
                // caused it.
                primary = exception;
                throw;
            }
            finally
            {
                if (deleteTemp)
                {
                    // The temporary file is deleted whenever it was created but not moved; if
                    // deletion also throws, both errors are raised together.
                    try { File.Delete(temp); }
                    catch (Exception cleanup) when (primary is not null)
                    {
                        throw new AggregateException(
                            "Video export and owned temporary file cleanup failed.", primary, cleanup);
                    }
                }
            }
        }

        /// <summary>
        /// Start tick of a frame, truncated: at 30 fps frame 1 starts at 10_000_000 / 30 = 333_333
        /// ticks; checked arithmetic throws on overflow.
        /// </summary>
        internal static long FrameTicks(int index, int fps) => checked(index * 10_000_000L) / fps;
        /// <summary>
        /// Ceiling of duration times fps over one second of ticks: 5 seconds at 30 fps give 150
        /// frames, and any leftover fraction of a frame adds one more.
        /// </summary>
        private static long FrameCount(long ticks, int fps) => checked(ticks * fps + 10_000_000L - 1) / 10_000_000L;

        /// <summary>
        /// Lays the deck's slides end to end in deck order on a tick timeline, inserting a
        /// transition segment between consecutive slides when requested and the resolved transition
        /// lasts longer than zero.
        /// </summary>
        private static List<Segment> VideoSegments(MotionCompilation compilation, bool transitions)
        {
            var project = ProjectFor(compilation);
            var segments = new List<Segment>();
            long cursor = 0;
            for (var i = 0; i < compilation.Deck.Slides.Length; i++)
            {
                var info = compilation.Deck.Slides[i];
                // First throws if a deck slide names a scene absent from the compilation.
                var scene = compilation.Scenes.First(candidate => candidate.Metadata.Id == info.SceneId);
                // FromMilliseconds converts to ticks; a duration that rounds to zero ticks would
                // give an empty segment, so it is refused.
                var duration = TimeSpan.FromMilliseconds(info.DurationMs).Ticks;
                if (duration <= 0)
                {
                    throw new ArgumentException("A video slide duration must occupy at least one native tick.");
                }

                segments.Add(new(scene, cursor, duration));
                cursor = checked(cursor + duration);
                // No transition follows the last slide, and none is inserted when transitions are
                // off.
                if (!transitions || i + 1 >= compilation.Deck.Slides.Length)
                {
                    continue;
                }

                var settings = project.ResolveTransition(i, i + 1, NavigationKind.ManualNext);
                if (settings.DurationMs == 0)
                {
                    continue;
                }

                var transitionDuration = settings.DurationMs * TimeSpan.TicksPerMillisecond;
                // The transition segment renders the next project scene as incoming, with this
                // slide's scene frozen at its full duration as outgoing.
                segments.Add(new(project.Scenes[i + 1], cursor, transitionDuration, scene, settings, info.DurationMs));
                cursor = checked(cursor + transitionDuration);
            }

            return segments;
        }

        private sealed record Segment(Scene Scene, long Start, long Duration,
            Scene? From = null, SceneTransitionSettings? Transition = null, double FromTimeMs = 0);

        /// <summary>
        /// Maps one sample to what the render session needs; for a transition the scene returned is
        /// the incoming one and the sample's phase, time and click ordinal move into the transition
        /// request.
        /// </summary>
        private static (Scene Scene, double TimeMs, AnimationPhase Phase, int ReleasedClickOrdinal, McpMotionTransitionPreviewRequest? Transition)
            ResolveSample(
            MotionCompilation compilation,
            Project project,
            McpMotionBatchSample sample,
            int width,
            int height)
        {
            var slide = compilation.Deck.Slides.FirstOrDefault(candidate => candidate.Id == sample.SlideId)
                        ?? throw new ArgumentException($"Batch slide ID is absent: {sample.SlideId}");
            var scene = compilation.Scenes.First(candidate => candidate.Metadata.Id == slide.SceneId);
            // Phase names are matched exactly and in lower case; any other spelling is rejected.
            var phase = sample.Phase switch
            {
                "entry" => AnimationPhase.Entry,
                "exit" => AnimationPhase.Exit,
                "emphasis" => AnimationPhase.Emphasis,
                _ => throw new ArgumentException("Batch phase must be entry, exit or emphasis.")
            };
            // Click ordinals are limited to 0..1000 and times must not be negative.
            if (sample.ReleasedClickOrdinal is < 0 or > 1000 || sample.TimeMs < 0)
            {
                throw new ArgumentException("Batch time/click state exceeds the native budget.");
            }

            if (sample.ToSlideId is null)
            {
                // A plain scene sample must fall within the slide's duration, and an outgoing time
                // only makes sense for transitions.
                if (sample.TimeMs > slide.DurationMs || sample.FromTimeMs != 0)
                {
                    throw new ArgumentException("Scene sample time must be within durationMs and fromTimeMs must be zero.");
                }

                return (scene, sample.TimeMs, phase, sample.ReleasedClickOrdinal, null);
            }

            var to = compilation.Deck.Slides.FirstOrDefault(candidate => candidate.Id == sample.ToSlideId)
                     ?? throw new ArgumentException($"Batch destination slide ID is absent: {sample.ToSlideId}");
            // A transition between two slides of the same scene is refused, and the outgoing pose
            // time must lie within the source slide's duration.
            if (to.SceneId == slide.SceneId || sample.FromTimeMs < 0 || sample.FromTimeMs > slide.DurationMs)
            {
                throw new ArgumentException("Transition requires distinct scenes and a valid outgoing pose.");
            }

            var fromIndex = project.Scenes.ToList().FindIndex(item => item.Metadata.Id == slide.SceneId);
            var toIndex = project.Scenes.ToList().FindIndex(item => item.Metadata.Id == to.SceneId);
            // The transition is resolved as a manual next step between the two scene positions,
            // the same kind used for video segments.
            var settings = project.ResolveTransition(fromIndex, toIndex, NavigationKind.ManualNext);
            if (sample.TimeMs > settings.DurationMs)
            {
                throw new ArgumentException("Batch transition time exceeds resolved duration.");
            }

            var incoming = project.Scenes[toIndex];
            return (incoming, 0, AnimationPhase.Entry, 0,
                new McpMotionTransitionPreviewRequest(scene, incoming, settings, sample.TimeMs, sample.FromTimeMs,
                    phase, width, height, sample.ReleasedClickOrdinal));
        }

        /// <summary>
        /// Builds a fresh Project from the compiled scenes on each call; it is used only to resolve
        /// transitions and look up scenes by position.
        /// </summary>
        private static Project ProjectFor(MotionCompilation compilation)
        {
            var project = new Project();
            project.AddSlides(compilation.Scenes);
            return project;
        }

        /// <summary>
        /// Every public path calls this first, so the validators can read Deck and Scenes without
        /// further null checks.
        /// </summary>
        private static void RequireCompilation(MotionCompilation compilation)
        {
            ArgumentNullException.ThrowIfNull(compilation);
            if (!compilation.Success || compilation.Deck is null || compilation.Scenes.IsEmpty)
            {
                throw new ArgumentException("Batch rendering requires a successful detached Motion compilation.", nameof(compilation));
            }
        }

        private static void ValidateDimensions(MotionCompilation compilation, int width, int height)
        {
            // The aspect check uses integer division: on a 1920 by 1080 canvas, width 640 expects
            // 640 * 1080 / 1920 = 360, so heights 359 to 361 pass.
            if (width is < 16 or > 1_920 || height is < 16 or > 1_080 ||
                Math.Abs(height - width * compilation.Deck.Canvas.Height / compilation.Deck.Canvas.Width) > 1d)
            {
                throw new ArgumentException("Output must preserve canvas aspect within one pixel at 16..1920 by 16..1080.");
            }
        }

        /// <summary>
        /// Returns the normalised full path after requiring a fully qualified, non-network location
        /// whose extension is exactly lower-case .mp4.
        /// </summary>
        private static string ValidateOutputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
                path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) ||
                Path.GetExtension(path) != ".mp4")
            {
                throw new ArgumentException("Supply an absolute local .mp4 output path; network paths are unsupported.", nameof(path));
            }

            var full = Path.GetFullPath(path);
            // A colon in the file name would name an NTFS alternate data stream instead of an
            // ordinary file, so it is rejected.
            if (Path.GetFileName(full).Contains(':') || !Directory.Exists(Path.GetDirectoryName(full)))
            {
                throw new ArgumentException("Output requires an existing local directory and an ordinary .mp4 filename.", nameof(path));
            }

            // The export never replaces anything, and a directory with the target name would block
            // the move just as a file would.
            if (File.Exists(full) || Directory.Exists(full))
            {
                throw new IOException("Output already exists; video export never overwrites files.");
            }

            return full;
        }
    }
}
