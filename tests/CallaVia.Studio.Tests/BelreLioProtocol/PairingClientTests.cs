/*
 * Drives PairingClient against a LoopbackPeer that plays the TV's side, reading each framed
 * pairing message the client sends and answering it by hand. BeginAsync replays the opening
 * exchange that both flows share. The first test then checks how a typed code is checked and
 * turned into the secret the client sends. The second checks that a non-OK status on the first
 * reply faults the begin call.
 */
using System.Security.Cryptography;
using BelreLio.Protocol;

using Xunit;

namespace CallaVia.Studio.Tests.BelreLioProtocol;

public class PairingClientTests
{
    /// <summary>
    /// The xUnit per-test token, so that every socket wait stops when the test is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>Plays the TV's side up to the point where it shows its code.</summary>
    private static async Task<PairingClient> BeginAsync(LoopbackPeer peer, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        // The task is started before AcceptAsync and awaited only at the end, because it completes
        // only after the peer has answered all three rounds; awaiting it earlier would hang.
        var begin = PairingClient.BeginAsync("127.0.0.1", certificate, "studio", peer.Port, Ct);
        await peer.AcceptAsync();
        // The rounds come in a fixed order: Request gets RequestAck, Options is answered with
        // Options, and Configuration gets ConfigurationAck. Each reply has status OK and an empty
        // payload.
        foreach (var (request, answer) in new[] { (PairingMessage.Request, PairingMessage.RequestAck), (PairingMessage.Options, PairingMessage.Options), (PairingMessage.Configuration, PairingMessage.ConfigurationAck) })
        {
            // Checking each frame's kind makes the test fail if the client skips or reorders a
            // step.
            Assert.Equal(request, PairingMessage.ParseOuter(await peer.ReadFrameAsync()).Kind);
            await peer.SendFrameAsync(PairingMessage.Frame(PairingMessage.StatusOk, answer, []));
        }
        return await begin;
    }

    [Fact]
    public async Task Pairing_RefusesAWrongCode_ThenSendsTheShownCodesSecretAndReturnsTheDeviceFingerprint()
    {
        await using var peer = LoopbackPeer.Start();
        using var certificate = LoopbackPeer.ClientCertificate();
        await using var pairing = await BeginAsync(peer, certificate);

        // The TV shows the secret's first byte, then the two bytes it hashed with both public keys.
        byte[] nonce = [0x5a, 0xc3];
        var (clientModulus, clientExponent) = Certificates.GetPublicNumbers(certificate);
        var (serverModulus, serverExponent) = Certificates.GetPublicNumbers(peer.Certificate);
        // The hash input order matters: client modulus, client exponent, server modulus, server
        // exponent, then the nonce.
        var secret = SHA256.HashData([.. clientModulus, .. clientExponent, .. serverModulus, .. serverExponent, .. nonce]);

        // Flipping every bit of the first byte leaves the nonce intact but breaks the check byte.
        // The next frame the peer reads must be the correct Secret, so the refused attempt puts
        // nothing on the wire.
        await Assert.ThrowsAsync<PairingException>(() => pairing.CompleteAsync(Convert.ToHexString([(byte)~secret[0], .. nonce]), Ct));

        // ToHexString yields upper case, so lowering it here shows the code is matched without
        // regard to case.
        var complete = pairing.CompleteAsync(Convert.ToHexString([secret[0], .. nonce]).ToLowerInvariant(), Ct);
        var (_, kind, payload) = PairingMessage.ParseOuter(await peer.ReadFrameAsync());
        Assert.Equal(PairingMessage.Secret, kind);
        // The Secret payload holds a single field carrying the full 32-byte hash, not the three
        // bytes that were typed.
        Assert.Equal(secret, PairingMessage.Parse(payload).Single().Value);
        await peer.SendFrameAsync(PairingMessage.Frame(PairingMessage.StatusOk, PairingMessage.SecretAck, []));
        // CompleteAsync finishes only after the SecretAck and yields the peer certificate's
        // fingerprint.
        Assert.Equal(peer.Fingerprint, await complete);
    }

    [Fact]
    public async Task Pairing_RefusedByTheDevice_Throws()
    {
        await using var peer = LoopbackPeer.Start();
        using var certificate = LoopbackPeer.ClientCertificate();
        var begin = PairingClient.BeginAsync("127.0.0.1", certificate, "studio", peer.Port, Ct);
        await peer.AcceptAsync();
        // The Request frame is read without checking it, only so that the client reaches its wait
        // for the acknowledgement.
        await peer.ReadFrameAsync();
        // Status 400 on the RequestAck makes the begin task fault with PairingException before any
        // Options frame is exchanged.
        await peer.SendFrameAsync(PairingMessage.Frame(400, PairingMessage.RequestAck, []));
        await Assert.ThrowsAsync<PairingException>(() => begin);
    }
}
