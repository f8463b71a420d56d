/*
 * Builds a read-only JSON snapshot of the host's current project for the `project_get_state` tool.
 * Building the snapshot happens inside one delegate that the bridge runs on the UI thread. That
 * delegate copies the title, current index and one entry per scene into private record structs.
 * Serialization to compact camelCase JSON happens after control returns from that dispatch.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>
/// Read-only tools exposing a snapshot of the live <see cref="CallaVia.Studio.Domain.Project.Project"/>.
/// </summary>
[McpServerToolType]
public sealed class ProjectStateTools
{
    /// <summary>
    /// Compact camelCase output, so a property such as `CurrentIndex` is written as "currentIndex"
    /// with no whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IMcpHostBridge _bridge;

    public ProjectStateTools(IMcpHostBridge bridge)
    {
        _bridge = bridge;
    }

    [McpServerTool(Name = "project_get_state")]
    [Description("Returns a snapshot of the current CallaVia project: title, slide list with ids/titles, and current slide index.")]
    public async Task<string> GetState(CancellationToken ct)
    {
        // Every read of `_bridge.Project` and its scenes happens inside the dispatched delegate,
        // so the values are gathered in a single UI-thread call rather than piecemeal from the
        // calling thread.
        var snapshot = await _bridge
            .InvokeOnUiThreadAsync(
                () =>
                {
                    var project = _bridge.Project;
                    // The list is presized to the scene count, which also fills `SlideCount`.
                    var slides = new List<SlideSnapshot>(project.Scenes.Count);
                    for (int i = 0; i < project.Scenes.Count; i++)
                    {
                        var scene = project.Scenes[i];
                        // `Index` is the scene's position in `Scenes`, so the third scene gets
                        // Index 2, which is comparable to `CurrentIndex`.
                        slides.Add(new SlideSnapshot(
                            Index: i,
                            Id: scene.Metadata.Id.ToString(),
                            Title: scene.Metadata.Title,
                            ElementCount: scene.Elements.Count));
                    }

                    return new ProjectSnapshot(
                        Title: project.Title,
                        CurrentIndex: project.CurrentSceneIndex,
                        SlideCount: project.Scenes.Count,
                        Slides: slides);
                },
                ct)
            .ConfigureAwait(false);

        // Serialization runs after the await, outside the UI-thread call.
        return JsonSerializer.Serialize(snapshot, s_jsonOptions);
    }

    private readonly record struct ProjectSnapshot(
        string Title,
        int CurrentIndex,
        int SlideCount,
        IReadOnlyList<SlideSnapshot> Slides);

    private readonly record struct SlideSnapshot(int Index, string Id, string Title, int ElementCount);
}
