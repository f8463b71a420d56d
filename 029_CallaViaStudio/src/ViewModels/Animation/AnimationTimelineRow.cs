using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using CallaVia.Studio.Controls.Animation.Timeline;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Animation;
/// <summary>One row of the step-sequence timeline — an element header, a folder group header, an
/// animation entry (preset phase), or a property track — flattened into a single observable
/// collection so a <c>VirtualizingStackPanel</c> can recycle the row visuals and the timeline stays
/// smooth on large projects.</summary>
public sealed class AnimationTimelineRow : INotifyPropertyChanged, IDisposable
{
    /// <summary>Height of an element header row.</summary>
    public const double ElementHeight = 28;

    /// <summary>Height of an animation-entry (preset phase) row.</summary>
    public const double EntryHeight = 26;

    /// <summary>Height of an animatable-property track row — one per property.</summary>
    public const double PropertyHeight = 22;

    private readonly TimelineTrack? _track;
    private readonly Func<string>? _titleResolver;
    private readonly INotifyPropertyChanged? _contentSource;

    /// <summary>True once <see cref="Dispose"/> has detached this row's model subscriptions.</summary>
    private bool _disposed;

    private string? _title;

    private AnimationTimelineRow(AnimationTimelineRowKind kind, SceneElement? element, Scene? scene, AnimationEntry? entry, string? propertyPath, TimelineTrack? track, Func<string>? titleResolver = null)
    {
        Kind = kind;
        Element = element;
        Scene = scene;
        Entry = entry;
        PropertyPath = propertyPath;
        _track = track;
        _titleResolver = titleResolver;
        // Only entry rows listen to their entry; property rows hold the same entry but read it
        // through their track, so Dispose must use this same Kind check to unsubscribe exactly
        // what was attached.
        if (entry is not null && kind == AnimationTimelineRowKind.Entry)
        {
            entry.PropertyChanged += OnEntryPropertyChanged;
        }
        if (titleResolver is not null)
        {
            // The title is resolved once up front so element rows show a label before any model
            // change; later it only changes through the handlers below.
            _title = titleResolver();
        }
        if (titleResolver is not null && element is not null)
        {
            element.PropertyChanged += OnElementPropertyChanged;
            // Text and camera rows track their content properties so the title follows them.
            if ((_contentSource = element.Properties as TextProperties as INotifyPropertyChanged
                    ?? element.Properties as CameraProperties as INotifyPropertyChanged) is not null)
            {
                _contentSource.PropertyChanged += OnContentPropertyChanged;
            }
        }
        // Runs last so the snapshot reads a fully assigned row; for every kind but property rows
        // _track is null and KeyFrames stays the empty list.
        RefreshKeyFrames();
    }

    internal static AnimationTimelineRow ForElement(SceneElement? element, Scene scene, Func<string> titleResolver, int entryCount) =>
        new(AnimationTimelineRowKind.Element, element, scene, null, null, null, titleResolver) { EntryCount = entryCount };

    internal static AnimationTimelineRow ForFolder(Scene scene, string id, string title, int count) =>
        new(AnimationTimelineRowKind.Folder, null, scene, null, null, null, null) { FolderId = id, _title = title, EntryCount = count, CanExpand = true };

    internal static AnimationTimelineRow ForEntry(SceneElement element, Scene scene, AnimationEntry entry) =>
        new(AnimationTimelineRowKind.Entry, element, scene, entry, null, null);

    internal static AnimationTimelineRow ForProperty(SceneElement element, Scene scene, AnimationEntry entry, string propertyPath, Type valueType) =>
        new(AnimationTimelineRowKind.Property, element, scene, entry, propertyPath, TimelineTrack.ForProperty(scene, entry, propertyPath, valueType, string.Empty));

    /// <summary>What this row represents.</summary>
    public AnimationTimelineRowKind Kind { get; }

    /// <summary>The element this row belongs to (its header row's element).</summary>
    public SceneElement? Element { get; }

    /// <summary>The folder this element row belongs to (folder rows: their own id).</summary>
    public string? FolderId { get; internal set; }

    /// <summary>Extra left indent (pixels) for a row nested inside a group.</summary>
    public double NestingOffset { get; internal set; }

    /// <summary>The element's ZIndex — shows the stacking order.</summary>
    public int ZIndex => Element?.ZIndex ?? 0;

    /// <summary>The owning scene.</summary>
    public Scene? Scene { get; }

    /// <summary>The entry this row belongs to (entry or property rows).</summary>
    public AnimationEntry? Entry { get; }

    /// <summary>The animatable property this track row drives (property rows only).</summary>
    public string? PropertyPath { get; }

    /// <summary>The track's projected value type (property rows only).</summary>
    public Type? ValueType => _track?.ValueType;

