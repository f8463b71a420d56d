/*
 * Sets the X-Ai-Request-Id header on an outgoing HTTP request from a non-empty Guid, written in
 * hyphenated D format.
 */
using System;
using System.Net.Http;

namespace CallaVia.Studio.Services.EditorApi;

internal static class AiRequestHeaders
{
    internal static void Apply(HttpRequestMessage message, Guid requestId)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (requestId == Guid.Empty)
            throw new ArgumentException("AI request id must not be empty.", nameof(requestId));
        // Removing first stops Add from appending a second value when the same message is stamped
        // again.
        message.Headers.Remove("X-Ai-Request-Id");
        message.Headers.Add("X-Ai-Request-Id", requestId.ToString("D"));
    }
}
