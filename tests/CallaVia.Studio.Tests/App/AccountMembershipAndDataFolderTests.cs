/*
 * Tests two things: how the organization membership client handles a 401 followed by a sign-in,
 * and how the data-folder helper copies a legacy folder. The membership tests build the client
 * through Client, which pairs a loopback base address with a sign-in callback the test supplies.
 * ScriptedHandler answers each request with the next queued response and counts the requests, so
 * each test fixes the exact server conversation in advance. The folder test works under a fresh
 * temporary root that the finally block deletes recursively.
 */
using System.Net;
using System.Text;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class AccountMembershipAndDataFolderTests
{
    /// <summary>
    /// Admits every write: the MemoryStream serves only as the disposable handle the interface asks
    /// for, and the token it hands out is never cancelled.
    /// </summary>
    private sealed class OpenAdmission : IPresentationWriteAdmission
    {
        public IDisposable? TryEnter(out CancellationToken cancellationToken)
        {
            cancellationToken = CancellationToken.None;
            return new MemoryStream();
        }
    }

    /// <summary>
    /// Queue.Dequeue throws once the queue is empty, so any request beyond the scripted ones fails
    /// the test instead of reaching a network.
    /// </summary>
    private sealed class ScriptedHandler(Queue<HttpResponseMessage> responses) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(responses.Dequeue());
        }
    }

    private static AuthOrganizationMembershipClient Client(ScriptedHandler handler, Func<CancellationToken, Task<bool>> signIn) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") }, new OpenAdmission(), signIn);

    [Fact]
    public async Task UnauthorizedReadSignsInOnceThenListsMemberships()
    {
        const string profile = """
            {"id":"u1","organizations":[
              {"id":"o1","name":"Team","ownerId":"owner-1"},
              {"id":"o2","name":"Old","isBlocked":true},
              {"name":"no id"}]}
            """;
        // The first 401 is what makes the client call the sign-in callback; the second response is
        // the retried read.
        var handler = new ScriptedHandler(new Queue<HttpResponseMessage>([
            new HttpResponseMessage(HttpStatusCode.Unauthorized),
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(profile, Encoding.UTF8, "application/json") },
        ]));
        int signIns = 0;

        var memberships = await Client(handler, _ => { signIns++; return Task.FromResult(true); })
            .GetMembershipsAsync(TestContext.Current.CancellationToken);

        Assert.Equal(1, signIns);
        Assert.Equal(2, handler.Requests);
        // The organization with no id is dropped, the blocked one carries false in the third
        // position, and a missing ownerId comes back as null.
        Assert.Equal(
            new[] { new ProjectSyncOrganizationMembership("o1", "Team", true, "owner-1"), new ProjectSyncOrganizationMembership("o2", "Old", false, null) },
            memberships);
    }

    [Fact]
    public async Task DeclinedSignInReportsSignInRequired()
    {
        var handler = new ScriptedHandler(new Queue<HttpResponseMessage>([new HttpResponseMessage(HttpStatusCode.Unauthorized)]));

        await Assert.ThrowsAsync<ProjectSyncStudioSignInRequiredException>(() =>
            Client(handler, _ => Task.FromResult(false)).GetMembershipsAsync(TestContext.Current.CancellationToken));
        // After a declined sign-in the client throws without retrying, so only the first scripted
        // response is used.
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public void LegacyDataFolderIsCopiedOnlyWhileTheCurrentOneIsMissing()
    {
        var root = Directory.CreateTempSubdirectory("callavia-data-").FullName;
        try
        {
            var legacy = Path.Combine(root, "legacy", "Mini");
            Directory.CreateDirectory(Path.Combine(legacy, "EditSessions"));
            File.WriteAllText(Path.Combine(legacy, "EditSessions", "a.txt"), "kept");

            // The first legacy candidate does not exist and is skipped, so the contents of the
            // second are copied into root/Scenarios.
            var current = ApplicationDataStorage.GetDataDirectory(root, "Scenarios", Path.Combine(root, "missing"), legacy);

            Assert.Equal(Path.Combine(root, "Scenarios"), current);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(current, "EditSessions", "a.txt")));
            // The legacy file is still there, so the contents were copied rather than moved.
            Assert.True(File.Exists(Path.Combine(legacy, "EditSessions", "a.txt")));

            File.WriteAllText(Path.Combine(legacy, "later.txt"), "new");
            // The current folder now exists, so this call copies nothing, and the file added to
            // the legacy folder afterwards stays out.
            ApplicationDataStorage.GetDataDirectory(root, "Scenarios", legacy);
            Assert.False(File.Exists(Path.Combine(current, "later.txt")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
