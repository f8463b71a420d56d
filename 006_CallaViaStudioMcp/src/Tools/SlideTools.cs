/*
 * Exposes slide-deck edits as MCP tools: adding, removing, moving and retitling slides, and
 * switching the active one. Every tool takes the shared mutation semaphore, runs its work through
 * the bridge's UI-thread dispatcher, and releases the semaphore in finally. Inside the dispatcher
 * each tool reads _bridge.Project and makes its edit through UndoableOps. Slides are addressed by
 * zero-based index or by Guid id string, and the private helpers compare ids case-insensitively.
 * Failures surface as McpException with a message naming the bad id, the bad index or the failed
 * operation.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// MCP tools for editing the deck itself (slides / scenes scope): add a
/// slide, remove a slide, move a slide, change a slide title, switch the
/// active slide.
///
/// <para>Each mutation here is recorded as a SINGLE undo command.</para>
///
/// <para>Slide additions accept an optional title; the new slide is
/// inserted at the requested index (or appended at the end when
/// omitted).</para>
///
/// <para>Mutations serialize with a shared semaphore so parallel agents
/// don't corrupt insertion indices by racing on Project.Scenes.</para>
/// </summary>
[McpServerToolType]
public sealed class SlideTools
{
    private readonly IMcpHostBridge _bridge;
    /// <summary>
    /// All five tools hold this for the whole UI-thread call, so one agent's index resolution and
    /// edit run as a unit before another agent reads Project.Scenes.
    /// </summary>
    private readonly SemaphoreSlim _mutationLock;

    /// <summary>
    /// Both dependencies are supplied by the caller and stored as-is; the semaphore is neither
    /// created nor disposed here.
    /// </summary>
    public SlideTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock)
    {
        _bridge = bridge;
        _mutationLock = mutationLock;
    }

    [McpServerTool(Name = "slide_add")]
    [Description("Adds an empty slide without template styling or validation. Returns the slide id. Use generate_from_spec for template decks, or populate elements explicitly and inspect a preview. Recorded as one undo command.")]
    public async Task<string> Add(
        [Description("Optional title for the new slide. If omitted, slide is created untitled.")] string? title = null,
        [Description("Insert position (zero-based). If omitted, slide is appended to the end.")] int? insertIndex = null,
        CancellationToken ct = default)
    {
        // The wait sits outside try so that a cancelled wait, which throws without acquiring the
        // semaphore, never reaches the finally that releases it.
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                // A null title becomes an empty string, so the new scene never has a null Title.
                var scene = new Scene(new SceneMetadata { Title = title ?? string.Empty });
                // insertIndex is forwarded unchanged, null included; AddSlide decides what a null
                // or out-of-range position does.
                _bridge.UndoableOps.AddSlide(scene, insertIndex, ct);
                // The id is read after AddSlide and returned as a standard hyphenated Guid string,
                // which the other tools accept as slideId.
                return scene.Metadata.Id.ToString();
            }, ct).ConfigureAwait(false);
        }
        finally { _mutationLock.Release(); }
    }

    [McpServerTool(Name = "slide_remove")]
    [Description("Removes the slide at the given id or zero-based index as one undo command. Returns the count of remaining slides.")]
    public async Task<string> Remove(
        [Description("Slide id (Guid string) — preferred.")] string? slideId = null,
        [Description("Zero-based slide index — alternative to slideId.")] int? index = null,
        CancellationToken ct = default)
    {
        // This is checked before taking the lock, so a request that names no slide fails at once
        // without queueing.
        if (slideId is null && index is null)
            throw new McpException("Either slideId or index is required.");
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var project = _bridge.Project;
                // When both slideId and index are given, the index wins because ResolveSlideIndex
                // checks it first; -1 covers both a missing id and an out-of-range index.
                int actualIdx = ResolveSlideIndex(project, slideId, index);
                if (actualIdx < 0)
                    throw new McpException(slideId is not null
                        ? $"Slide id '{slideId}' not found."
                        : $"Slide index {index} out of range (0..{project.Scenes.Count - 1}).");
                // RemoveSlide signals failure by returning false, which becomes an error. The
                // count is read afterwards, so removing one of 5 slides returns remaining=4.
                if (!_bridge.UndoableOps.RemoveSlide(actualIdx, ct))
                    throw new McpException($"RemoveSlide({actualIdx}) failed.");
                return $"removed; remaining={project.Scenes.Count}";
            }, ct).ConfigureAwait(false);
        }
        finally { _mutationLock.Release(); }
    }

    [McpServerTool(Name = "slide_move")]
    [Description("Moves a slide from one position to another as one undo command. Both indices zero-based.")]
    public async Task<string> Move(
        [Description("Source slide index (zero-based) OR slide id.")] int? from = null,
        [Description("Destination slide index (zero-based).")] int? to = null,
        [Description("Alternative source: slide id (Guid).")] string? slideId = null,
        CancellationToken ct = default)
    {
        // to is mandatory. The source may be an index or an id, and a given from takes precedence
        // over slideId.
        if ((from is null && slideId is null) || to is null)
            throw new McpException("Required: (from OR slideId) and to.");
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var project = _bridge.Project;
                // A supplied from is used as-is, without the bounds check ResolveSlideIndex
                // applies; only an id lookup can yield -1 here.
                int src = from ?? ResolveSlideIndex(project, slideId, null);
                if (src < 0)
                    throw new McpException($"Source slide not found (slideId='{slideId}', from={from}).");
                // The null-forgiving operator holds because the guard above rejects a null to.
                int dst = to!.Value;
                if (!_bridge.UndoableOps.MoveSlide(src, dst, ct))
                    throw new McpException($"MoveSlide({src} → {dst}) failed.");
                // The reported destination is clamped to the current slide range. For example,
                // with 4 slides a move from 1 to 10 is reported as "moved 1 → 3".
                int clamped = Math.Clamp(dst, 0, project.Scenes.Count - 1);
                return $"moved {src} → {clamped}";
            }, ct).ConfigureAwait(false);
        }
        finally { _mutationLock.Release(); }
    }

    [McpServerTool(Name = "slide_set_title")]
    [Description("Sets the title of a slide as one undo command. Slide title shows in the slides panel and project state output.")]
    public async Task<string> SetTitle(
        [Description("New title text. Empty string clears the title.")] string title,
        [Description("Target slide id (Guid). If omitted, uses the currently active slide.")] string? slideId = null,
        CancellationToken ct = default)
    {
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var project = _bridge.Project;
                Scene target;
                // An explicit id takes priority. Otherwise the active slide is titled, and a
                // project with no current scene is an error.
                if (slideId is not null)
                {
                    target = FindSlideById(project, slideId)
                        ?? throw new McpException($"Slide id '{slideId}' not found.");
                }
                else
                {
                    target = project.CurrentScene
                        ?? throw new McpException("No active slide to title.");
                }
                // Nullable annotations are not enforced at runtime, so a null title from the
                // caller is still mapped to an empty string, the same value that clears the title.
                _bridge.UndoableOps.SetSlideTitle(target, title ?? string.Empty, ct);
                return $"title set on slide {target.Metadata.Id}";
            }, ct).ConfigureAwait(false);
        }
        finally { _mutationLock.Release(); }
    }

    /// <summary>
    /// Turns an index or an id into a position in Project.Scenes, or -1. An index is only
    /// bounds-checked and takes priority over slideId. Otherwise a linear scan compares each
    /// scene's default Guid string ignoring case, so an upper-case id matches but a braced form
    /// does not.
    /// </summary>
    private static int ResolveSlideIndex(Project project, string? slideId, int? index)
    {
        if (index is not null)
        {
            if (index.Value < 0 || index.Value >= project.Scenes.Count) return -1;
            return index.Value;
        }
        if (slideId is null) return -1;
        for (int i = 0; i < project.Scenes.Count; i++)
            if (string.Equals(project.Scenes[i].Metadata.Id.ToString(), slideId, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// Uses the same case-insensitive id comparison as ResolveSlideIndex, but returns the Scene
    /// itself, or null when no scene matches.
    /// </summary>
    private static Scene? FindSlideById(Project project, string slideId)
    {
        foreach (var s in project.Scenes)
            if (string.Equals(s.Metadata.Id.ToString(), slideId, StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }

    [McpServerTool(Name = "slide_set_current")]
    [Description("Switches the currently active slide. Pass slide id (from slide.add or project.get_state) or zero-based index.")]
    public async Task<string> SetCurrent(
        [Description("Slide id (Guid string) — preferred.")] string? slideId = null,
        [Description("Zero-based slide index — alternative to slideId.")] int? index = null,
        CancellationToken ct = default)
    {
        if (slideId is null && index is null)
            throw new McpException("Either slideId or index is required.");
        // A bridge without playback support is rejected before the lock is awaited, so such a
        // request never queues behind other mutations.
        if (_bridge is not IMcpPlaybackHostBridge playback)
            throw new McpException("Native slide navigation is unavailable in this host.");
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // InvokeOnUiThreadAsync yields the navigation task created on the UI thread. The outer
            // await obtains that task and the inner await waits for navigation to finish, with the
            // mutation lock still held.
            McpPlaybackResult result = await (await _bridge.InvokeOnUiThreadAsync(() =>
            {
                Project project = _bridge.Project;
                int actualIdx;
                // As in the other tools, an index takes precedence over slideId; the id search
                // inlines the same case-insensitive scan as ResolveSlideIndex.
                if (index is not null)
                    actualIdx = index.Value;
                else
                {
                    actualIdx = -1;
                    for (int i = 0; i < project.Scenes.Count; i++)
                        if (string.Equals(project.Scenes[i].Metadata.Id.ToString(), slideId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            actualIdx = i;
                            break;
                        }
                    if (actualIdx < 0)
                        throw new McpException($"Slide id '{slideId}' not found.");
                }
                // Only an index can fail here, since a found id is always in range. For example,
                // index 5 with 5 slides is rejected as out of range (0..4).
                if (actualIdx < 0 || actualIdx >= project.Scenes.Count)
                    throw new McpException($"Index {actualIdx} out of range (0..{project.Scenes.Count - 1}).");
                // The request carries the document token and revision from the motion context, and
                // names the target scene by its id rather than its index.
                McpMotionContext ctx = _bridge.GetMotionContext();
                return playback.NavigatePlaybackAsync(new McpPlaybackNavigationRequest(
                    ctx.DocumentToken, ctx.Revision, project.Scenes[actualIdx].Metadata.Id,
                    "silent", null, null), ct);
            }, ct).ConfigureAwait(false)).ConfigureAwait(false);
            // A rejected navigation reports only the first finding's code and message, or a
            // generic message when there are no findings.
            if (!result.Applied)
                throw new McpException(result.Findings.Count > 0
                    ? $"{result.Findings[0].Code}: {result.Findings[0].Message}" : "Slide navigation rejected.");
            // The reported index comes from the playback result state, not from the requested
            // index.
            return $"current={result.State.SlideIndex}";
        }
        finally { _mutationLock.Release(); }
    }
}
