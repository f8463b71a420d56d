using System.Buffers;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Recording.MediaSources;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    private enum SourceType
    {
        AnimatedImage,
        Video,
        Audio,
        ScreenCapture,
        Browser,
        NativeModel3D,
        Camera,
        Ndi,
        WebRtc,
    }

    private sealed partial class asq
    {
        internal void PublishOrDiscard()
        {
            // Publish only when the start is not cancelled, its generation is still the current
            // async start, and the element still maps to this same managed source. Otherwise a
            // later start owns the element.
            if (!nlj.@managed.Cancelled
                && nlj.@managed.IsCurrentAsyncStart(generation)
                && nlj.nkw._sources.TryGetValue(nlj.element, out var source)
                && ReferenceEquals(source, nlj.@managed))
            {
                // Clear the field before publishing so a throw during publication leaves no
                // reference here. The candidate then is not also handled as an unpublished local.
                var owned = mediaSource;
                mediaSource = null;

                PublishMediaSourceAtomically(
                    nlj.element,
                    owned!,
                    () => nlj.@managed.Provider!,
                    provider => nlj.@managed.Provider = provider,
                    nlj.nlg,
                    nlj.nlh,
                    nlj.nli);
                // Restore the reference only after publication succeeded, and mark it published.
                mediaSource = owned;
                published = true;
            }
            else
            {
                // A stale start hands its candidate to the service, which either disposes it or
                // keeps it. The element id and generation go into the diagnostic text.
                nlj.nkw.DisposeLocalCandidateOrRetain(
                    nlj.@managed,
                    mediaSource,
                    $"WebRTC stale publication: element={nlj.element.Id}, " +
                    $"generation={generation}");
            }
        }
    }

    private sealed class WebRtcReceiverCallbacks
    {
        public WebRtcReceiver? boundReceiver;

        public WebRtcSubscriberCredentials credentials;

        public asq startScope;

        /// <summary>
        /// Forward the receiver's state changes tagged with the start generation, so the handler
        /// can ignore callbacks from a superseded start.
        /// </summary>
        internal void OnConnectionStateChanged(WebRtcConnectionState state, string? message)
        {
            startScope.nlj.nkw.OnWebRtcStateChanged(
                startScope.nlj.properties,
                startScope.nlj.@managed,
                startScope.generation,
                boundReceiver!,
                state,
                message);
        }

        internal void OnTransportRouteChanged(WebRtcTransportRoute route)
        {
            startScope.nlj.nkw.OnWebRtcTransportChanged(
                startScope.nlj.properties,
                startScope.nlj.@managed,
                startScope.generation,
                boundReceiver!,
                route);
        }

        internal async Task<string> RefreshSubscriberTokenAsync(CancellationToken refreshCancellation)
        {
            var freshCredentials = await startScope.nlj.nkw._webRtcSessions
                .GetSubscriberCredentialsAsync(
                    startScope.runtimeSessionId,
                    refreshCancellation)
                .ConfigureAwait(false);
            // The refresh may finish after cancellation, so check again before touching the
            // receiver.
            refreshCancellation.ThrowIfCancellationRequested();
            // A token is only valid for the endpoint the receiver connected to, so a changed URL
            // fails the refresh instead of reusing the connection.
            if (freshCredentials.Url != credentials.Url)
            {
                throw new InvalidDataException(
                    "WebRTC subscriber endpoint changed during the session.");
            }
            // The receiver's session deadline is narrowed to the fresh credentials' deadline
            // before the new token is handed back.
            boundReceiver!.RestrictSessionDeadline(freshCredentials.SessionDeadline);
            return freshCredentials.Token;
        }
    }

    private enum AsyncStartAdmission
    {
        Terminal,
        Published,
        RetryQueued,
        StartClaimed
    }
}
