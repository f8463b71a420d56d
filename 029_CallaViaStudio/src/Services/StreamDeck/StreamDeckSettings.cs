/*
 * Holds the persisted Stream Deck preferences; the string and numeric setters coerce incoming
 * values into allowed sets or ranges. It also remembers which member of each two-tool pair key
 * (navigation, eraser) was last used, and decides what a pair key press selects. The Profile
 * property replaces a missing or outdated built-in profile with a fresh factory default and keeps
 * the replaced one in PreviousProfile.
 */
using System;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.StreamDeck;

public sealed class StreamDeckSettings
{
    /// <summary>
    /// Field initializers are the values used when the JSON omits a property.
    /// </summary>
    private bool _enabled = true;
    private int _brightness = 65;
    private string? _preferredSerialNumber;
    private string _selectedNavigationTool = "Interact";
    private string _selectedEraserTool = "VectorEraser";
    private string _selectedShapeTool = "Rectangle";
    /// <summary>
    /// Volatile so the Profile getter sees the latest reference written by another thread. The
    /// getter copies it to a local before checking it.
    /// </summary>
    private volatile StreamDeckProfile? _profile;
    private StreamDeckProfile? _previousProfile;

    [JsonPropertyName("selectedShapeTool")]
    public string SelectedShapeTool
    {
        get => _selectedShapeTool;
        // Any value other than the four shape tools, including null, falls back to Rectangle.
        set => _selectedShapeTool = IsShapeTool(value) ? value : "Rectangle";
    }

    [JsonPropertyName("rectangleHasFill")]
    public bool? RectangleHasFill { get; set; }

    [JsonPropertyName("circleHasFill")]
    public bool? CircleHasFill { get; set; }

    internal static bool IsShapeTool(string? tool) => tool is "Rectangle" or "Circle" or "Line" or "Arrow";

    /// <summary>
    /// Prefers the active tool when it is a shape, then the remembered shape, then Rectangle. For
    /// example, current tool Pen with remembered Circle gives Circle.
    /// </summary>
    internal static string ResolveShapeTool(StudioControlSnapshot snapshot)
        => IsShapeTool(snapshot.CurrentTool)
            ? snapshot.CurrentTool!
            : IsShapeTool(snapshot.SelectedShapeTool)
                ? snapshot.SelectedShapeTool!
                : "Rectangle";

    [JsonPropertyName("enabled")]
    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    [JsonPropertyName("brightness")]
    public int Brightness
    {
        get => _brightness;
        // Clamped to 0–100, so 150 is stored as 100 and -5 as 0.
        set => _brightness = Math.Clamp(value, 0, 100);
    }