    public bool IsElementRow => Kind == AnimationTimelineRowKind.Element;
    public bool IsFolderRow => Kind == AnimationTimelineRowKind.Folder;
    public bool IsEntryRow => Kind == AnimationTimelineRowKind.Entry;
    public bool IsPropertyRow => Kind == AnimationTimelineRowKind.Property;

    /// <summary>This row's height for its virtualizing <c>ItemContainerStyle</c> binding.</summary>
    public double Height => Kind switch
    {
        AnimationTimelineRowKind.Element => ElementHeight,
        AnimationTimelineRowKind.Folder => ElementHeight,
        AnimationTimelineRowKind.Entry => EntryHeight,
        _ => PropertyHeight,
    };

    /// <summary>Left indent (entry and property rows sit deeper than element and folder rows).</summary>
    public double Indent => NestingOffset + Kind switch
    {
        AnimationTimelineRowKind.Element => 0,
        AnimationTimelineRowKind.Folder => 0,
        AnimationTimelineRowKind.Entry => 16,
        _ => 34,
    };

    /// <summary>The display phase this entry plays as — the authored phase, or its recording
    /// mode's.</summary>
    public AnimationPresetKind? PhaseKind => Entry?.PlaybackMode == AnimationPlaybackMode.Recording
        ? Entry.Kind
        : Entry?.EffectiveKind;

    public bool IsEntryPhase => PhaseKind == AnimationPresetKind.Entry;
    public bool IsEmphasisPhase => PhaseKind == AnimationPresetKind.Emphasis;
    public bool IsExitPhase => PhaseKind == AnimationPresetKind.Exit;

    /// <summary>Display label — the preset name for entry rows, the localized property name for
    /// property rows, and the resolved title for element and folder rows.</summary>
    public string Title
    {
        // Entry and property rows compute their label live from the model, so _title and the Title
        // setter only affect element and folder rows.
        get => Kind switch
        {
            AnimationTimelineRowKind.Entry => AnimationPresetLabels.Name(Entry!.PresetId),
            AnimationTimelineRowKind.Property => AnimationLocalization.PropertyDisplayName(PropertyPath),
            _ => _title ?? string.Empty,
        };
        internal set
        {
            if (_title == value)
            {
                return;
            }
            _title = value;
            Notify(nameof(Title));
        }
    }

    /// <summary>Stable order (for a sort fallback).</summary>
    public int Order => Entry?.Order ?? 0;

    /// <summary>The source element id → name lookup used when describing the trigger.</summary>
    internal IReadOnlyDictionary<string, string>? TriggerSourceNames { get; set; }

    /// <summary>The human-readable trigger label for a bar.</summary>
    public string TriggerLabel => Entry is null ? string.Empty : AnimationTriggerOption.Describe(Entry, Scene.AnimationStore, TriggerSourceNames);

    /// <summary>True for a bar that waits for a click.</summary>
    public bool WaitsForClick => Entry?.Trigger == AnimationTrigger.ClickResponse;

    /// <summary>The number of animation bars the element plays (element rows) or the number
    /// packed into the group header (folder rows).</summary>
    public int EntryCount
    {
        // Raising EntryCountLabel together with EntryCount keeps the text binding in step, since
        // the label is computed and has no setter of its own.
        get;
        internal set
        {
            if (field == value)
            {
                return;
            }
            field = value;
            Notify();
            Notify(nameof(EntryCountLabel));
        }
    }

    /// <summary>The row's bar count as text.</summary>
    public string EntryCountLabel => EntryCount.ToString(CultureInfo.CurrentCulture);

    /// <summary>True for an element or folder row that has bars to expand into.</summary>
    public bool CanExpand
    {
        get;
        internal set
        {
            // Setting the same value raises nothing, so bindings only redraw on a real change.
            if (field != value)
            {
                field = value;
                Notify();
            }
        }
    }

    /// <summary>Whether the element or folder row is expanded in the timeline.</summary>
    public bool IsExpanded
    {
        get;
        internal set
        {
            if (field != value)
            {
                field = value;
                Notify();
            }
        }
    }

    /// <summary>Whether the row is selected.</summary>
    public bool IsSelected
    {
        get;
        internal set
        {
            if (field != value)
            {
                field = value;
                Notify();
            }
        }
    }

    // The label row template binds these names.
    public double RowHeight => Height;
    public double IndentWidth => Indent;
    public bool HasChildren => CanExpand;
    public bool IsGroup => IsFolderRow;
    public bool IsElement => IsElementRow;
    public bool IsAnimation => IsEntryRow;
    public string Name => Title;
    /// <summary>Hidden layers are greyed out.</summary>
    public bool IsMuted => Element is { IsVisible: false };
    /// <summary>The entry's step number in the scene's play order.</summary>
    public string PhaseLabel => IsEntryRow ? Order.ToString(CultureInfo.CurrentCulture) : string.Empty;
    public string Detail => TriggerLabel;
    public string BadgeText => EntryCountLabel;

