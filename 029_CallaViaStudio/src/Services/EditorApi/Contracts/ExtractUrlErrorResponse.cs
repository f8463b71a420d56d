/*
 * Immutable record pairing an error string with a message string.
 */
#pragma warning disable CA1711
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record ExtractUrlErrorResponse(string Error, string Message);
