/*
 * Turns lesson subtitles or text into a structured lesson analysis, then into a stream of study
 * materials, by calling a remote client and converting its contracts to and from domain records.
 * AnalyzeAsync comes first, because GenerateAsync needs its LessonAnalysis and sends it back with
 * every AI generation request. Failed or incomplete client results become AiContentApiException,
 * and progress is reported in two phases. The transcript is built locally and is emitted after all
 * AI materials.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// Application facade for the editor: owns the HTTP client call and maps the returned contracts
/// back onto the existing domain models consumed by the UI/exporter.
/// </summary>
public sealed class StudyMaterialsService
{
    private readonly IStudyMaterialsClient _client;

    public StudyMaterialsService(IStudyMaterialsClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// Progress reports 0 of 1 before the call and 1 of 1 only after a successful, validated
    /// result. The client receives the input as plain text, not raw subtitle markup.
    /// </summary>
    public async Task<LessonAnalysis> AnalyzeAsync(string srtOrText, StudyMaterialsOptions options, IProgress<GenerationProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(srtOrText);
        ArgumentNullException.ThrowIfNull(options);

        progress?.Report(new GenerationProgress(GenerationPhase.AnalyzingLesson, 0, 1));
        var result = await _client.AnalyzeStudyMaterialsAsync(SrtTextReader.ToPlainText(srtOrText), ct).ConfigureAwait(false);
        if (!result.Success || result.Value is null)
        {
            throw AiContentApiException.FromResult(result);
        }

        var analysis = ToDomain(result.Value);
        progress?.Report(new GenerationProgress(GenerationPhase.AnalyzingLesson, 1, 1));
        return analysis;
    }

    public async IAsyncEnumerable<StudyMaterial> GenerateAsync(
        LessonAnalysis? analysis,
        IReadOnlyList<StudyMaterialType> types,
        string rawSrtOrText,
        StudyMaterialsOptions options,
        IProgress<GenerationProgress>? progress,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(options);

        // Keeps only the types the catalog marks as AI-generated and drops repeats while keeping
        // first order. For example, [Notes, Glossary, Notes] becomes [Notes, Glossary].
        var aiTypes = new List<StudyMaterialType>(types.Count);
        foreach (var type in types)
        {
            if (StudyMaterialCatalog.IsAiGenerated(type) && !aiTypes.Contains(type))
            {
                aiTypes.Add(type);
            }
        }

        StudyMaterialsAnalysisContract? apiAnalysis = null;
        // The analysis is required only when at least one AI type remains, so a transcript-only
        // request accepts null. It is converted once and reused for every request.
        if (aiTypes.Count > 0)
        {
            apiAnalysis = ToContract(analysis ?? throw new ArgumentNullException(nameof(analysis), "LessonAnalysis обязателен для AI-материалов."));
        }

        for (var index = 0; index < aiTypes.Count; index++)
        {
            // Checked before each network call, so a cancellation between yields stops further
            // requests.
            ct.ThrowIfCancellationRequested();

            var type = aiTypes[index];
            // The index counts materials already finished. Three types report 0/3, 1/3 and 2/3
            // here, and the final 3/3 is reported after the loop.
            progress?.Report(new GenerationProgress(
                GenerationPhase.GeneratingMaterials,
                index,
                aiTypes.Count,
                StudyMaterialCatalog.TitleRu(type)));

            var apiType = ToApiType(type);
            // apiAnalysis is non-null here because the loop runs only when aiTypes is non-empty.
            var result = await _client.GenerateStudyMaterialAsync(
                apiAnalysis!,
                apiType,
                ToApiDetail(options.Detail),
                ct).ConfigureAwait(false);
            if (!result.Success || result.Value is null)
            {
                throw AiContentApiException.FromResult(result);
            }

            var generated = result.Value;
            // A reply for a different type, or one with a blank title or body, is rejected so each
            // yielded material matches its request.
            if (generated.Type != apiType || string.IsNullOrWhiteSpace(generated.TitleRu) || string.IsNullOrWhiteSpace(generated.Markdown))
            {
                throw AiContentApiException.InvalidResponse();
            }

            // Each material is yielded as soon as it arrives, so the consumer can use it before
            // later requests finish. If the consumer stops enumerating, no further requests are
            // sent.
            yield return new StudyMaterial(
                type,
                generated.TitleRu,
                generated.Markdown,
                IsAiGenerated: true,
                UsedFallback: generated.UsedFallback);
        }

        progress?.Report(new GenerationProgress(
            GenerationPhase.GeneratingMaterials,
            aiTypes.Count,
            aiTypes.Count));

        // Checked against the original list, so the transcript is emitted at most once, even if
        // listed twice. It always comes last and is formatted from the raw input.
        if (types.Contains(StudyMaterialType.Transcript))
        {
            ct.ThrowIfCancellationRequested();
            yield return new StudyMaterial(
                StudyMaterialType.Transcript,
                StudyMaterialCatalog.TitleRu(StudyMaterialType.Transcript),
                TranscriptFormatter.Format(rawSrtOrText),
                IsAiGenerated: false,
                UsedFallback: false);
        }
    }

    /// <summary>
    /// Every text field must be non-blank, and each list must be non-null, non-empty and free of
    /// null or blank entries. Otherwise the response is invalid. Valid lists are copied into
    /// immutable arrays, and SourceTruncated passes through unchanged.
    /// </summary>
    private static LessonAnalysis ToDomain(StudyMaterialsAnalysisContract contract)
    {
        if (string.IsNullOrWhiteSpace(contract.TitleRu)
            || string.IsNullOrWhiteSpace(contract.OverviewRu)
            || contract.KeyPoints is null
            || contract.Terms is null
            || contract.Sections is null
            || contract.KeyPoints.Count == 0
            || contract.Terms.Count == 0
            || contract.Sections.Count == 0
            || contract.KeyPoints.Any(static point => point is null || string.IsNullOrWhiteSpace(point.Heading) || string.IsNullOrWhiteSpace(point.Detail))
            || contract.Terms.Any(static term => term is null || string.IsNullOrWhiteSpace(term.Term) || string.IsNullOrWhiteSpace(term.Definition))
            || contract.Sections.Any(static section => section is null || string.IsNullOrWhiteSpace(section.Title) || string.IsNullOrWhiteSpace(section.Summary)))
        {
            throw AiContentApiException.InvalidResponse();
        }

        return new LessonAnalysis(
            contract.TitleRu,
            contract.OverviewRu,
            contract.KeyPoints.Select(static point => new LessonKeyPoint(point.Heading, point.Detail)).ToImmutableArray(),
            contract.Terms.Select(static term => new LessonTerm(term.Term, term.Definition)).ToImmutableArray(),
            contract.Sections.Select(static section => new LessonSection(section.Title, section.Summary)).ToImmutableArray(),
            contract.SourceTruncated);
    }

    /// <summary>
    /// The reverse mapping performs no validation, so the caller's analysis is sent as it is.
    /// </summary>
    private static StudyMaterialsAnalysisContract ToContract(LessonAnalysis analysis)
    {
        return new StudyMaterialsAnalysisContract(
            analysis.TitleRu,
            analysis.OverviewRu,
            analysis.KeyPoints.Select(static point => new LessonKeyPointContract(point.Heading, point.Detail)).ToArray(),
            analysis.Terms.Select(static term => new LessonTermContract(term.Term, term.Definition)).ToArray(),
            analysis.Sections.Select(static section => new LessonSectionContract(section.Title, section.Summary)).ToArray(),
            analysis.SourceTruncated);
    }

    /// <summary>
    /// Any value without an explicit case throws, Transcript included.
    /// </summary>
    private static StudyMaterialApiType ToApiType(StudyMaterialType type)
        => type switch
        {
            StudyMaterialType.Introduction => StudyMaterialApiType.Introduction,
            StudyMaterialType.Notes => StudyMaterialApiType.Notes,
            StudyMaterialType.Glossary => StudyMaterialApiType.Glossary,
            StudyMaterialType.QuestionsAndTasks => StudyMaterialApiType.QuestionsAndTasks,
            StudyMaterialType.Summary => StudyMaterialApiType.Summary,
            StudyMaterialType.Recommendations => StudyMaterialApiType.Recommendations,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Transcript не является AI-типом.")
        };

    /// <summary>
    /// Unknown detail values throw instead of falling back to a default level.
    /// </summary>
    private static StudyMaterialApiDetail ToApiDetail(StudyMaterialDetail detail)
        => detail switch
        {
            StudyMaterialDetail.Brief => StudyMaterialApiDetail.Brief,
            StudyMaterialDetail.Standard => StudyMaterialApiDetail.Standard,
            StudyMaterialDetail.Detailed => StudyMaterialApiDetail.Detailed,
            _ => throw new ArgumentOutOfRangeException(nameof(detail), detail, null)
        };
}
