/*
 * Gathers the cloud sign-in state, the Studio organization memberships and the editable cloud
 * projects into one immutable dialog request, shows the link dialog, and returns the user's
 * choice. The choice is kept only if the same actor and actor generation are current before and
 * after every await and the choice matches an entry of that request. ProjectSyncCloudLibrary pages
 * through the gateway listing that feeds the dialog. ProjectSyncCloudSession settles cloud sign-in
 * before any listing runs. The scripted preview harness builds sample status projections and
 * pushes them into a status view model for debug previews.
 */
using System.ComponentModel;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Runtime;

namespace CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// Drives the link, publish and open-existing dialogs. Every failure that can be recovered from
/// becomes a problem code in the request rather than an exception, so the dialog can still open
/// with partial data.
/// </summary>
internal sealed class ProjectSyncLinkInteraction
{
    private readonly IProjectSyncCloudLibrary _library;
    private readonly IProjectSyncOrganizationSource _organizations;
    private readonly IProjectSyncLinkDialogService _dialog;
    /// <summary>
    /// Optional identity. When it is null, ChooseCoreAsync skips the actor re-checks, and
    /// ChooseExistingAsync throws.
    /// </summary>
    private readonly IProjectSyncActorIdentityProvider? _actorIdentity;
    /// <summary>
    /// Optional session. When it is null, the cloud counts as signed in and no sign-in is
    /// attempted.
    /// </summary>
    private readonly IProjectSyncCloudSession? _cloudSession;

