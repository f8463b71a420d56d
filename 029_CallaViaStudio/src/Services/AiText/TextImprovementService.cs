/*
 * Splits an element's text into segments, sends their strings to the text-improvement client,
 * checks the reply and builds a result of runs; Apply later writes an accepted result back inside
 * one undo-able property operation. ImproveAsync reads only the text and never touches scene or
 * element, so a result can be computed and shown before Apply is called with the same element and
 * text. Client failures become TextImprovementStatus values through MapFailure instead of
 * exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.AiText;

/// <summary>
/// Реализация <see cref="ITextImprovementService"/>: улучшение текста.
/// <para>Зависит от интерфейсов, а не конкретных классов — легко подменяется
/// в тестах без реального сервера и без сцены.</para>
/// </summary>
public sealed class TextImprovementService : ITextImprovementService
{
    private const string UndoLabel = "Улучшить текст (ИИ)";

    private readonly ITextImprovementClient _client;
    private readonly ISceneOperationScopes _scopes;

    public TextImprovementService(ITextImprovementClient client, ISceneOperationScopes scopes)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
    }

    /// <inheritdoc />
    public async Task<TextImprovementResult> ImproveAsync(TextProperties text, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Rich text sends each run as its own segment so the reply can be matched back by
        // position; plain text goes as one run. Runs "Hello " and "world" give two segments, a
        // plain "Hello world" gives one.
        var request = text.HasRuns
            ? new TextImprovementRequest(text.Runs.ToList(), true)
            : new TextImprovementRequest([new TextRun(text.Text)], false);
        // Empty or whitespace-only input fails with EmptyText before any request is made.
        if (request.Segments.Count == 0 || !request.Segments.Any(segment => !string.IsNullOrWhiteSpace(segment.Text)))
            return TextImprovementResult.Fail(TextImprovementStatus.EmptyText);

        // Only the strings go out, in order. After ConfigureAwait(false) the rest may run off the
        // UI thread.
        var result = await _client.ImproveTextAsync(request.Segments.Select(segment => segment.Text).ToArray(), ct)
            .ConfigureAwait(false);
        if (!result.Success || result.Value is null)
            return TextImprovementResult.Fail(MapFailure(result));

        var improved = result.Value.Segments;
        if (improved is null)
            return TextImprovementResult.Fail(TextImprovementStatus.InvalidResponse);
        // The reply must map one to one onto the sent segments: three runs sent and two strings
        // back gives SegmentMismatch.
        if (improved.Count != request.Segments.Count)
            return TextImprovementResult.Fail(TextImprovementStatus.SegmentMismatch);

        // A reply of only empty strings counts as no change rather than as erasing the text.
        if (improved.Count == 0 || improved.All(string.IsNullOrEmpty))
            return TextImprovementResult.Fail(TextImprovementStatus.NoChanges);

        if (request.IsRich)
        {
            var runs = TextImprovementReconciler.ReconcileRuns(request.Segments, improved);
            return runs is null
                ? TextImprovementResult.Fail(TextImprovementStatus.SegmentMismatch)
                : new TextImprovementResult(TextImprovementStatus.Improved, runs);
        }

        var plain = TextImprovementReconciler.ReconcilePlain(improved);
        return string.IsNullOrEmpty(plain)
            ? TextImprovementResult.Fail(TextImprovementStatus.NoChanges)
            : new TextImprovementResult(TextImprovementStatus.Improved, [new TextRun(plain)]);
    }

    /// <inheritdoc />
    public void Apply(Scene scene, SceneElement element, TextProperties text, TextImprovementResult result)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(result);

        // Returning before the scope is opened means no empty undo step is recorded.
        if (!result.IsImproved || result.Runs.Count == 0)
            return;

        // BeginPropertyOperation: один Undo-шаг на текст элемента.
        using var _ = _scopes.BeginPropertyOperation(scene, [element], UndoLabel);

        // The branch follows the text's current HasRuns, not the request's IsRich; plain text gets
        // all runs concatenated.
        if (text.HasRuns)
        {
            // Заменяем рич-текст целиком.
            text.SetRuns(result.Runs);
        }
        else
        {
            // Plain-текст: одна строка без форматирования.
            text.Text = string.Concat(result.Runs.Select(r => r.Text));
        }
    }

    /// <summary>
    /// 504 is checked first, so a timeout beats any error code. Known codes come next; only an
    /// unknown or null code falls back to the HTTP status: no code with 503 gives LlmUnavailable,
    /// "AiAccessDenied" with 500 gives Forbidden.
    /// </summary>
    private static TextImprovementStatus MapFailure(EditorApiResult<ImproveTextResponse> result)
    {
        if (result.StatusCode == 504)
            return TextImprovementStatus.Timeout;

        return result.ErrorCode switch
        {
            "ValidationFailed" or "RequiredFieldMissing"
                or "InvalidFormat" or "InvalidRange" or "InvalidValue"
                => TextImprovementStatus.ValidationFailed,
            "Unauthorized" => TextImprovementStatus.Unauthorized,
            "Forbidden" or "AiAccessDenied" => TextImprovementStatus.Forbidden,
            "AiGenerationLimitExceeded" or "AiPremiumLimitExceeded" => TextImprovementStatus.LimitExceeded,
            "AiLlmUnavailable" => TextImprovementStatus.LlmUnavailable,
            "AiInvalidResponse" => TextImprovementStatus.InvalidResponse,
            _ => result.StatusCode switch
            {
                400 or 422 => TextImprovementStatus.ValidationFailed,
                401 => TextImprovementStatus.Unauthorized,
                403 => TextImprovementStatus.Forbidden,
                429 => TextImprovementStatus.LimitExceeded,
                >= 500 => TextImprovementStatus.LlmUnavailable,
                _ => TextImprovementStatus.Failed
            }
        };
    }
}
