/*
 * Declares the shared contract types of the editor API. These are string statuses for background
 * tasks, and enums for export format, generation language and verbosity, layout, style, speaker
 * zone, study materials and table columns. Two enums name their own JSON converter and give each
 * member a JSON name through JsonStringEnumMemberName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// Statuses are string constants rather than an enum. Besides Pending, Completed and Failed, the
/// other eight read as in-progress stages of generation and export work.
/// </summary>
public static class BackgroundTaskStatus
{
    public const string Pending = "Pending";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string GeneratingOutline = "GeneratingOutline";
    public const string GeneratingSlides = "GeneratingSlides";
    public const string SearchingImages = "SearchingImages";
    public const string InsertingSlides = "InsertingSlides";
    public const string CollectingData = "CollectingData";
    public const string DownloadingResources = "DownloadingResources";
    public const string BuildingArchive = "BuildingArchive";
    public const string UploadingToCloud = "UploadingToCloud";
}

public enum ExportFormat
{
    Vlsp,
    Pptx,
    Pdf,
    Jpres,
}

public enum GenerationLanguage
{
    Ru,
    En,
}

public enum GenerationVerbosity
{
    Brief,
    Medium,
    Detailed,
}

public enum LayoutMode
{
    Slideshow,
    Speaker,
}

public enum PresentationStyle
{
    Business,
    Educational,
    Minimal,
    Creative,
}

public enum SpeakerZonePosition
{
    Left,
    Right,
}

/// <summary>
/// The type-level JsonConverter makes the serializer use StudyMaterialApiDetailJsonConverter for
/// this enum. Each member's JsonStringEnumMemberName is in lower camel case, for example Standard
/// is named standard.
/// </summary>
[JsonConverter(typeof(StudyMaterialApiDetailJsonConverter))]
public enum StudyMaterialApiDetail
{
    [JsonStringEnumMemberName("brief")]
    Brief,
    [JsonStringEnumMemberName("standard")]
    Standard,
    [JsonStringEnumMemberName("detailed")]
    Detailed,
}

/// <summary>
/// The member names follow the same pattern, for example QuestionsAndTasks carries the name
/// questionsAndTasks, so the C# name and the JSON name are kept apart.
/// </summary>
[JsonConverter(typeof(StudyMaterialApiTypeJsonConverter))]
public enum StudyMaterialApiType
{
    [JsonStringEnumMemberName("introduction")]
    Introduction,
    [JsonStringEnumMemberName("notes")]
    Notes,
    [JsonStringEnumMemberName("glossary")]
    Glossary,
    [JsonStringEnumMemberName("questionsAndTasks")]
    QuestionsAndTasks,
    [JsonStringEnumMemberName("summary")]
    Summary,
    [JsonStringEnumMemberName("recommendations")]
    Recommendations,
}

public enum TableColumnType
{
    Text,
    Numeric,
    Date,
}

/// <summary>
/// None is the first member, value 0, so a TableTruncationReason that was never set reads as None.
/// </summary>
public enum TableTruncationReason
{
    None,
    TooManyRows,
    TooManyColumns,
    TooManySheets,
}
