using CallaVia.Studio.Auth;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class ProjectSyncLinkTests
{
    [Fact]
    public void HomesArePersonalThenEachActiveOrganizationWithAValidOwner()
    {
        var homes = ProjectSyncHomePolicy.GetHomes(
        [
            new("b", "Beta", true, "owner-b"),
            new("a", "Alpha", true, "owner-a"),
            new("a2", "Alpha again", true, "owner-a"),
            new("c", "Gone", false, "owner-c"),
            new("d", "No owner", true, null),
            new("e", "Bad owner", true, "bad/owner"),
        ]);

        Assert.Equal(["personal", "organization", "organization"], homes.Select(home => home.Home.Kind));
        Assert.Equal(["", "Alpha", "Beta"], homes.Select(home => home.OrganizationName));
        Assert.Equal("owner-a", homes[1].Home.OwnerId);
    }

    [Fact]
    public void CommittedArtifactKeepsTheSavedBytesUntilReleased()
    {
        var root = Directory.CreateTempSubdirectory("callavia-artifacts-");
        try
        {
            var saved = Path.Combine(root.FullName, "deck.vlsp");
            File.WriteAllText(saved, "first save");
            var factory = new ProjectSyncCommittedArtifactFactory(Path.Combine(root.FullName, "artifacts"));

            var artifact = factory.Create(new CommittedProjectArtifactRequest(Guid.NewGuid(), saved, 3, ProjectSaveKind.Save));
            File.WriteAllText(saved, "second save");

            Assert.Equal("first save", File.ReadAllText(artifact.ImmutablePath));
            Assert.Equal(3, artifact.CommittedContentVersion);
            factory.Release(artifact);
            Assert.False(File.Exists(artifact.ImmutablePath));
        }
        finally { root.Delete(recursive: true); }
    }
    [Fact]
    public async Task PublishBootstrapCommandReachesTheCloudsBootstrapRoute()
    {
        var root = Directory.CreateTempSubdirectory("callavia-sync-");
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var origin = new Uri($"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(origin.ToString());
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 500;
            context.Response.Close();
            return context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
        }, TestContext.Current.CancellationToken);
        try
        {
            using var control = new HttpClient { BaseAddress = origin };
            using var http = new ProjectSyncCloudHttpClient(control, new HttpClient(), origin, new ProjectLiveOutputStateHub());
            var gateway = new ProjectSyncCloudGateway(http, new ProjectSyncCloudCommandStore(root.FullName));

            // The route the linker gives a personal publish's first command.
            await Record.ExceptionAsync(() => gateway.ExecuteAsync(new ProjectSyncCloudCommand(Guid.NewGuid(), "prepare_bootstrap", 1,
                ProjectSyncCloudCommandRoute.None, null, null, "{}"u8.ToArray()), TestContext.Current.CancellationToken));

            Assert.Equal("POST /api/v2/project-sync/bootstrap", await served.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        }
        finally { root.Delete(recursive: true); }
    }
}