    /// <summary>The animation's keyframe curve on this track row (property rows only; else
    /// empty). The snapshot is rebuilt only by <see cref="RefreshKeyFrames"/>.</summary>
    public IReadOnlyList<TimelineKeyFrameSnapshot> KeyFrames { get; private set; } = [];

    /// <summary>Reads the live curve WITHOUT caching it in <see cref="KeyFrames"/>.</summary>
    internal IReadOnlyList<TimelineKeyFrameSnapshot> ReadLiveKeyFrames() => _track?.ReadKeyFrames() ?? KeyFrames;

    /// <summary>Rebuilds <see cref="KeyFrames"/> from the animation.</summary>
    internal void RefreshKeyFrames()
    {
        // A disposed row keeps its last snapshot.
        if (_disposed || _track is null)
        {
            return;
        }
        // Replaces the list rather than editing it, and raises no change notification, so callers
        // that need the view to redraw must notify it themselves.
        KeyFrames = _track.ReadKeyFrames();
    }

    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        switch (e.PropertyName)
        {
            // Only the preset name feeds the title, so other entry changes leave Title alone.
            case nameof(AnimationEntry.PresetId):
                // A restyle changes the bar's display name after the timeline built it.
                Notify(nameof(Title));
                break;
            // These four fields feed the trigger description, and Trigger also decides
            // WaitsForClick, so both are raised together for any of them.
            case nameof(AnimationEntry.Trigger):
            case nameof(AnimationEntry.TriggerRefOrder):
            case nameof(AnimationEntry.ReferenceEntryId):
            case nameof(AnimationEntry.Interaction):
                Notify(nameof(TriggerLabel));
                Notify(nameof(WaitsForClick));
                break;
            // The trigger text can describe an entry relative to its neighbours by order, so a
            // reorder refreshes the label along with Order.
            case nameof(AnimationEntry.Order):
                Notify(nameof(Order));
                Notify(nameof(TriggerLabel));
                break;
        }
    }

    /// <summary>Re-raises the trigger label and title.</summary>
    internal void RefreshTriggerLabel()
    {
        Notify(nameof(TriggerLabel));
        Notify(nameof(Title));
    }

    private void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_disposed && e.PropertyName == nameof(SceneElement.ZIndex))
        {
            Notify(nameof(ZIndex));
        }
        if (!_disposed && e.PropertyName == nameof(SceneElement.IsVisible))
        {
            Notify(nameof(IsMuted));
        }
        if (!_disposed && e.PropertyName == nameof(SceneElement.Name) && _titleResolver is not null)
        {
            // A layer rename changes an element row's label.
            Title = _titleResolver();
        }
    }

    /// <summary>A row's label tracks its element's content — its <c>Text</c> or its friendly name.</summary>
    private void OnContentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The "" and null names follow the INotifyPropertyChanged convention for "everything
        // changed", so a bulk content update also re-resolves the title. The pattern binds tighter
        // than &&, so the resolver check applies to the whole test.
        if (!_disposed && e.PropertyName is nameof(TextProperties.Text) or nameof(CameraProperties.FriendlyName) or "" or null && _titleResolver is not null)
        {
            Title = _titleResolver();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Notify() inside a setter
    /// raises that property.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // The label template's names follow the properties they mirror.
        var alias = name switch
        {
            nameof(Title) => nameof(Name),
            nameof(TriggerLabel) => nameof(Detail),
            nameof(CanExpand) => nameof(HasChildren),
            nameof(Order) => nameof(PhaseLabel),
            nameof(EntryCountLabel) => nameof(BadgeText),
            _ => null
        };
        if (alias is not null) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(alias));
    }

    /// <summary>
    /// Detaches this row's subscriptions from the model. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before detaching so any change raised while unsubscribing is already ignored by the
        // _disposed checks in the handlers.
        _disposed = true;
        if (Entry is not null && Kind == AnimationTimelineRowKind.Entry)
        {
            Entry.PropertyChanged -= OnEntryPropertyChanged;
        }
        if (_titleResolver is not null && Element is not null)
        {
            // Mirrors the constructor's condition exactly: element and content handlers were
            // attached only when both a resolver and an element existed, so this never detaches
            // handlers that were not added.
            Element.PropertyChanged -= OnElementPropertyChanged;
            if (_contentSource is not null)
            {
                _contentSource.PropertyChanged -= OnContentPropertyChanged;
            }
        }
    }
}
