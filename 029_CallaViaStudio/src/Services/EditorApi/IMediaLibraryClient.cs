/*
 * Declares small editor API clients: media library, text extraction from a URL, stock image search
 * and import, study materials, and text improvement. Every method returns an EditorApiResult
 * wrapper and takes a CancellationToken.
 */
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

public interface IMediaLibraryClient
{
    /// <summary>
    /// search is nullable, unlike every other string parameter in this file.
    /// </summary>
    Task<EditorApiResult<EditorPagedList<MediaAssetResponse>>> ListAsync(int page, int pageSize, string? search, CancellationToken ct);
    Task<EditorApiResult<DownloadUrlResponse>> GetDownloadUrlAsync(string mediaAssetId, CancellationToken ct);
    Task<EditorApiResult<bool>> DeleteAsync(string mediaAssetId, CancellationToken ct);
    /// <summary>
    /// Adds to the library by storage key and content type, not by file content.
    /// </summary>
    Task<EditorApiResult<MediaAssetResponse>> AddToLibraryAsync(string storageKey, string contentType, CancellationToken ct);
}

public interface IReferenceExtractionClient
{
    Task<EditorApiResult<ExtractReferenceTextResponse>> ExtractUrlAsync(string url, CancellationToken ct);
}

public interface IStockSearchClient
{
    Task<EditorApiResult<StockSearchResponse>> SearchAsync(string query, int count, CancellationToken ct);
    Task<EditorApiResult<GeneratedImageResponse>> ImportAsync(StockImageResult stock, CancellationToken ct);
}

public interface IStudyMaterialsClient
{
    Task<EditorApiResult<StudyMaterialsAnalysisContract>> AnalyzeStudyMaterialsAsync(string transcriptText, CancellationToken ct);
    /// <summary>
    /// Needs the StudyMaterialsAnalysisContract that AnalyzeStudyMaterialsAsync returns, so
    /// analysis must run first. One analysis can then feed several type and detail choices.
    /// </summary>
    Task<EditorApiResult<GenerateStudyMaterialResponse>> GenerateStudyMaterialAsync(StudyMaterialsAnalysisContract analysis, StudyMaterialApiType type, StudyMaterialApiDetail detail, CancellationToken ct);
}

public interface ITextImprovementClient
{
    /// <summary>
    /// Takes the text as a list of segments rather than as one string.
    /// </summary>
    Task<EditorApiResult<ImproveTextResponse>> ImproveTextAsync(IReadOnlyList<string> segments, CancellationToken ct);
}
