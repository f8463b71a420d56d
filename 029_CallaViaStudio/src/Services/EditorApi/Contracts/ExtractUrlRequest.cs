/*
 * Immutable single-field record that carries one URL string for extraction.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record ExtractUrlRequest(string Url);
