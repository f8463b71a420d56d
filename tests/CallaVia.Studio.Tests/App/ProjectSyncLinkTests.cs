/*
 * Checks linking a project to cloud sync: how homes are chosen and ordered, how a committed save
 * keeps its bytes, which route a bootstrap command reaches, and a full headless run against a
 * local HttpListener standing in for the cloud. The full run logs in from a saved token set, saves
 * a file, links it through the link dialog, saves again to publish, has a guarded save refused,
 * takes the cloud down to watch the retries, and finally checks that exit leaves no autosave.
 * ServeCloud answers every request and records each route in a queue the test polls, and the
 * static _cloudDown flag makes it answer 503 instead.
 */
using CallaVia.Studio.Auth;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CallaVia.Studio.Controls.ProjectSync;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class ProjectSyncLinkTests
{
    [Fact]
    public void HomesArePersonalThenEachActiveOrganizationWithAValidOwner()
    {
        // Inputs: three active organizations with owners, two of them sharing owner-a, one
        // inactive, one without an owner and one whose owner id contains a slash.
        var homes = ProjectSyncHomePolicy.GetHomes(
        [
            new("b", "Beta", true, "owner-b"),
            new("a", "Alpha", true, "owner-a"),
            new("a2", "Alpha again", true, "owner-a"),
            new("c", "Gone", false, "owner-c"),
            new("d", "No owner", true, null),
            new("e", "Bad owner", true, "bad/owner"),
        ]);

        // Personal comes first, then two organizations: the inactive, ownerless and bad-owner
        // entries are dropped, and only one of the two entries for owner-a is kept.
        Assert.Equal(["personal", "organization", "organization"], homes.Select(home => home.Home.Kind));
        // The personal home has an empty organization name, and the organizations are ordered by
        // name, Alpha before Beta, although Beta came first in the input.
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

            // Content version 3 of a normal save; the saved file is overwritten right afterwards.
            var artifact = factory.Create(new CommittedProjectArtifactRequest(Guid.NewGuid(), saved, 3, ProjectSaveKind.Save));
            File.WriteAllText(saved, "second save");

            // The artifact still reads the first save's text after the saved file has changed.
            Assert.Equal("first save", File.ReadAllText(artifact.ImmutablePath));
            Assert.Equal(3, artifact.CommittedContentVersion);
            factory.Release(artifact);
            // Releasing the artifact deletes its file.
            Assert.False(File.Exists(artifact.ImmutablePath));
        }
        finally { root.Delete(recursive: true); }
    }
    [Fact]
    public async Task PublishBootstrapCommandReachesTheCloudsBootstrapRoute()
    {
        var root = Directory.CreateTempSubdirectory("callavia-sync-");
        // Binding to port 0 lets the system pick a free loopback port, which is read and freed
        // again so the HttpListener can listen there.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var origin = new Uri($"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(origin.ToString());
        listener.Start();
        // Serves a single request, answers it with 500 and returns its method and path for the
        // assertion below.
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

            // Waits up to ten seconds for the listener to see the request.
            Assert.Equal("POST /api/v2/project-sync/bootstrap", await served.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        }
        finally { root.Delete(recursive: true); }
    }

    [AvaloniaFact]
    public async Task SavedProjectPublishedToThePersonalSpaceBecomesLinked()
    {
        // Same free-port selection as above, for a listener that stays up for the whole run.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var origin = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(origin);
        listener.Start();
        var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // ServeCloud runs in the background until the listener is disposed; its task is not
        // awaited.
        _ = Task.Run(() => ServeCloud(listener, received), TestContext.Current.CancellationToken);
        var previous = Environment.GetEnvironmentVariable(ProjectSyncCloudEndpointOptions.BaseUrlEnvironmentVariable);
        // Points the cloud endpoint at the local listener; the earlier value is put back in the
        // finally block.
        Environment.SetEnvironmentVariable(ProjectSyncCloudEndpointOptions.BaseUrlEnvironmentVariable, origin);
        try
        {
            await ProgramWindow.RunAsync(async (window, viewModel) =>
            {
                // A saved session with a future access token and a sync actor whose issuer is the
                // auth authority, so silent login succeeds without any sign-in UI.
                await ProgramWindow.SaveSessionAsync(new TokenSet { AccessToken = "a", RefreshToken = "r", AccessTokenExpiration = DateTimeOffset.UtcNow.AddHours(1),
                    ProjectSyncActorIssuer = AuthManager.Authority, ProjectSyncActorSubject = "user-1" });
                Assert.True(await AuthManager.Service.TrySilentLoginAsync());
                // A unique temporary file, deleted at the end of the run.
                var path = Path.Combine(Path.GetTempPath(), $"linked-{Guid.NewGuid():N}.vlsp");
                Assert.True(await viewModel.Workspace.SaveAsAsync(viewModel.Workspace.ActiveDocument!, path, TestContext.Current.CancellationToken));
                // Linking becomes possible only after the document has a file, so the test waits
                // for CanLink after saving.
                await ProgramWindow.PumpUntil(() => viewModel.CloudSyncStatus.CanLink);
                Assert.True(viewModel.CloudSyncStatus.CanLink);

                viewModel.CloudSyncStatus.LinkCommand.Execute(null);
                await ProgramWindow.PumpUntil(() => window.OwnedWindows.OfType<ProjectSyncLinkDialog>().Any());
                // Publishes to the personal space by raising a click on the dialog's
                // PublishPersonalButton.
                window.OwnedWindows.OfType<ProjectSyncLinkDialog>().Single().GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "PublishPersonalButton")
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Waits until the status is neither unlinked nor checking, meaning the link
                // attempt has settled.
                await ProgramWindow.PumpUntil(() => !viewModel.CloudSyncStatus.IsUnlinked && !viewModel.CloudSyncStatus.IsChecking);

                Assert.Contains("POST /api/v2/project-sync/projects", received);
                // Linked; the cloud token itself is traded at the Studio authority, which no test reaches.
                Assert.False(viewModel.CloudSyncStatus.IsUnlinked);

                // A second save of the linked file goes through the save journal and is committed to the cloud.
                viewModel.Workspace.ActiveDocument!.Project.CreateNewSlide();
                // Saving again after adding a slide makes a change for the linked file to publish.
                Assert.True(await viewModel.Workspace.SaveAsync(viewModel.Workspace.ActiveDocument!, TestContext.Current.CancellationToken));
                // Waits up to 30 seconds for the replica acknowledgement and the synced state,
                // after which a commit must also have been sent.
                await ProgramWindow.PumpUntil(() => received.Any(route => route.EndsWith("/ack")) && viewModel.CloudSyncStatus.IsSynced, TimeSpan.FromSeconds(30));
                Assert.Contains(received, route => route.EndsWith("/commit"));
                Assert.True(viewModel.CloudSyncStatus.IsSynced);

                // A linked save refused at its install (a wrong file hash, as an MCP save sends) leaves its journal record Aborted.
                Assert.False(await viewModel.Workspace.SaveGuardedAsync(viewModel.Workspace.ActiveDocument!, path, () => { }, new(true, new string('0', 64)), TestContext.Current.CancellationToken));
                // The journal snapshot is read from the app's services and must hold at least one
                // Aborted record.
                Assert.Contains(Studio.App.Services.GetRequiredService<ProjectSyncNativeSaveJournal>().Snapshot(), record => record.State == ProjectSyncNativeSaveState.Aborted);

                // A save made while the cloud is down stays Publishing; its retries, a second apart as the cloud asks, go on and publish it once it is back.
                _cloudDown = true;
                // Another slide makes this save differ from the last published one.
                viewModel.Workspace.ActiveDocument!.Project.CreateNewSlide();
                Assert.True(await viewModel.Workspace.SaveAsync(viewModel.Workspace.ActiveDocument!, TestContext.Current.CancellationToken));
                // ServeCloud answers 503 with Retry-After of one second, so six recorded 503
                // replies mean the client kept retrying; the status must also show offline.
                await ProgramWindow.PumpUntil(() => viewModel.CloudSyncStatus.IsOffline && received.Count(route => route == "503") >= 6, TimeSpan.FromSeconds(30));
                // Bringing the cloud back lets the pending retry go through.
                _cloudDown = false;
                // Two commits in all: the earlier synced save and the save that was retried while
                // the cloud was down.
                await ProgramWindow.PumpUntil(() => received.Count(route => route.EndsWith("/commit")) == 2 && viewModel.CloudSyncStatus.IsSynced, TimeSpan.FromSeconds(30));
                Assert.True(viewModel.CloudSyncStatus.IsSynced);

                // Exit leaves no autosave of the saved document (the periodic tick writes one), so the next start opens its file clean.
                var document = viewModel.Workspace.ActiveDocument!;
                // Writes an autosave on purpose, so the check below shows that disposing the
                // workspace removes it.
                await document.StorageContext.AutoSaveManager.AutoSaveAsync(document.Project, document.StorageContext.PresentationId, cancellationToken: TestContext.Current.CancellationToken);
                await viewModel.Workspace.DisposeAsync();
                Assert.Null(document.StorageContext.AutoSaveManager.GetAutoSaveInfo(document.StorageContext.PresentationId));
                File.Delete(path);
                // Clears the saved session so later tests start without one.
                await AuthManager.Service.ResetLocalSessionAsync();
            });
        }
        finally { Environment.SetEnvironmentVariable(ProjectSyncCloudEndpointOptions.BaseUrlEnvironmentVariable, previous); }
    }

    /// <summary>
    /// Written by the test thread and read by the listener loop on another thread; volatile makes
    /// each write visible to the next read.
    /// </summary>
    private static volatile bool _cloudDown;

    // Answers the link flow as the client's models read it: the cloud already holds every object.
    private static async Task ServeCloud(System.Net.HttpListener listener, System.Collections.Concurrent.ConcurrentQueue<string> received)
    {
        // Project, replica and revision ids are new each run, and the generation starts at 1 and
        // is kept as a string.
        string project = Guid.NewGuid().ToString(), replica = Guid.NewGuid().ToString(), revision = Guid.NewGuid().ToString(), generation = "1";
        // The bootstrap request sets both; each commit replaces the root.
        JsonNode? root = null, key = null;
        // Builds the project status from the current revision, root and generation; DeepClone is
        // needed because a System.Text.Json node can belong to only one parent.
        JsonObject Status() => new()
        {
            ["protocolVersion"] = "2.0", ["projectId"] = project, ["authorityEpoch"] = "1", ["home"] = new JsonObject { ["kind"] = "personal" },
            ["state"] = "active", ["accessVersion"] = "1", ["replica"] = Binding(),
            ["head"] = new JsonObject { ["revisionId"] = revision, ["root"] = root?.DeepClone(), ["generation"] = generation, ["headToken"] = "head-" + generation },
        };
        // Echoes the request's operation id and, if given, its candidate id, with a one-hour lease
        // and empty missing-object and upload-session lists.
        JsonObject Prepared(JsonNode request) => new()
        {
            ["operationId"] = request["operationId"]!.DeepClone(), ["candidateId"] = request["candidateId"]?.DeepClone() ?? Guid.NewGuid().ToString(),
            ["retentionId"] = Guid.NewGuid().ToString(), ["leaseExpiresAt"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"), ["state"] = "prepared",
            ["missingObjects"] = new JsonArray(), ["uploadSessions"] = new JsonArray(),
        };
        // The replica binding, carrying the client key from the bootstrap and the current revision
        // and generation as last applied and acknowledged.
        JsonObject Binding() => new() { ["replicaId"] = replica, ["clientReplicaKey"] = key?.DeepClone(), ["bindingEpoch"] = "1", ["state"] = "active",
            ["lastAppliedRevisionId"] = revision, ["lastAcknowledgedGeneration"] = generation };
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            // While the cloud is down every request gets 503 with Retry-After of one second and is
            // logged as "503" instead of its route.
            if (_cloudDown) { received.Enqueue("503"); context.Response.StatusCode = 503; context.Response.Headers["Retry-After"] = "1"; context.Response.Close(); continue; }
            // A request without a body is treated as an empty JSON object, so the lookups below
            // read null instead of failing.
            var request = JsonNode.Parse(context.Request.HasEntityBody ? new StreamReader(context.Request.InputStream).ReadToEnd() : "{}")!;
            var route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
            received.Enqueue(route);
            // A commit makes its root the head.
            if (route.EndsWith("/commit")) (root, revision, generation) = (request["root"]!.DeepClone(), Guid.NewGuid().ToString(), (int.Parse(generation) + 1).ToString());
            // Concrete ids in the path are replaced by placeholders so each route matches one
            // case; any other route gets a null answer.
            JsonNode? answer = route.Replace(project, "{project}").Replace(replica, "{replica}") switch
            {
                "GET /api/v2/project-sync/capabilities" => new JsonObject
                {
                    ["protocolVersion"] = ProjectSyncCloudProtocol.ProtocolVersion, ["formatVersion"] = ProjectSyncCloudProtocol.FormatVersion,
                    ["securityPolicyVersion"] = ProjectSyncCloudProtocol.SecurityPolicyVersion, ["authorityEpoch"] = "1",
                    ["contractHash"] = ProjectSyncCloudProtocol.ContractHash, ["requiredCapabilities"] = new JsonArray(),
                },
                "POST /api/v2/project-sync/bootstrap" => new JsonObject
                {
                    ["projectId"] = project, ["replicaId"] = replica, ["bindingEpoch"] = "1",
                    ["prepared"] = Prepared(request),
                },
                "POST /api/v2/project-sync/projects" => new JsonObject { ["status"] = Status(), ["binding"] = Binding() },
                "POST /api/v2/project-sync/projects/{project}/prepare" => Prepared(request),
                "POST /api/v2/project-sync/projects/{project}/commit" => new JsonObject { ["outcome"] = "published", ["candidateRevisionId"] = revision, ["status"] = Status() },
                "POST /api/v2/project-sync/projects/{project}/replicas/{replica}/ack" => Status(),
                "GET /api/v2/project-sync/projects/{project}/status" => Status(),
                "GET /api/v2/project-sync/projects/{project}/access" => new JsonObject
                {
                    ["projectId"] = project, ["accessVersion"] = "1", ["effective"] = new JsonObject { ["role"] = "owner", ["canRead"] = true, ["canEdit"] = true,
                        ["canExport"] = true, ["canOpenInApp"] = true, ["canManageAccess"] = true, ["canDeleteProject"] = true },
                },
                _ => null,
            };
            // Stores the root and client key from the bootstrap so later status and binding
            // answers carry them.
            if (route.EndsWith("/bootstrap")) (root, key) = (request["root"]!.DeepClone(), request["clientReplicaKey"]!.DeepClone());
            context.Response.StatusCode = answer is null ? 404 : 200;
            context.Response.ContentType = "application/json";
            // A null answer is sent with status 404 and a not_found code body.
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer ?? new JsonObject { ["code"] = "not_found" }));
            context.Response.Close();
        }
    }
}
