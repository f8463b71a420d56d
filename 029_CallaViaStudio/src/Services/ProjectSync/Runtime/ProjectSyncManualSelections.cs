/*
 * Holds the choices a user makes by hand when tying a project to a cloud home: publish it as a new
 * project with a title, link it to an existing project by identity, or open an existing project as
 * a given actor. The publish and link records share an abstract base that holds the required home,
 * while the open record stands alone and also carries the actor and its generation. Each
 * constructor checks its arguments and throws before any property is set, so any instance that
 * exists has passed those checks.
 */
using CallaVia.Studio.Services.ProjectSync.Cloud;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

internal abstract record ProjectSyncUnboundSelection
{
    /// <summary>
    /// Being private protected, only derived records in this assembly can call this constructor,
    /// and a null home throws.
    /// </summary>
    private protected ProjectSyncUnboundSelection(ProjectSyncCloudHome home)
    {
        Home = home ?? throw new ArgumentNullException(nameof(home));
    }

    internal ProjectSyncCloudHome Home { get; }
}

internal sealed record ProjectSyncPublishSelection : ProjectSyncUnboundSelection
{
    internal ProjectSyncPublishSelection(ProjectSyncCloudHome home, string title) : base(home)
    {
        // Length counts UTF-16 code units, so a 201-character title throws, and so does a title of
        // only spaces.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 200)
            throw new ArgumentException(
                "Project Sync project title must contain between 1 and 200 characters.",
                nameof(title));

        Title = title;
    }

    internal string Title { get; }
}

internal sealed record ProjectSyncLinkExistingSelection : ProjectSyncUnboundSelection
{
    internal ProjectSyncLinkExistingSelection(ProjectSyncCloudHome home,
        Guid projectId, string? title = null)
        : base(home)
    {
        if (projectId == Guid.Empty)
            throw new ArgumentException("Project identity cannot be empty.",
                nameof(projectId));
        // A null title is allowed and means no title was given, but an empty or blank string
        // throws; "" fails while null passes.
        if (title is not null && string.IsNullOrWhiteSpace(title))
            throw new ArgumentException(
                "Project title cannot be empty when supplied.", nameof(title));

        ProjectId = projectId;
        Title = title;
    }

    internal Guid ProjectId { get; }
    internal string? Title { get; }
}

internal sealed record ProjectSyncOpenExistingSelection
{
    internal ProjectSyncOpenExistingSelection(ProjectSyncActorIdentity actor,
        long actorGeneration, ProjectSyncCloudHome home, Guid projectId,
        string title)
    {
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        // Zero is accepted and -1 throws.
        ArgumentOutOfRangeException.ThrowIfNegative(actorGeneration);
        Home = home ?? throw new ArgumentNullException(nameof(home));
        if (projectId == Guid.Empty)
            throw new ArgumentException("Project identity cannot be empty.",
                nameof(projectId));
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        ActorGeneration = actorGeneration;
        ProjectId = projectId;
        Title = title;
    }

    internal ProjectSyncActorIdentity Actor { get; }
    internal long ActorGeneration { get; }
    internal ProjectSyncCloudHome Home { get; }
    internal Guid ProjectId { get; }
    internal string Title { get; }
}