    [JsonPropertyName("preferredSerialNumber")]
    public string? PreferredSerialNumber
    {
        get => _preferredSerialNumber;
        // Blank or whitespace becomes null; any other value is stored trimmed.
        set => _preferredSerialNumber = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    [JsonPropertyName("selectedNavigationTool")]
    public string SelectedNavigationTool
    {
        get => _selectedNavigationTool;
        // Only Selection is kept; every other value, including null, becomes Interact.
        set => _selectedNavigationTool = value == "Selection" ? "Selection" : "Interact";
    }

    [JsonPropertyName("selectedEraserTool")]
    public string SelectedEraserTool
    {
        get => _selectedEraserTool;
        // Only Eraser is kept; every other value, including null, becomes VectorEraser.
        set => _selectedEraserTool = value == "Eraser" ? "Eraser" : "VectorEraser";
    }

    /// <summary>
    /// Pair arguments show the remembered member of the pair. Other arguments are returned as they
    /// are, null included.
    /// </summary>
    internal string ResolveDisplayedTool(string? configuredArgument)
        => configuredArgument switch
        {
            "NavigationPair" => SelectedNavigationTool,
            "EraserPair" => SelectedEraserTool,
            _ => configuredArgument!
        };

    /// <summary>
    /// Pressing a pair key whose remembered tool is already active switches to the other member.
    /// For example, NavigationPair with Interact both remembered and current gives Selection. A
    /// non-pair tool is returned even when it is already active.
    /// </summary>
    internal string ResolveCommandTool(string? configuredArgument, string? currentTool)
    {
        string target = ResolveDisplayedTool(configuredArgument);
        if (!string.Equals(target, currentTool, StringComparison.Ordinal)) return target;
        return configuredArgument switch
        {
            "NavigationPair" => target == "Interact" ? "Selection" : "Interact",
            "EraserPair" => target == "VectorEraser" ? "Eraser" : "VectorEraser",
            _ => target
        };
    }

    /// <summary>
    /// Returns true only when the executed tool belongs to the pair named by the argument and
    /// differs from the remembered one, that is, when a setting actually changed.
    /// </summary>
    internal bool RememberExecutedTool(string? configuredArgument, string executedTool)
    {
        if (configuredArgument == "NavigationPair"
            && (executedTool is "Interact" or "Selection")
            && SelectedNavigationTool != executedTool)
        {
            SelectedNavigationTool = executedTool;
            return true;
        }

        if (configuredArgument == "EraserPair"
            && (executedTool is "Eraser" or "VectorEraser")
            && SelectedEraserTool != executedTool)
        {
            SelectedEraserTool = executedTool;
            return true;
        }

        return false;
    }

    [JsonPropertyName("profile")]
    public StreamDeckProfile Profile
    {
        // A missing profile, or one with an outdated built-in id, is replaced by a new default on
        // first read, and the old one is cloned into PreviousProfile. This path skips the
        // normalization chain that the setter runs.
        get
        {
            StreamDeckProfile? profile = _profile;
            if (profile is null || IsOutdatedBuiltInProfile(profile.ProfileId))
            {
                if (profile is not null)
                    _previousProfile = profile.Clone();
                profile = StreamDeckProfileFactory.CreateCallaViaDefault();
                _profile = profile;
            }

            return profile;
        }
        set
        {
            StreamDeckProfile assigned;
            // Same replacement rule as the getter, and null also becomes the default. Whatever is
            // assigned then goes through the migration and normalization steps in the same order
            // as StreamDeckProfileStore.LoadAsync.
            if (value is not null && IsOutdatedBuiltInProfile(value.ProfileId))
            {
                _previousProfile = value.Clone();
                assigned = StreamDeckProfileFactory.CreateCallaViaDefault();
            }
            else
            {
                assigned = value ?? StreamDeckProfileFactory.CreateCallaViaDefault();
            }

            assigned.MigrateRetiredTeleprompterAction();
            assigned.EnsureProjectionTeleprompterToggle();
            assigned.EnsureAndroidTvPowerActions();
            assigned.MoveBackButtonsFirst();
            assigned.NormalizeAdjustmentPairs();
            _profile = assigned;
        }
    }

    [JsonPropertyName("previousProfile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StreamDeckProfile? PreviousProfile
    {
        get => _previousProfile;
        // Only fills an empty slot, so a profile already captured by the Profile getter or setter
        // is kept. When null, the property is left out of written JSON.
        set => _previousProfile ??= value;
    }

    /// <summary>
    /// Matches the built-in ids "callavia.default.v2" through "callavia.default.v20"; any other id,
    /// null included, is kept.
    /// </summary>
    private static bool IsOutdatedBuiltInProfile(string? profileId)
        => profileId is "callavia.default.v2"
            or "callavia.default.v3"
            or "callavia.default.v4"
            or "callavia.default.v5"
            or "callavia.default.v6"
            or "callavia.default.v7"
            or "callavia.default.v8"
            or "callavia.default.v9"
            or "callavia.default.v10"
            or "callavia.default.v20"
            or "callavia.default.v11"
            or "callavia.default.v12"
            or "callavia.default.v13"
            or "callavia.default.v14"
            or "callavia.default.v15"
            or "callavia.default.v16"
            or "callavia.default.v17"
            or "callavia.default.v18"
            or "callavia.default.v19";
}
