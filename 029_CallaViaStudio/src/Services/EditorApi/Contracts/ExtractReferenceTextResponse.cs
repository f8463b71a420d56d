/*
 * Immutable record holding extracted text, its page count and source format.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record ExtractReferenceTextResponse(string Text, int PageCount, string SourceFormat);
