/*
 * Links a local document to a Cloud project through a journaled operation record. BeginPublish or
 * BeginReplica builds the record and writes it as its own JSON file before any network call.
 * CompleteAsync then either publishes the local graph as a new project (prepare bootstrap, upload
 * objects, create project) or asks the Cloud for a replica of an existing project. Upload progress
 * and the bootstrap project id are written back into the record as work proceeds, so a record
 * found again through FindPending can be passed to CompleteAsync again with the same stored
 * identities. Once the returned binding is checked and the link is stored, the record is marked
 * completed and then deleted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Deserialization fails on a saved file that carries properties this record does not map, instead
/// of silently dropping them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProjectSyncCloudLinkOperation
{
    /// <summary>
    /// These are the only two Kind values the constructor accepts, and they are written as-is into
    /// the JSON file.
    /// </summary>
    internal const string PublishNew = "publish_new";
    internal const string CreateReplica = "create_replica";

    /// <summary>
    /// The JSON deserializer also uses this constructor, so every check here runs again each time a
    /// saved file is loaded. Publish requires a graph, a create operation id and a non-blank title.
    /// Replica requires a project id and a base revision id.
    /// </summary>
    [JsonConstructor]
    public ProjectSyncCloudLinkOperation(
        Guid id,
        string kind,
        ProjectSyncActorIdentity actor,
        string localPath,
        string homeKind,
        string? homeOwnerId,
        long authorityEpoch,
        Guid clientReplicaKey,
        Guid primaryOperationId,
        Guid? createOperationId,
        string? title,
        Guid? projectId,
        Guid? baseRevisionId,
        ProjectSyncGraphArtifact? graph,
        ProjectSyncCloudUploadState? upload,
        bool completed,
        ProjectSyncFileFingerprint? nativeFingerprint = null)
    {
        if (id == Guid.Empty || clientReplicaKey == Guid.Empty || primaryOperationId == Guid.Empty)
            throw new ArgumentException("Link operation identities cannot be empty.", nameof(id));
        if (kind is not PublishNew and not CreateReplica)
            throw new ArgumentOutOfRangeException(nameof(kind));
        if (kind == PublishNew &&
            (graph is null || createOperationId is null || string.IsNullOrWhiteSpace(title)))
        {
            throw new InvalidDataException("Publishing a new Cloud project requires its graph and create operation.");
        }
        if (kind == CreateReplica && (projectId is null || baseRevisionId is null))
            throw new InvalidDataException("Creating a replica requires the project and its base revision.");
        Id = id;
        Kind = kind;
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        // The path is normalized on the way in, so the comparison in FindPending sees the same
        // form that is stored.
        LocalPath = ProjectSyncPersistenceValidation.NormalizeLocalPath(localPath);
        HomeKind = homeKind;
        HomeOwnerId = homeOwnerId;
        AuthorityEpoch = authorityEpoch;
        ClientReplicaKey = clientReplicaKey;
        PrimaryOperationId = primaryOperationId;
        CreateOperationId = createOperationId;
        Title = title;
        ProjectId = projectId;
        BaseRevisionId = baseRevisionId;
        Graph = graph;
        Upload = upload;
        Completed = completed;
        NativeFingerprint = nativeFingerprint;
    }

    public Guid Id { get; }
    public string Kind { get; }
    public ProjectSyncActorIdentity Actor { get; }
    public string LocalPath { get; }
    public string HomeKind { get; }
    public string? HomeOwnerId { get; }
    public long AuthorityEpoch { get; }
    public Guid ClientReplicaKey { get; }
    public Guid PrimaryOperationId { get; }
    public Guid? CreateOperationId { get; }
    public string? Title { get; }
    public Guid? ProjectId { get; }
    public Guid? BaseRevisionId { get; }
    public ProjectSyncGraphArtifact? Graph { get; }
    public ProjectSyncCloudUploadState? Upload { get; }
    public bool Completed { get; }
    public ProjectSyncFileFingerprint? NativeFingerprint { get; }

    /// <summary>
    /// Derived and kept out of the file. Any HomeKind other than "personal" is read as an
    /// organization home owned by HomeOwnerId.
    /// </summary>
    [JsonIgnore]
    internal ProjectSyncCloudHome Home => HomeKind == "personal"
        ? ProjectSyncCloudHome.Personal
        : ProjectSyncCloudHome.Organization(HomeOwnerId);

    /// <summary>
    /// A null argument keeps the current value, so this can set Upload or ProjectId but never clear
    /// them. The copy goes back through the constructor, so validation runs again.
    /// </summary>
    internal ProjectSyncCloudLinkOperation With(
        ProjectSyncCloudUploadState? upload = null,
        Guid? projectId = null,
        bool? completed = null)
    {
        return new ProjectSyncCloudLinkOperation(
            Id,
            Kind,
            Actor,
            LocalPath,
            HomeKind,
            HomeOwnerId,
            AuthorityEpoch,
            ClientReplicaKey,
            PrimaryOperationId,
            CreateOperationId,
            Title,
            projectId ?? ProjectId,
            BaseRevisionId,
            Graph,
            upload ?? Upload,
            completed ?? Completed,
            NativeFingerprint);
    }
}

/// <summary>
/// Stores one file per operation, named by its Id in N format (32 hex digits) directly under the
/// root directory.
/// </summary>
internal sealed class ProjectSyncCloudLinkOperationStore
{
    private readonly string _root;
    /// <summary>
    /// The options come from ProjectSyncAtomicFile, so reads and writes use the same serializer
    /// settings.
    /// </summary>
    private readonly JsonSerializerOptions _json = ProjectSyncAtomicFile.CreateJsonOptions();

    internal ProjectSyncCloudLinkOperationStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The full path is resolved once, so later changes to the current directory do not move
        // the store. The directory is created up front.
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
    }

    internal void Save(ProjectSyncCloudLinkOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The file name depends only on Id, so saving the same operation again replaces its
        // earlier progress.
        ProjectSyncAtomicFile.Write(PathFor(operation.Id), operation, _json);
    }

    internal void Delete(Guid id) => ProjectSyncAtomicFile.TryDelete(PathFor(id));

    /// <summary>
    /// Reads every record on each call and returns the first uncompleted one whose actor and
    /// normalized path match, using the platform's path comparison. Returns null when none match.
    /// </summary>
    internal ProjectSyncCloudLinkOperation? FindPending(ProjectSyncActorIdentity actor, string localPath)
    {
        string path = ProjectSyncPersistenceValidation.NormalizeLocalPath(localPath);
        return All().FirstOrDefault(operation =>
            !operation.Completed &&
            operation.Actor == actor &&
            string.Equals(
                operation.LocalPath,
                path,
                ProjectSyncPersistenceValidation.PathComparison()));
    }

    /// <summary>
    /// Ordinal ordering of file names makes the order deterministic. Because the names are GUIDs,
    /// this is not creation order.
    /// </summary>
    internal IReadOnlyList<ProjectSyncCloudLinkOperation> All() => Directory
        .GetFiles(_root, "*.link.json", SearchOption.TopDirectoryOnly)
        .Order(StringComparer.Ordinal)
        .Select(path => ProjectSyncAtomicFile.Read<ProjectSyncCloudLinkOperation>(path, _json))
        .ToArray();

    private string PathFor(Guid id) => Path.Combine(_root, $"{id:N}.link.json");
}

internal sealed class ProjectSyncCloudLinker(
    ProjectSyncCloudGateway cloud,
    ProjectSyncCloudLinkStore links,
    ProjectSyncCloudLinkOperationStore operations)
{
    private readonly ProjectSyncCloudGateway _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
    /// <summary>
    /// The uploader is built over the same gateway that executes the commands.
    /// </summary>
    private readonly ProjectSyncCloudUploader _uploader = new(cloud);
    private readonly ProjectSyncCloudLinkStore _links =
        links ?? throw new ArgumentNullException(nameof(links));
    private readonly ProjectSyncCloudLinkOperationStore _operations =
        operations ?? throw new ArgumentNullException(nameof(operations));

    /// <summary>
    /// Exposed so callers can look up pending operations and resume them with CompleteAsync.
    /// </summary>
    internal ProjectSyncCloudLinkOperationStore Operations => _operations;

    /// <summary>
    /// Generates fresh GUIDs for the record id, client replica key, primary operation and create
    /// operation. The record is saved before returning, so an interrupted publish can be resumed
    /// with the same identities.
    /// </summary>
    internal ProjectSyncCloudLinkOperation BeginPublish(
        ProjectSyncActorIdentity actor,
        string localPath,
        ProjectSyncCloudHome home,
        string title,
        long authorityEpoch,
        ProjectSyncGraphArtifact graph,
        ProjectSyncFileFingerprint? nativeFingerprint = null)
    {
        ProjectSyncCloudLinkOperation operation = new(
            Guid.NewGuid(),
            ProjectSyncCloudLinkOperation.PublishNew,
            actor,
            localPath,
            home.Kind,
            home.OwnerId,
            authorityEpoch,
            Guid.NewGuid(),
            Guid.NewGuid(),
            Guid.NewGuid(),
            title,
            null,
            null,
            graph,
            null,
            false,
            nativeFingerprint);
        _operations.Save(operation);
        return operation;
    }

    /// <summary>
    /// A replica needs no create operation or graph. It records the existing project and base
    /// revision the Cloud should bind from.
    /// </summary>
    internal ProjectSyncCloudLinkOperation BeginReplica(
        ProjectSyncActorIdentity actor,
        string localPath,
        ProjectSyncCloudHome home,
        Guid projectId,
        Guid baseRevisionId,
        long authorityEpoch,
        ProjectSyncFileFingerprint? nativeFingerprint = null)
    {
        ProjectSyncCloudLinkOperation operation = new(
            Guid.NewGuid(),
            ProjectSyncCloudLinkOperation.CreateReplica,
            actor,
            localPath,
            home.Kind,
            home.OwnerId,
            authorityEpoch,
            Guid.NewGuid(),
            Guid.NewGuid(),
            null,
            null,
            projectId,
            baseRevisionId,
            null,
            null,
            false,
            nativeFingerprint);
        _operations.Save(operation);
        return operation;
    }

    internal async Task<ProjectSyncCloudLink> CompleteAsync(
        ProjectSyncCloudLinkOperation operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Any kind other than PublishNew takes the replica path, which is sound because the
        // constructor admits only these two kinds.
        ProjectSyncCloudCreateResult create = operation.Kind == ProjectSyncCloudLinkOperation.PublishNew
            ? await PublishAsync(operation, cancellationToken).ConfigureAwait(false)
            : await CreateReplicaAsync(operation, cancellationToken).ConfigureAwait(false);
        ProjectSyncCloudBinding binding = create.Binding;
        // The binding must carry this operation's client replica key and be "active". Otherwise
        // the Cloud bound some replica other than the one requested.
        if (binding.ClientReplicaKey != operation.ClientReplicaKey || binding.State != "active")
            throw new ProjectSyncCloudProtocolException("Cloud returned another replica binding.");

        ProjectSyncCloudLink link = new(
            operation.Actor,
            operation.HomeKind,
            operation.HomeOwnerId,
            create.Status.ProjectId,
            binding.ReplicaId,
            binding.BindingEpoch,
            operation.ClientReplicaKey,
            operation.AuthorityEpoch,
            operation.LocalPath,
            ProjectSyncCloudBaseline.From(create.Status.Head),
            null,
            operation.NativeFingerprint);
        // A link already stored for this actor and path with the same ReplicaId counts as done,
        // for example when completion is repeated. A different replica id is a conflict.
        ProjectSyncCloudLink? existing = _links.Find(operation.Actor, operation.LocalPath);
        if (existing is null)
        {
            // A false result means another writer added a link for this path between Find and this
            // add.
            if (!await _links.TryAddAsync(link, cancellationToken).ConfigureAwait(false))
                throw new IOException("Another Cloud link claimed this document path.");
        }
        else if (existing.ReplicaId != link.ReplicaId)
        {
            throw new IOException("Another Cloud link claimed this document path.");
        }
        // Marking the record completed before deleting it means that, if the delete does not
        // happen, FindPending still skips the record.
        _operations.Save(operation.With(completed: true));
        _operations.Delete(operation.Id);
        DiagnosticsLogger.Log(nameof(ProjectSyncCloudLinker),
            $"Cloud link ready: kind={operation.Kind} project={link.ProjectId} replica={link.ReplicaId}");
        // When a link already existed, the stored link is returned rather than the newly built
        // one.
        return existing ?? link;
    }

    private async Task<ProjectSyncCloudCreateResult> PublishAsync(
        ProjectSyncCloudLinkOperation operation,
        CancellationToken cancellationToken)
    {
        // The constructor guarantees a graph for PublishNew records.
        ProjectSyncGraphArtifact graph = operation.Graph!;
        ProjectSyncCloudObjectRef root = ProjectSyncCloudPublisher.RootRef(graph);
        // The bootstrap declares the root and the object closure computed from it, and that same
        // closure is indexed for the upload below.
        IReadOnlyList<ProjectSyncCloudObjectRef> objects = ProjectSyncCloudPublisher.Closure(graph, root);
        byte[] prepareBody = ProjectSyncCloudWire.Bootstrap(
            operation.PrimaryOperationId,
            operation.AuthorityEpoch,
            operation.Home,
            root,
            objects,
            operation.ClientReplicaKey);
        // prepare_bootstrap is sent under PrimaryOperationId on every attempt, including resumes.
        // Route None is used because no project exists yet.
        JsonElement preparePayload = await _cloud.ExecuteAsync(
            new ProjectSyncCloudCommand(
                operation.PrimaryOperationId,
                "prepare_bootstrap",
                operation.AuthorityEpoch,
                ProjectSyncCloudCommandRoute.None,
                null,
                null,
                prepareBody,
                ProjectSyncCloudCommandState.Pending),
            cancellationToken).ConfigureAwait(false);
        ProjectSyncCloudBootstrapResult bootstrap = ProjectSyncCloudWire.ParseBootstrap(preparePayload);

        // On resume, the saved upload state is reused so earlier progress carries over. A fresh
        // state starts with an empty map and zero objects and bytes.
        ProjectSyncCloudUploadState upload = operation.Upload ?? new ProjectSyncCloudUploadState(
            "prepare_bootstrap",
            operation.PrimaryOperationId,
            bootstrap.Prepared.CandidateId,
            bootstrap.Prepared.RetentionId,
            new Dictionary<Guid, Guid>(),
            null,
            0L,
            0);
        // The bootstrap project id and upload state are saved before any object is sent.
        ProjectSyncCloudLinkOperation current = operation.With(upload, bootstrap.ProjectId);
        _operations.Save(current);
        upload = await _uploader.UploadAsync(
            operation.AuthorityEpoch,
            upload,
            bootstrap.Prepared.UploadSessions,
            ProjectSyncCloudUploader.Index(objects),
            graph.ObjectDirectory,
            persisted =>
            {
                // Each upload state the uploader reports is written to the record file, so
                // progress survives an interruption.
                current = current.With(persisted);
                _operations.Save(current);
                return Task.CompletedTask;
            },
            cancellationToken).ConfigureAwait(false);
        DiagnosticsLogger.Log(nameof(ProjectSyncCloudLinker),
            $"Cloud bootstrap uploaded objects={upload.UploadedObjects} bytes={upload.UploadedBytes}");

        // Every PublishNew record carries a create operation id, because the constructor checks
        // for it.
        Guid createOperationId = operation.CreateOperationId ?? throw new InvalidOperationException();
        byte[] createBody = ProjectSyncCloudWire.CreateProject(
            createOperationId,
            operation.AuthorityEpoch,
            operation.Home,
            operation.Title!,
            upload.CandidateId,
            root,
            operation.ClientReplicaKey,
            operation.PrimaryOperationId);
        // create_project uses its own operation id and refers back to the bootstrap through the
        // candidate id and primary operation id.
        ProjectSyncCloudCreateResult create = ProjectSyncCloudWire.ParseCreate(await _cloud.ExecuteAsync(
            new ProjectSyncCloudCommand(
                createOperationId,
                "create_project",
                operation.AuthorityEpoch,
                ProjectSyncCloudCommandRoute.Head,
                null,
                null,
                createBody,
                ProjectSyncCloudCommandState.Pending),
            cancellationToken).ConfigureAwait(false));
        // The created project must be the one the bootstrap reserved, and its head root hash must
        // equal the root that was uploaded.
        if (create.Status.ProjectId != bootstrap.ProjectId || create.Status.Head.Root.Sha256 != root.Sha256)
            throw new ProjectSyncCloudProtocolException("Cloud created another project head.");
        return create;
    }

    private async Task<ProjectSyncCloudCreateResult> CreateReplicaAsync(
        ProjectSyncCloudLinkOperation operation,
        CancellationToken cancellationToken)
    {
        // The constructor guarantees both values for CreateReplica records.
        Guid projectId = operation.ProjectId!.Value;
        Guid baseRevisionId = operation.BaseRevisionId!.Value;
        byte[] body = ProjectSyncCloudWire.CreateReplica(
            operation.PrimaryOperationId,
            operation.AuthorityEpoch,
            projectId,
            operation.ClientReplicaKey,
            baseRevisionId);
        // create_replica is routed to the existing project and sent under PrimaryOperationId, so a
        // retry repeats the same command id.
        ProjectSyncCloudCreateResult create = ProjectSyncCloudWire.ParseCreate(await _cloud.ExecuteAsync(
            new ProjectSyncCloudCommand(
                operation.PrimaryOperationId,
                "create_replica",
                operation.AuthorityEpoch,
                ProjectSyncCloudCommandRoute.Project,
                projectId,
                null,
                body,
                ProjectSyncCloudCommandState.Pending),
            cancellationToken).ConfigureAwait(false));
        // A result for any other project is rejected before a link is built from it.
        if (create.Status.ProjectId != projectId)
            throw new ProjectSyncCloudProtocolException("Cloud created a replica for another project.");
        return create;
    }
}
