/*
 * Immutable record reporting a background task's status; CompletedAt, ErrorMessage and Output are
 * nullable and may be absent.
 */
namespace CallaVia.Studio.Services.EditorApi.Contracts;

public sealed record BackgroundTaskResponse(
    Guid Id,
    string Type,
    string Status,
    string? ProgressMessage,
    Guid? PresentationId,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt,
    System.Text.Json.JsonElement? Output);
