/*
 * Posts scenario requests to the Web API and turns the replies into EditorApiResult values. Both
 * calls validate the body locally first, serialize it with ScenarioContractJson and read the
 * response headers before the body. Ideas replies are read whole under a size cap and parsed.
 * Generation replies are parsed frame by frame in ReadStreamAsync, which reports progress frames
 * and stops at the first result or error frame. Non-success statuses go through ParseFailure, and
 * transport failures become retryable Interrupted errors.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;

namespace CallaVia.Studio.Services.EditorApi.Scenarios;

/// <summary>
/// The Web API's scenario assistant: ideas as one JSON reply, generation as a server-sent event
/// stream of progress frames ending in one result or error frame. Error statuses are read as
/// problem details.
/// </summary>
internal sealed class ScenarioAssistantHttpClient(HttpClient http, CallaViaWebApiOptions options)
    : IScenarioIdeasClient, IScenarioAssistantClient
{
    /// <summary>
    /// Relative paths joined to the base address by the Uri constructor, which replaces the base's
    /// last segment unless the base ends with a slash.
    /// </summary>
    internal const string IdeasPath = "api/v1/ai/scenarios/ideas";
    internal const string GeneratePath = "api/v1/ai/scenarios/generate";

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    /// <summary>
    /// Only BaseAddress is kept from the options.
    /// </summary>
    private readonly Uri _baseAddress = (options ?? throw new ArgumentNullException(nameof(options))).BaseAddress;

    public async Task<EditorApiResult<GenerateScenarioIdeasResponse>> GenerateIdeasAsync(
        GenerateScenarioIdeasBody request, CancellationToken cancellationToken)
    {
        var validation = ScenarioContractValidator.ValidateIdeasRequest(request);
        // Invalid bodies never reach the network; EditorApiError carries the failure's metadata
        // over to the ideas result type.
        if (!validation.Success)
            return EditorApiError.From(validation).ToResult<GenerateScenarioIdeasResponse>();
        try
        {
            using var message = CreateRequest(IdeasPath, request, "application/json");
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // The body is read, within the size cap, before the status check, so error replies can
            // be parsed as problem details.
            var bytes = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return ParseFailure<GenerateScenarioIdeasResponse>(bytes, (int)response.StatusCode);
            return ScenarioIdeasResponseParser.Parse(bytes, request.RequestId, request.IdeaCount);
        }
        catch (HttpRequestException exception)
        {
            // Also reached when the reply exceeds the size cap, because ReadBoundedAsync throws
            // HttpRequestException.
            return EditorApiResult<GenerateScenarioIdeasResponse>.FailWithMetadata(
                exception.Message, errorCode: ScenarioApiErrorCodes.Interrupted, retryable: true);
        }
    }

    public async Task<EditorApiResult<ScenarioGenerationResult>> GenerateAsync(
        GenerateScenarioBody request, IProgress<ScenarioProgressEvent>? progress, CancellationToken cancellationToken)
    {
        var validation = ScenarioContractValidator.ValidateGenerateRequest(request);
        if (!validation.Success)
            return EditorApiError.From(validation).ToResult<ScenarioGenerationResult>();
        try
        {
            using var message = CreateRequest(GeneratePath, request, "text/event-stream");
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Only a failed reply is buffered; a successful reply is read as a stream so progress
            // can be reported as it arrives.
            if (!response.IsSuccessStatusCode)
                return ParseFailure<ScenarioGenerationResult>(
                    await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false), (int)response.StatusCode);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await ReadStreamAsync(stream, request, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            return EditorApiResult<ScenarioGenerationResult>.FailWithMetadata(
                exception.Message, errorCode: ScenarioApiErrorCodes.Interrupted, retryable: true);
        }
        catch (IOException exception)
        {
            // An IOException in the middle of the stream is also reported as a retryable
            // interruption.
            return EditorApiResult<ScenarioGenerationResult>.FailWithMetadata(
                exception.Message, errorCode: ScenarioApiErrorCodes.Interrupted, retryable: true);
        }
    }

    /// <summary>
    /// Reads "event:"/"data:" lines; a blank line ends a frame, ":" lines are comments. Frames
    /// must carry the request id and rising sequence numbers; the stream must end in a result or
    /// error frame within the line, byte and frame limits.
    /// </summary>
    internal static async Task<EditorApiResult<ScenarioGenerationResult>> ReadStreamAsync(Stream stream,
        GenerateScenarioBody request, IProgress<ScenarioProgressEvent>? progress, CancellationToken cancellationToken)
    {
        // The decoder throws on invalid UTF-8 instead of substituting characters.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        long total = 0;
        int frames = 0, lastSequence = 0;
        string? eventName = null;
        var data = new StringBuilder();
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // A stream that ends before a result or error frame is a retryable interruption.
            if (line is null)
                return Failure(ScenarioApiErrorCodes.Interrupted, "The scenario stream ended without a result.", true);
            var lineBytes = Encoding.UTF8.GetByteCount(line);
            // The added 1 counts the line break that ReadLine strips. Comment lines count toward
            // the limits too, because counting happens before they are skipped.
            total += lineBytes + 1;
            if (lineBytes > ScenarioApiContract.MaximumSseLineBytes || total > ScenarioApiContract.MaximumSseStreamBytes)
                return Protocol();
            if (line.Length > 0)
            {
                if (line[0] == ':') continue;
                var colon = line.IndexOf(':');
                // A line without a colon becomes a field with an empty value; leading spaces of a
                // value are trimmed.
                var field = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? string.Empty : line[(colon + 1)..].TrimStart(' ');
                if (field == "event") eventName = value;
                else if (field == "data") data.Append(data.Length > 0 ? "\n" : string.Empty).Append(value);
                // Other fields, such as id or retry, are ignored.
                continue;
            }
            // A blank line with nothing pending, such as a second blank line in a row, is skipped
            // and not counted as a frame.
            if (eventName is null && data.Length == 0) continue;
            if (++frames > ScenarioApiContract.MaximumSseApplicationFrames) return Protocol();
            // The frame is taken and the state cleared before parsing, so the next frame starts
            // empty.
            var bytes = Encoding.UTF8.GetBytes(data.ToString());
            var kind = eventName;
            eventName = null;
            data.Clear();
            try
            {
                switch (kind)
                {
                    case "progress":
                        var progressEvent = ScenarioContractJson.Deserialize<ScenarioProgressEvent>(bytes);
                        // Each progress frame must pass the envelope check before it is reported.
                        if (!IsEnvelopeValid(progressEvent.ContractVersion, progressEvent.RequestId, progressEvent.Sequence, request, ref lastSequence))
                            return Protocol();
                        progress?.Report(progressEvent);
                        break;
                    case "result":
                        var resultEvent = ScenarioContractJson.Deserialize<ScenarioResultEvent>(bytes);
                        // The result frame ends the stream and is checked against the request's
                        // mode.
                        return IsEnvelopeValid(resultEvent.ContractVersion, resultEvent.RequestId, resultEvent.Sequence, request, ref lastSequence)
                            ? ScenarioContractValidator.ValidateGenerationResult(resultEvent.Result, request.Mode)
                            : Protocol();
                    case "error":
                        var errorEvent = ScenarioContractJson.Deserialize<ScenarioErrorEvent>(bytes);
                        // An error frame with a malformed payload is a protocol error rather than
                        // a server error.
                        if (!IsEnvelopeValid(errorEvent.ContractVersion, errorEvent.RequestId, errorEvent.Sequence, request, ref lastSequence)
                            || !ScenarioContractValidator.ValidateError(errorEvent.Error).Success)
                            return Protocol();
                        var error = errorEvent.Error;
                        return EditorApiResult<ScenarioGenerationResult>.FailWithMetadata(error.Message,
                            errorCode: JsonNamingPolicy.CamelCase.ConvertName(error.Code.ToString()),
                            retryable: error.Retryable, retryAfterSeconds: error.RetryAfterSeconds);
                    // A frame with an unknown event name, or data without any event name, breaks
                    // the protocol.
                    default:
                        return Protocol();
                }
            }
            catch (JsonException)
            {
                // A payload that is not valid JSON for the expected frame type ends the stream as
                // a protocol error.
                return Protocol();
            }
        }
    }

    private static bool IsEnvelopeValid(string version, Guid requestId, int sequence, GenerateScenarioBody request, ref int lastSequence)
    {
        // Sequence numbers must rise strictly from above zero: 1, 2, 5 pass, and a 3 after them
        // fails. lastSequence changes only when the check passes.
        if (version != ScenarioApiContract.Version || requestId != request.RequestId || sequence <= lastSequence)
            return false;
        lastSequence = sequence;
        return true;
    }

    private HttpRequestMessage CreateRequest<T>(string path, T body, string accept)
    {
        // A POST to the path under the base address, with the body serialized to bytes.
        var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, path))
        {
            Content = new ByteArrayContent(ScenarioContractJson.Serialize(body))
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // The Accept header differs by call: JSON for ideas, an event stream for generation.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        return message;
    }

    /// <summary>
    /// Caps a whole reply at the same byte limit as the event stream. Exceeding it throws
    /// HttpRequestException, which callers report as Interrupted.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > ScenarioApiContract.MaximumSseStreamBytes)
                throw new HttpRequestException("The scenario reply exceeds the size limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Bodies with a 4xx or 5xx status are read as problem details. Any other non-success status,
    /// such as an unfollowed redirect, is a non-retryable protocol error.
    /// </summary>
    private static EditorApiResult<T> ParseFailure<T>(byte[] bytes, int status) =>
        status is >= 400 and <= 599
            ? ScenarioProblemDetailsParser.Parse<T>(bytes, status)
            : EditorApiResult<T>.FailWithMetadata("Unexpected scenario API status.", status, ScenarioApiErrorCodes.ProtocolError, false);

    /// <summary>
    /// No protocol violation is retryable.
    /// </summary>
    private static EditorApiResult<ScenarioGenerationResult> Protocol() =>
        Failure(ScenarioApiErrorCodes.ProtocolError, "The scenario stream violates the protocol.", false);

    private static EditorApiResult<ScenarioGenerationResult> Failure(string code, string message, bool retryable) =>
        EditorApiResult<ScenarioGenerationResult>.FailWithMetadata(message, errorCode: code, retryable: retryable);
}
