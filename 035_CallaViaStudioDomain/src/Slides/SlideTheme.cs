/*
 * Holds one theme's palettes, layouts, anti-patterns, entry animation timing and tags as immutable
 * properties. Only the first constructor assigns them; every other constructor reorders its
 * arguments into that constructor's order and forwards them. The overloads stay distinct because
 * their string-array, string and int parameters sit at different positions, so the compiler picks
 * one by argument types. Name and Intent only read LocalizationKey and Description.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Slides;

/// <summary>
/// A registered slide theme: locked palettes, layout presets, authoring anti-patterns and entry
/// animation defaults. The registry files were written against several constructor spellings;
/// each is kept as an overload that maps onto the same properties in the same positional order
/// (id, name, description, palettes, layouts, anti-patterns, entry preset, stagger, duration, tags).
/// </summary>
public sealed record SlideTheme
{
    public string Id { get; init; }
    public string LocalizationKey { get; init; }
    public string Description { get; init; }
    public ImmutableArray<Palette> LockedPalettes { get; init; }
    public ImmutableArray<LayoutPreset> Layouts { get; init; }
    public ImmutableArray<string> Antipatterns { get; init; }
    public string EntryPresetId { get; init; }
    public int EntryStaggerMs { get; init; }
    public int EntryDurationMs { get; init; }
    public ImmutableArray<string> Tags { get; init; }
    /// <summary>
    /// These are aliases, not separate state: a with-expression that sets LocalizationKey changes
    /// Name too.
    /// </summary>
    public string Name => LocalizationKey;
    public string Intent => Description;

    /// <summary>
    /// Parameter names are PascalCase and differ between overloads. Callers that pass named
    /// arguments bind by these names, so renaming a parameter can break such a call.
    /// </summary>
    public SlideTheme(
        string Id,
        string Name,
        string IntendedFor,
        ImmutableArray<Palette> Palettes,
        ImmutableArray<LayoutPreset> Layouts,
        ImmutableArray<string> AntiPatterns,
        string EntranceAnimation,
        int AnimationIntervalMs,
        int AnimationDurationMs,
        ImmutableArray<string> Tags)
    {
        this.Id = Id;
        LocalizationKey = Name;
        Description = IntendedFor;
        LockedPalettes = Palettes;
        this.Layouts = Layouts;
        Antipatterns = AntiPatterns;
        EntryPresetId = EntranceAnimation;
        EntryStaggerMs = AnimationIntervalMs;
        EntryDurationMs = AnimationDurationMs;
        this.Tags = Tags;
    }

    /// <summary>
    /// ForbiddenTokens becomes Antipatterns and WidthHints becomes Tags. The zoom prompt and the
    /// two frame counts fill the entry preset, stagger and duration slots.
    /// </summary>
    public SlideTheme(
        string id, string name, string heuristics, ImmutableArray<Palette> palettes, ImmutableArray<LayoutPreset> layouts,
        ImmutableArray<string> ForbiddenTokens, ImmutableArray<string> WidthHints,
        string DefaultZoomInPrompt, int DefaultZoomInFrames, int DefaultZoomOutFrames)
        : this(id, name, heuristics, palettes, layouts, ForbiddenTokens, DefaultZoomInPrompt, DefaultZoomInFrames, DefaultZoomOutFrames, WidthHints)
    {
    }

    /// <summary>
    /// The two trailing arrays swap roles: doNotFor goes to Antipatterns and fitFor goes to Tags.
    /// </summary>
    public SlideTheme(
        string name, string displayName, string description, ImmutableArray<Palette> palettes, ImmutableArray<LayoutPreset> layouts,
        string recommendedTransition, int recommendedTransitionFrames, int recommendedSceneFrames,
        ImmutableArray<string> fitFor, ImmutableArray<string> doNotFor)
        : this(name, displayName, description, palettes, layouts, doNotFor, recommendedTransition, recommendedTransitionFrames, recommendedSceneFrames, fitFor)
    {
    }

    /// <summary>
    /// The leading array becomes Tags, and the two ints land in EntryStaggerMs and EntryDurationMs,
    /// in that order.
    /// </summary>
    public SlideTheme(
        ImmutableArray<string> aestheticKeywords,
        string id, string name, string emotionalTone, ImmutableArray<Palette> palettes, ImmutableArray<LayoutPreset> layouts,
        ImmutableArray<string> antiPatterns, string defaultEnterAnimation, int defaultEnterDurationMs, int defaultSnippetFps)
        : this(id, name, emotionalTone, palettes, layouts, antiPatterns, defaultEnterAnimation, defaultEnterDurationMs, defaultSnippetFps, aestheticKeywords)
    {
    }

    /// <summary>
    /// Tags and Negative come first here. Negative becomes Antipatterns and HoldAnimationMs becomes
    /// EntryDurationMs.
    /// </summary>
    public SlideTheme(
        ImmutableArray<string> Tags, ImmutableArray<string> Negative,
        string Id, string Name, string Mood, ImmutableArray<Palette> Palettes, ImmutableArray<LayoutPreset> Layouts,
        string EnterAnimationPresetId, int EnterAnimationDurationMs, int HoldAnimationMs)
        : this(Id, Name, Mood, Palettes, Layouts, Negative, EnterAnimationPresetId, EnterAnimationDurationMs, HoldAnimationMs, Tags)
    {
    }
}