    internal ProjectSyncLinkInteraction(
        IProjectSyncCloudLibrary library,
        IProjectSyncOrganizationSource organizations,
        IProjectSyncLinkDialogService dialog,
        IProjectSyncActorIdentityProvider? actorIdentity = null,
        IProjectSyncCloudSession? cloudSession = null)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _organizations = organizations ?? throw new ArgumentNullException(nameof(organizations));
        _dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
        _actorIdentity = actorIdentity;
        _cloudSession = cloudSession;
    }

    /// <summary>
    /// Link-or-publish flow. The default title must be non-blank because the request constructor
    /// also demands it for this purpose.
    /// </summary>
    internal async Task<ProjectSyncUnboundSelection?> ChooseAsync(string defaultTitle, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTitle);
        return await ChooseCoreAsync(defaultTitle, ProjectSyncLinkDialogPurpose.LinkOrPublish, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Publish-only flow. ChooseCoreAsync clears every scope for this purpose, so the request
    /// carries homes but no existing projects.
    /// </summary>
    internal async Task<ProjectSyncUnboundSelection?> ChoosePublishNewAsync(string defaultTitle, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultTitle);
        return await ChooseCoreAsync(defaultTitle, ProjectSyncLinkDialogPurpose.PublishNew, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens an existing cloud project for the actor who is current at call time. beforeDialog runs
    /// just before the dialog is shown, after all cloud and organization reads have finished.
    /// </summary>
    internal async Task<ProjectSyncOpenExistingSelection?> ChooseExistingAsync(CancellationToken cancellationToken, Action? beforeDialog = null)
    {
        var actorIdentity = _actorIdentity ?? throw new InvalidOperationException("Project Sync actor identity is required to open a cloud presentation.");
        var expectedActor = actorIdentity.CurrentActor;
        var expectedGeneration = actorIdentity.ActorGeneration;
        // With no signed-in actor there is nothing to open, so the method returns before any
        // network call.
        if (expectedActor is null)
            return null;
        // The `as` cast turns a publish selection, or a cancelled dialog, into null. The empty
        // default title is accepted because the request constructor only requires a title for the
        // publish purposes.
        var selection = await ChooseCoreAsync(string.Empty, ProjectSyncLinkDialogPurpose.OpenExisting, cancellationToken, beforeDialog).ConfigureAwait(false) as ProjectSyncLinkExistingSelection;
        // Repeats the actor check at this level so the returned selection carries the exact actor
        // and generation that were captured before the first await.
        if (selection is null || actorIdentity.CurrentActor != expectedActor || actorIdentity.ActorGeneration != expectedGeneration
            || string.IsNullOrWhiteSpace(selection.Title))
            return null;
        return new ProjectSyncOpenExistingSelection(expectedActor, expectedGeneration, selection.Home, selection.ProjectId, selection.Title);
    }

    /// <summary>
    /// Captures the actor and generation first. Every later await is followed by a comparison
    /// against these values, and any change discards the work by returning null.
    /// </summary>
    private async Task<ProjectSyncUnboundSelection?> ChooseCoreAsync(string defaultTitle, ProjectSyncLinkDialogPurpose purpose, CancellationToken cancellationToken, Action? beforeDialog = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var actor = _actorIdentity?.CurrentActor;
        var actorGeneration = _actorIdentity?.ActorGeneration;
        var problems = new List<string>();

        // Starts as true so that a missing session leaves cloud scopes enabled. A failed sign-in
        // maps to one problem code: for example, IdentityMismatch adds "identity_changed", and any
        // state without its own mapping adds "cloud_sign_in_required".
        var cloudSignedIn = true;
        if (_cloudSession is not null)
        {
            var signInState = await _cloudSession.EnsureAsync(cancellationToken).ConfigureAwait(false);
            if (signInState is not ProjectSyncCloudSignInState.SignedIn)
            {
                DiagnosticsLogger.Warn(nameof(ProjectSyncLinkInteraction), $"Cloud sign-in not completed: {signInState}");
                cloudSignedIn = false;
                problems.Add(signInState switch
                {
                    ProjectSyncCloudSignInState.IdentityMismatch => "identity_changed",
                    ProjectSyncCloudSignInState.PrimaryUnavailable => "primary_cloud_unavailable",
                    _ => "cloud_sign_in_required"
                });
            }
        }

        IReadOnlyList<ProjectSyncOrganizationMembership> memberships;
        // A membership failure must not stop the dialog. The memberships become empty and a
        // problem code records the cause. Cancellation is excluded from the filter, so it still
        // propagates to the caller.
        try { memberships = await _organizations.GetMembershipsAsync(cancellationToken).ConfigureAwait(false); }
        catch (ProjectSyncStudioSignInRequiredException)
        {
            DiagnosticsLogger.Warn(nameof(ProjectSyncLinkInteraction), "Studio sign-in is required for Project Sync organizations");
            memberships = [];
            problems.Add("studio_sign_in_required");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticsLogger.Warn(nameof(ProjectSyncLinkInteraction), "Auth memberships unavailable: " + ex.GetType().Name);
            memberships = [];
            problems.Add("organizations_unavailable");
        }
        // КРИТИЧНО: async boundaries permit logout/login while cloud reads or dialog owner selection
        // are suspended. Re-check before loading that actor's rows or reporting newly arrived memberships.
        if (_actorIdentity is { } identity && (identity.CurrentActor != actor || identity.ActorGeneration != actorGeneration))
            return null;
        // Homes come only from the memberships. The invalid-identity flag is raised by any active
        // membership that the policy rejects, except the one identifier excluded by the literal
        // comparison.
        var homes = ProjectSyncHomePolicy.GetHomes(memberships);
        // An advertised organization without an honest owner context is unselectable.
        // It must not be downgraded to personal by a client-side route default.
        var organizationIdentityInvalid = memberships.Any(membership =>
            membership.IsActive && !ProjectSyncHomePolicy.IsAvailableOrganization(membership)
            && !string.Equals(membership.OrganizationId, "00000000-0000-0000-0000-000000000001", StringComparison.OrdinalIgnoreCase));
        // Scope order is personal, then each non-personal home, then shared. This order matters
        // because projects are de-duplicated by first arrival.
        var scopes = new List<(string Scope, string? OrganizationId, string Label)>
        {
            ("personal", null, LocalizationManager.Instance.Get("ProjectSync_Link_HomePersonal"))
        };
        scopes.AddRange(homes.Where(home => !home.Home.IsPersonal).Select(home => ("organization", home.Home.OwnerId, home.OrganizationName)));
        scopes.Add(("shared", null, LocalizationManager.Instance.Get("ProjectSync_Link_HomeShared")));
        var projects = new Dictionary<Guid, ProjectSyncLinkProjectOption>();
        // Clearing the scopes skips every library call but keeps the homes, so a publish request
        // still lists its destinations.
        if (!cloudSignedIn || purpose == ProjectSyncLinkDialogPurpose.PublishNew)
            scopes.Clear(); // Team/personal cloud prerequisite failures cannot hide configured Studio orgs.
        // Each scope is listed separately, so one failing scope adds "<scope>_unavailable" (for
        // example "shared_unavailable") and the remaining scopes are still read. Several failing
        // organizations each add "organization_unavailable".
        foreach (var (scope, organizationId, label) in scopes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<ProjectSyncCloudLibraryItem> cloudProjects;
            try
            {
                cloudProjects = await _library.ListAsync(scope, organizationId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Не смешивать недоступное облако с пустым списком: оператор должен видеть, что выбор честно неполон.
                var error = ex is CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudProblemException problem
                    ? $" status={problem.Problem.Status} code={problem.Problem.Code}" : string.Empty;
                DiagnosticsLogger.Warn(nameof(ProjectSyncLinkInteraction), $"Cloud library {scope} unavailable: {ex.GetType().Name}{error}");
                problems.Add(scope + "_unavailable"); continue;
            }
            // Projects the user cannot edit are dropped. TryAdd keeps the first occurrence of a
            // ProjectId, so a project seen under both an organization and shared keeps the
            // organization label.
            foreach (var project in cloudProjects)
                if (project.CanEdit)
                    projects.TryAdd(
                        project.ProjectId,
                        new ProjectSyncLinkProjectOption(project.ProjectId, project.Title, project.Home, label, RoleLabel(project.Role), project.CanEdit, project.UpdatedAt));
        }
        // Projects are sorted newest first, then by ordinal title, then by id, which gives a
        // deterministic order when timestamps tie. The constructor copies every list, so later
        // changes to `problems` cannot alter the request.
        var request = new ProjectSyncLinkDialogRequest(
            defaultTitle,
            homes,
            projects.Values.OrderByDescending(project => project.UpdatedAt).ThenBy(project => project.Title, StringComparer.Ordinal).ThenBy(project => project.ProjectId).ToArray(),
            problems,
            organizationIdentityInvalid,
            purpose);
        // META: the dialog result is re-authorized against its exact immutable request after
        // async cancellation/owner rendering boundaries; returned text never supplies scope.
        // ОБЯЗАТЕЛЬНО: события окна диалога, сетевые чтения и подтверждение пользователя могли завершиться
        // после входа другого пользователя. Никакой ранее полученный выбор не должен быть привязан к новому актёру.
        beforeDialog?.Invoke();
        // The dialog receives the same request object that IsSelectionAllowed later checks
        // against.
        var selection = await _dialog.ShowAsync(request, cancellationToken).ConfigureAwait(false);
        // META: a slow modal can finish either because the initiating operation was cancelled or because
        // another user logged in underneath it.
        if (_actorIdentity is { } actorIdentity && (actorIdentity.CurrentActor != actor || actorIdentity.ActorGeneration != actorGeneration))
            return null;
        // A selection is returned only if it refers to a home or project present in this request.
        // A null result, meaning the user cancelled, passes through unchanged.
        return IsSelectionAllowed(request, selection) ? selection : null;
    }

    /// <summary>
    /// Maps the role to a localization key. Any role other than owner, admin or editor, for example
    /// "contributor", falls back to the viewer label.
    /// </summary>
    private static string RoleLabel(string role) => LocalizationManager.Instance.Get(role switch { "owner" => "ProjectSync_Role_Owner", "admin" => "ProjectSync_Role_Admin", "editor" => "ProjectSync_Role_Editor", _ => "ProjectSync_Role_Viewer" });

    /// <summary>
    /// Publish selections are accepted for the two publish purposes when their home equals one of
    /// the request homes. Existing-project selections are accepted for any purpose except
    /// PublishNew when both the id and the home match a listed project. Everything else is
    /// rejected.
    /// </summary>
    private static bool IsSelectionAllowed(ProjectSyncLinkDialogRequest request, ProjectSyncUnboundSelection? selection)
        => selection switch
        {
            null => true,
            ProjectSyncPublishSelection publish when request.Purpose is ProjectSyncLinkDialogPurpose.LinkOrPublish or ProjectSyncLinkDialogPurpose.PublishNew =>
                request.Homes.Any(home => home.Home == publish.Home),
            ProjectSyncLinkExistingSelection existing when request.Purpose is not ProjectSyncLinkDialogPurpose.PublishNew =>
                request.Projects.Any(project => project.ProjectId == existing.ProjectId && project.Home == existing.Home),
            _ => false
        };
}

/// <summary>
/// Reads only the authenticated primary Cloud Library.
/// </summary>
internal sealed class ProjectSyncCloudLibrary : IProjectSyncCloudLibrary
{
    /// <summary>
    /// Resolved on every ListAsync call, so the gateway current at that moment is used. A null
    /// gateway throws, and ChooseCoreAsync records that scope as unavailable.
    /// </summary>
    private readonly Func<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudGateway?> _gateway;
    /// <summary>
    /// Together with MaximumPages this caps one listing at 100 × 10 = 1000 items. Any further pages
    /// are not requested.
    /// </summary>
    private const int PageSize = 100;

    // Ten pages of PageSize items bound the listing for this dialog.
    private const int MaximumPages = 10;

    public ProjectSyncCloudLibrary(Func<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudGateway?> gateway)
    {
        _gateway = gateway;
    }

    /// <summary>
    /// Follows NextCursor from page to page and stops at a null cursor or after the tenth page. For
    /// example, 250 projects take three requests (100, 100, 50), and the third returns no cursor.
    /// </summary>
    public async Task<IReadOnlyList<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudLibraryItem>> ListAsync(
        string scope,
        string? organizationId,
        CancellationToken cancellationToken)
    {
        var cloud = _gateway() ?? throw new InvalidOperationException("Cloud Project Sync is not configured.");
        var items = new List<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudLibraryItem>();
        Guid? cursor = null;
        for (var page = 0; page < MaximumPages; page++)
        {
            var result = await cloud.ListProjectsAsync(scope, organizationId, cursor, PageSize, cancellationToken).ConfigureAwait(false);
            items.AddRange(result.Projects);
            if (result.NextCursor is null) break;
            cursor = result.NextCursor;
        }
        return items;
    }
}

/// <summary>
/// Immutable snapshot of what the dialog may offer. IsSelectionAllowed validates the returned
/// selection against these arrays.
/// </summary>
internal sealed record ProjectSyncLinkDialogRequest
{
    internal ProjectSyncLinkDialogRequest(string defaultTitle, IReadOnlyList<ProjectSyncHomeOption> homes, IReadOnlyList<ProjectSyncLinkProjectOption> projects, IReadOnlyList<string> problems, bool organizationIdentityInvalid, ProjectSyncLinkDialogPurpose purpose = ProjectSyncLinkDialogPurpose.LinkOrPublish)
    {
        // Rejects enum values outside the declared members before the purpose is used in the title
        // rule.
        if (!Enum.IsDefined(purpose)) throw new ArgumentOutOfRangeException(nameof(purpose));
        if (purpose is ProjectSyncLinkDialogPurpose.LinkOrPublish or ProjectSyncLinkDialogPurpose.PublishNew)
            ArgumentException.ThrowIfNullOrWhiteSpace(defaultTitle);
        ArgumentNullException.ThrowIfNull(homes);
        ArgumentNullException.ThrowIfNull(projects);
        ArgumentNullException.ThrowIfNull(problems);
        // An empty homes list is refused, so a publish selection always has at least one home it
        // can match.
        if (homes.Count == 0) throw new ArgumentException("At least the personal Project Sync Home must be available.", nameof(homes));
        DefaultTitle = defaultTitle;
        // ToArray copies the lists so that callers cannot mutate the request after construction.
        Homes = homes.ToArray();
        Projects = projects.ToArray();
        Problems = problems.ToArray();
        OrganizationIdentityInvalid = organizationIdentityInvalid;
        Purpose = purpose;
    }

    internal string DefaultTitle { get; }
    internal IReadOnlyList<ProjectSyncHomeOption> Homes { get; }
    internal IReadOnlyList<ProjectSyncLinkProjectOption> Projects { get; }
    internal IReadOnlyList<string> Problems { get; }
    internal bool OrganizationIdentityInvalid { get; }
    internal ProjectSyncLinkDialogPurpose Purpose { get; }
}

/// <summary>
/// Ensures the primary cloud session before Project Sync calls it.
/// Services receive only an abstract session.
/// </summary>
internal sealed class ProjectSyncCloudSession : IProjectSyncCloudSession
{
    private readonly Func<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudTokenProvider?> _tokens;

    public ProjectSyncCloudSession(Func<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudTokenProvider?> tokens)
    {
        _tokens = tokens;
    }

    /// <summary>
    /// Returns SignedIn at once when there is no token provider or an access token already exists.
    /// A provider that uses the primary login goes straight to interactive SignInAsync.
    /// </summary>
    public async Task<CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudSignInState> EnsureAsync(CancellationToken cancellationToken)
    {
        var tokenProvider = _tokens();
        if (tokenProvider is null || tokenProvider.AccessToken is not null)
            return CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudSignInState.SignedIn;
        // Non-primary tokens get one silent attempt before the interactive sign-in.
        if (!tokenProvider.UsesPrimaryLogin && await tokenProvider.TrySilentLoginAsync().ConfigureAwait(false))
            return CallaVia.Studio.Services.ProjectSync.Cloud.ProjectSyncCloudSignInState.SignedIn;
        // The provider's own result is returned as is, and ChooseCoreAsync maps every state other
        // than SignedIn to a problem code.
        return await tokenProvider.SignInAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Exercises scripted CloudSyncStatus projections.
/// ApplyEnvironmentPreview runs only in Debug builds.</summary>
public sealed class ProjectSyncScriptedPreviewHarness
{
    public const string PreviewStateEnvironmentVariable = "CALLAVIA_PROJECT_SYNC_PREVIEW_STATE";

    /// <summary>
    /// Incremented before each projection, so the first projection carries 1, the second 2, and so
    /// on. It is passed next to the fixed BindingEpoch.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// Negative epochs are rejected. Zero and positive values are stored unchanged.
    /// </summary>
    public ProjectSyncScriptedPreviewHarness(long bindingEpoch = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bindingEpoch);
        BindingEpoch = bindingEpoch;
    }

    public long BindingEpoch { get; }
    /// <summary>Every state exercised by the bounded design harness.</summary>
    public static IReadOnlyList<CloudSyncVisualState> States { get; } = Enum.GetValues<CloudSyncVisualState>();

    /// <summary>
    /// Builds one projection per call from fixed sample revisions. A conflict block is attached
    /// only for the Conflict state, and that block marks the web revision as head.
    /// </summary>
    public CloudSyncStatusProjection CreateProjection(CloudSyncVisualState state)
    {
        long bindingEpoch = ++_sequence;
        var head = CreateRevision("Общее облако", "Web Editor", "Преподаватель", "head-42", 3_145_728);
        var conflict = state == CloudSyncVisualState.Conflict
            ? new CloudSyncConflictProjection(
                "preview-conflict-1",
                head,
                CreateRevision("Studio", "Аудитория 214", "Оператор", "studio-41", 3_072_000, CloudSyncRevisionOrigin.ThisDevice),
                CreateRevision("Web Editor", "Браузер", "Преподаватель", "web-43", 3_211_264, CloudSyncRevisionOrigin.OtherCopy, isHead: true))
            : null;
        // Unlinked and Detached receive no head revision. The revert affordance is shown for
        // RemoteAvailable, Syncing and Conflict.
        return new CloudSyncStatusProjection(
            state,
            BindingEpoch,
            bindingEpoch,
            CreateCapabilities(state),
            state is CloudSyncVisualState.Unlinked or CloudSyncVisualState.Detached ? null : head,
            conflict,
            null,
            showRevertAffordance: state is CloudSyncVisualState.RemoteAvailable or CloudSyncVisualState.Syncing or CloudSyncVisualState.Conflict);
    }

    /// <summary>Applies one revision-bearing visual snapshot through the owner-checked ViewModel seam.</summary>
    public void Apply(CloudSyncStatusViewModel viewModel, CloudSyncVisualState state)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        viewModel.ApplyProjection(CreateProjection(state));
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are removed from builds that do
    /// not define DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void ApplyEnvironmentPreview(CloudSyncStatusViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // The variable is parsed case-insensitively. A missing or unrecognised value leaves the
        // view model untouched, and a fresh harness starts its epoch at 1.
        if (!Enum.TryParse<CloudSyncVisualState>(CallaVia.Studio.Core.DevelopmentEnvironment.GetVariable(PreviewStateEnvironmentVariable), true, out var state))
            return;
        var harness = new ProjectSyncScriptedPreviewHarness();
        harness.Apply(viewModel, state);
    }

    private static CloudSyncRevisionViewModel CreateRevision(
        string source, string device, string actor, string revision, long sizeBytes,
        CloudSyncRevisionOrigin origin = CloudSyncRevisionOrigin.Cloud, bool isHead = false) =>
        new(source, device, actor, new DateTimeOffset(2026, 8, 18, 12, 30, 0, TimeSpan.Zero), sizeBytes, revision, origin: origin, isHead: isHead);

    /// <summary>
    /// Six flags per state. Checking and Syncing share None, and any state not listed here receives
    /// the default combination on the last arm.
    /// </summary>
    private static CloudSyncCapabilities CreateCapabilities(CloudSyncVisualState state) => state switch
    {
        CloudSyncVisualState.Unlinked => new(false, false, true, false, false, false),
        CloudSyncVisualState.RemoteAvailable => new(true, true, false, true, false, false),
        CloudSyncVisualState.Conflict => new(false, false, false, true, false, true),
        CloudSyncVisualState.Detached => new(false, false, true, false, true, false),
        CloudSyncVisualState.Checking or CloudSyncVisualState.Syncing => CloudSyncCapabilities.None,
        _ => new(true, false, false, true, false, false)
    };
}
