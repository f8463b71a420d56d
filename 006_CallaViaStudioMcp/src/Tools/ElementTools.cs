/*
 * Exposes MCP tools that add a text element to a slide and delete an element from a slide. Each
 * tool validates its required argument, takes the shared mutation lock, and then runs the lookup
 * and the edit inside a single callback on the UI thread. The edit goes through the bridge's
 * UndoableOps rather than changing the scene directly. The lock is released in a finally block,
 * whether the UI call succeeds or throws.
 */
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class ElementTools
{
    private readonly IMcpHostBridge _bridge;
    /// <summary>
    /// This lock is injected rather than created here, so mutations are serialized against other
    /// tools only when they receive the same SemaphoreSlim instance.
    /// </summary>
    private readonly SemaphoreSlim _mutationLock;

    public ElementTools(IMcpHostBridge bridge, SemaphoreSlim mutationLock)
    {
        _bridge = bridge;
        _mutationLock = mutationLock;
    }

    [McpServerTool(Name = "element_add_text")]
    [Description("Adds a text element to a slide. Returns the new element id.")]
    public async Task<string> AddText(
        [Description("Text content to display.")] string text,
        [Description("X coordinate (top-left, slide-space px). Default 100.")] double x = 100,
        [Description("Y coordinate (top-left, slide-space px). Default 100.")] double y = 100,
        [Description("Element width in px. Default 800.")] double width = 800,
        [Description("Element height in px. Default 200.")] double height = 200,
        [Description("Font size in px. Default 48.")] float fontSize = 48,
        [Description("Font family. Default 'Arial'.")] string fontFamily = "Arial",
        [Description("Target slide id (Guid). If omitted, adds to the currently active slide.")] string? slideId = null,
        CancellationToken ct = default)
    {
        // Empty text is rejected before waiting on the lock, so an invalid request never queues
        // behind other mutations.
        if (string.IsNullOrEmpty(text)) throw new McpException("Text content is required.");
        // If ct is cancelled during this wait, WaitAsync throws before the try block is entered,
        // so the finally block never releases a slot that was not acquired.
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The lock stays held across the whole UI-thread call, so the scene lookup and the
            // AddElement call cannot interleave with another locked mutation.
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var project = _bridge.Project;
                Scene? scene;
                if (slideId is null)
                {
                    // With no slideId the current scene is used, and a project with no current
                    // scene is an error rather than a fallback to the first scene.
                    scene = project.CurrentScene ?? throw new McpException("No active slide; create one first via slide.add.");
                }
                else
                {
                    scene = null;
                    foreach (var candidateScene in project.Scenes)
                    {
                        // Guid.ToString() gives the hyphenated form without braces, so a slideId
                        // such as "{…}" never matches; the comparison ignores case only.
                        if (!string.Equals(candidateScene.Metadata.Id.ToString(), slideId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        scene = candidateScene;
                        break;
                    }
                    if (scene is null)
                    {
                        throw new McpException($"Slide id '{slideId}' not found.");
                    }
                }

                // The font size is clamped to at least 1, so 0 or -5 becomes 1. Position, width
                // and height are not clamped.
                var properties = new TextProperties
                {
                    Text = text,
                    FontFamily = fontFamily,
                    FontSize = Math.Max(1f, fontSize)
                };
                var rect = new Domain.Rect2D(x, y, width, height);
                // Each call mints a new Guid string as the element id, so repeating the same
                // request adds a second element rather than reusing one.
                var newElement = new SceneElement(
                    Guid.NewGuid().ToString(),
                    ElementType.Text,
                    rect,
                    properties);

                // Adding through UndoableOps lets the add be undone like a user edit.
                _bridge.UndoableOps.AddElement(scene, newElement);
                return newElement.Id;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationLock.Release();
        }
    }

    [McpServerTool(Name = "element_delete")]
    [Description("Deletes an element from a slide. Routes through the undoable bridge — Ctrl+Z restores. Element id from project.get_state or whichever tool returned the id at creation.")]
    public async Task<string> Delete(
        [Description("Element id to remove.")] string elementId,
        [Description("Target slide id (Guid). If omitted, the element is found by scanning all slides; explicit slideId is faster on large projects.")] string? slideId = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(elementId)) throw new McpException("elementId is required.");
        await _mutationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await _bridge.InvokeOnUiThreadAsync(() =>
            {
                var project = _bridge.Project;
                Scene? scene = null;
                SceneElement? element = null;

                // With a slideId, the search stops at the first matching slide even when the
                // element is not in it. A missing slide throws here, while a missing element falls
                // through to the error below that names the slide.
                if (slideId is not null)
                {
                    foreach (var s in project.Scenes)
                    {
                        if (!string.Equals(s.Metadata.Id.ToString(), slideId, StringComparison.OrdinalIgnoreCase)) continue;
                        scene = s;
                        foreach (var e in s.Elements)
                        {
                            // Element ids are compared with ordinal, case-sensitive matching,
                            // unlike slide ids, which ignore case.
                            if (!string.Equals(e.Id, elementId, StringComparison.Ordinal)) continue;
                            element = e;
                            break;
                        }
                        break;
                    }
                    if (scene is null) throw new McpException($"Slide id '{slideId}' not found.");
                }
                else
                {
                    // Without a slideId, slides are searched in project order and the first slide
                    // containing the id wins.
                    foreach (var s in project.Scenes)
                    {
                        foreach (var e in s.Elements)
                        {
                            if (!string.Equals(e.Id, elementId, StringComparison.Ordinal)) continue;
                            scene = s;
                            element = e;
                            break;
                        }
                        if (element is not null) break;
                    }
                }

                if (element is null)
                {
                    throw new McpException($"Element id '{elementId}' not found in {(slideId is null ? "any slide" : "slide '" + slideId + "'")}.");
                }
                // scene is non-null here because, in both branches, it is set whenever element is
                // set.
                _bridge.UndoableOps.RemoveElement(scene!, element);
                return $"removed element {elementId} from slide {scene!.Metadata.Id}";
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationLock.Release();
        }
    }
}
