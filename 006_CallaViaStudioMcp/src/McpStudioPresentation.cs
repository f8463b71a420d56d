/*
 * Immutable snapshots of studio settings and of one output's state, including whether that output
 * currently blocks mutation.
 */
namespace CallaVia.Studio.Mcp;

public sealed record McpStudioConfigurationObservation(
    string UiLanguage,
    bool DarkTheme,
    bool McpEnabledPreference,
    int RecordingWidth,
    int RecordingHeight,
    int RecordingFrameRate);

public sealed record McpStudioOutputObservation(
    string Kind,
    string State,
    long TransitionVersion,
    bool BlocksMutation);
