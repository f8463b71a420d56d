namespace CallaVia.Studio.Mcp;

/// <summary>
/// Parameters for an MCP headless video export: where to write the Mp4, the output
/// dimensions, the frame rate the simulated timeline is sampled at, and whether scene
/// transitions are included.
/// </summary>
/// <param name="IncludeTransitions">
/// When <c>true</c> (the default) the export simulates the whole storyboard through
/// the runtime project executor so a scene's entry/exit animations overlap in real
/// time with the neighbouring-scene fade/dissolve -- the ground truth an
/// approximation can't reproduce. Pass <c>false</c> to render only each scene's
/// [0, Duration) concat, with no transitions; useful for bisecting a transition bug
/// by comparing the two.
/// </param>
public sealed record McpMotionVideoRequest(
    string OutputPath,
    int Width,
    int Height,
    int Fps,
    bool IncludeTransitions = true);
