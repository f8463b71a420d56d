/*
 * Creates a pairing session for a source, gets subscriber credentials by session id, and revokes
 * the session.
 */
namespace CallaVia.Studio.Services.WebRtc;

public interface IWebRtcSessionClient {
    Task<WebRtcPairingSession> CreateSessionAsync(string sourceId, CancellationToken cancellationToken = default);
    Task<WebRtcSubscriberCredentials> GetSubscriberCredentialsAsync(string sessionId, CancellationToken cancellationToken = default);
    Task RevokeSessionAsync(string sessionId, CancellationToken cancellationToken = default);
}
