/*
 * Wraps three image-generation calls, each returning an EditorApiResult. One generates count
 * variants of a prompt at a given size, one confirms a generation by its temp storage key, and one
 * enhances a prompt.
 */
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

public interface IImageGenerationClient
{
    Task<EditorApiResult<GenerateVariantsResponse>> GenerateVariantsAsync(
        string prompt, string size, int count, CancellationToken ct);

    Task<EditorApiResult<GeneratedImageResponse>> ConfirmGenerationAsync(
        string tempStorageKey, CancellationToken ct);

    Task<EditorApiResult<EnhancePromptResponse>> EnhancePromptAsync(
        string originalPrompt, CancellationToken ct);
}
