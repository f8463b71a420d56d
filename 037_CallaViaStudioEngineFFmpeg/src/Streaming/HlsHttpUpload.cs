/*
 * Builds the HTTP handler and sends the PUT requests that publish HLS files. CreateHandler turns
 * the root URI's user info into credentials and offers them only to URIs under the root's
 * directory. Put sends one file with a timeout and also cancels when the interrupt callback
 * reports true.
 */
using System.Net;
using System.Net.Http.Headers;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output.Streaming;
namespace CallaVia.Studio.Engine.FFmpeg.Streaming;
static class HlsHttpUpload
{
    internal static HttpClientHandler CreateHandler(string rootEndpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootEndpoint);
        var root = new Uri(rootEndpoint, UriKind.Absolute);
        if (root.Scheme != Uri.UriSchemeHttp && root.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("HLS uploads require HTTP(S).", nameof(rootEndpoint));
        ICredentials? credential = null;
        if (!string.IsNullOrEmpty(root.UserInfo))
        {
            // Splits at the first colon and unescapes each side: "a%40b:x:y" gives name "a@b" and
            // secret "x:y"; with no colon the secret is empty.
            int separator = root.UserInfo.IndexOf(':');
            string name = separator < 0 ? root.UserInfo : root.UserInfo[..separator];
            string secret = separator < 0 ? string.Empty : root.UserInfo[(separator + 1)..];
            credential = new EndpointCredentials(root, new NetworkCredential(Uri.UnescapeDataString(name), Uri.UnescapeDataString(secret)));
        }
        // Redirects are off, so a request goes only to the URI the caller built.
        return new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, Credentials = credential,
            PreAuthenticate = true };
    }

    private sealed class EndpointCredentials : ICredentials
    {
        private readonly string _rootEndpoint;
        private readonly NetworkCredential _credential;
        internal EndpointCredentials(Uri root, NetworkCredential credential)
        {
            // User info is stripped so the stored root compares equal with request URIs stripped
            // the same way in GetCredential.
            _rootEndpoint = new UriBuilder(root) { UserName = string.Empty, Password = string.Empty }.Uri.AbsoluteUri;
            _credential = credential;
        }
        public NetworkCredential? GetCredential(Uri uri, string authType)
        {
            // Credentials are given only for Basic or Digest challenges, and only to URIs that
            // pass the same directory check used for muxer outputs.
            if (!authType.Equals("Basic", StringComparison.OrdinalIgnoreCase) && !authType.Equals("Digest", StringComparison.OrdinalIgnoreCase)) return null;
            string endpoint = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty }.Uri.AbsoluteUri;
            return HlsStreamingMuxerPolicy.IsChildEndpointAllowed(_rootEndpoint, endpoint) ? _credential : null;
        }
    }
    internal static void Put(HttpClient client, FileStream file, string endpoint, TimeSpan timeout, Func<bool> interrupted)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Put, endpoint) { Content = new StreamContent(file), Version = System.Net.HttpVersion.Version11, VersionPolicy = HttpVersionPolicy.RequestVersionExact };
        request.Content.Headers.ContentLength = file.Length;
        // Polls the interrupt callback every 25 ms and cancels the send; the check before Send
        // covers an interrupt that is already raised.
        var timer = new Timer(_ => { if (interrupted()) cancellation.Cancel(); }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(25));
        try
        {
            if (interrupted()) cancellation.Cancel();
            using var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            // A non-success status throws HttpRequestException carrying the status code, which the
            // owner's MapFailure translates.
            response.EnsureSuccessStatusCode();
        }
        finally
        {
            // Waits for any running timer callback to finish, so it cannot touch the cancellation
            // source after that is disposed.
            timer.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
