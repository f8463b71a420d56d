/*
 * Compiles a flat list of animation entries into an immutable schedule split into entry, exit and
 * emphasis phases, plus named interactive chains, each with per-element lookups and durations.
 * Build sorts entries into buckets, hands each bucket to AnimationScheduleCompiler.BuildPhase,
 * then derives indexes, phase durations and the content and rotation element sets from the
 * results. Interactive entries skip the phase buckets and are compiled chain by chain in
 * CompileInteractive, and only when their trigger-source checks pass. At playback time
 * TryGetSourceTime and GetNextClickBoundary read the compiled arrays, and WithPlaybackState makes
 * a copy that shares every collection and differs only in playback state.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics;
using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 一次 Build 的产物：按 Phase 分类的调度条目 + 每个 Phase 的总时长。
/// </summary>
public sealed class AnimationSchedule
{
    /// <summary>
    /// Shared empty per-element index, used by Empty and returned by IndexByElement for an empty
    /// phase, so empty phases allocate no dictionary; it uses the same ordinal comparer as every
    /// other index.
    /// </summary>
    private static readonly FrozenDictionary<string, ImmutableArray<EntrySchedule>> _emptyIndex =
        new Dictionary<string, ImmutableArray<EntrySchedule>>(StringComparer.Ordinal)
            .ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Shared empty element set, returned whenever no element qualifies so no empty HashSet is
    /// frozen.
    /// </summary>
    private static readonly FrozenSet<string> _emptyElementSet =
        Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);

    // 顶层属性路径。携带这些路径之外关键帧的元素被视为拥有"内容"动画。
    private static readonly FrozenSet<string> _topLevelPaths = new[]
    {
        "IsVisible",
        "Opacity",
        "Bounds.X",
        "Bounds.Y",
        "Bounds.Width",
        "Bounds.Height",
        "RotationOffset",
        "Clip.Enabled",
        "Clip.Left",
        "Clip.Top",
        "Clip.Right",
        "Clip.Bottom",
        "Media.Play"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The instance Build returns for zero input entries: every array and index is empty and every
    /// duration is zero, and the omitted optional arguments fall back to empty collections in the
    /// constructor.
    /// </summary>
    public static readonly AnimationSchedule Empty = new(
        ImmutableArray<EntrySchedule>.Empty,
        ImmutableArray<EntrySchedule>.Empty,
        ImmutableArray<EntrySchedule>.Empty,
        _emptyIndex,
        _emptyIndex,
        _emptyIndex,
        _emptyElementSet,
        TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);

    /// <summary>
    /// Private, so instances come only from Empty, Build and WithPlaybackState; optional arguments
    /// left null or default are replaced with empty collections so readers never see null maps or a
    /// default ImmutableArray.
    /// </summary>
    private AnimationSchedule(
        ImmutableArray<EntrySchedule> entry,
        ImmutableArray<EntrySchedule> exit,
        ImmutableArray<EntrySchedule> emphasis,
        FrozenDictionary<string, ImmutableArray<EntrySchedule>> entryByElement,
        FrozenDictionary<string, ImmutableArray<EntrySchedule>> exitByElement,
        FrozenDictionary<string, ImmutableArray<EntrySchedule>> emphasisByElement,
        FrozenSet<string> elementsWithContentAnimation,
        TimeSpan entryDuration,
        TimeSpan exitDuration,
        TimeSpan emphasisDuration,
        AnimationPlaybackState? playbackState = null,
        ImmutableArray<AnimationScheduleDiagnostic> diagnostics = default,
        FrozenDictionary<string, InteractiveAnimationSequence>? interactiveById = null,
        FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>>? interactiveBySource = null,
        FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>>? interactiveByElement = null,
        FrozenSet<string>? elementsWithRotationAnimation = null)
    {
        Entry = entry;
        Exit = exit;
        Emphasis = emphasis;
        EntryByElement = entryByElement;
        ExitByElement = exitByElement;
        EmphasisByElement = emphasisByElement;
        ElementsWithContentAnimation = elementsWithContentAnimation;
        // A missing rotation set becomes the shared empty set rather than null.
        ElementsWithRotationAnimation = elementsWithRotationAnimation ?? _emptyElementSet;
        EntryDuration = entryDuration;
        ExitDuration = exitDuration;
        EmphasisDuration = emphasisDuration;
        PlaybackState = playbackState;
        // Only Entry is searched for sequence items because Build forces every IsSequence entry
        // into the Entry bucket; the lifted comparison on a null interactiveById evaluates to
        // false, so no interactive maps means only the Entry check counts.
        HasSequenceEntries = entry.Any(item => item.Entry.IsSequence) || interactiveById?.Count > 0;
        // A default ImmutableArray throws when enumerated, so it is normalised to Empty here.
        Diagnostics = diagnostics.IsDefault ? ImmutableArray<AnimationScheduleDiagnostic>.Empty : diagnostics;
        InteractiveById = interactiveById ?? FrozenDictionary<string, InteractiveAnimationSequence>.Empty;
        InteractiveBySource = interactiveBySource ?? FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>>.Empty;
        InteractiveByElement = interactiveByElement ?? FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>>.Empty;
    }

    /// <summary>进场条目（按 ElementId 分组索引由 <see cref="EntryByElement"/> 提供）。</summary>
    public ImmutableArray<EntrySchedule> Entry { get; }
    /// <summary>
    /// Exit and Emphasis hold the other two phases' compiled items in the order BuildPhase returned
    /// them.
    /// </summary>
    public ImmutableArray<EntrySchedule> Exit { get; }
    public ImmutableArray<EntrySchedule> Emphasis { get; }

    /// <summary>
    /// Keyed by ElementId with ordinal comparison; each value keeps its items in the same relative
    /// order as the phase array, and elements with no items in that phase are absent keys.
    /// </summary>
    public FrozenDictionary<string, ImmutableArray<EntrySchedule>> EntryByElement { get; }
    public FrozenDictionary<string, ImmutableArray<EntrySchedule>> ExitByElement { get; }
    public FrozenDictionary<string, ImmutableArray<EntrySchedule>> EmphasisByElement { get; }

    /// <summary>
    /// 拥有"内容"可动画属性（顶层属性路径之外）关键帧的元素 Id 集合。
    /// 由 <see cref="Build"/> 一次性算出。
    /// </summary>
    public FrozenSet<string> ElementsWithContentAnimation { get; }

    /// <summary>
    /// 拥有旋转（RotationOffset）关键帧的元素 Id 集合。
    /// 由 <see cref="Build"/> 一次性算出。参见 <see cref="ElementsWithContentAnimation"/>。
    /// </summary>
    public FrozenSet<string> ElementsWithRotationAnimation { get; }

    /// <summary>
    /// Each duration is the latest EndTime in its phase, or zero for an empty phase because
    /// MaxEndTime starts from zero.
    /// </summary>
    public TimeSpan EntryDuration { get; }
    public TimeSpan ExitDuration { get; }
    public TimeSpan EmphasisDuration { get; }

    /// <summary>
    /// 给定调度项（Entry / Exit / Emphasis 之一，或交互链中的条目）与经过时间，计算"该条目动画应采样到的源时刻"。
    /// 条目带 TimingPlan 时按其映射，否则原样返回经过时间；找不到条目时返回 <c>false</c>。
    /// </summary>
    public bool TryGetSourceTime(AnimationEntry entry, TimeSpan elapsed, out TimeSpan sourceTime)
    {
        // 先查本 Phase（或交互链）对应的那一组 EntrySchedule，并按 Entry 引用比较找出当前这一项，
        // 再把它的 TimingPlan 应用到 elapsed 上。找不到时返回 false。
        IReadOnlyList<EntrySchedule> scheduleList;
        // An entry whose chain compiled is looked up in that chain; an entry whose chain was
        // rejected falls through to the phase lookup, where it is never found because Build does
        // not bucket interactive entries, so the method returns false.
        var interaction = entry.Interaction;
        if (interaction is not null &&
            InteractiveById.TryGetValue(interaction.SequenceId, out var interactive))
        {
            scheduleList = interactive.Entries;
        }
        else
        {
            // The phase comes from entry.EffectiveKind, while Build bucketed by kindResolver or
            // IsSequence; if these disagree the entry is not in the searched array and the method
            // returns false.
            var phase = entry.EffectiveKind switch
            {
                AnimationPresetKind.Exit => AnimationPhase.Exit,
                AnimationPresetKind.Emphasis => AnimationPhase.Emphasis,
                _ => AnimationPhase.Entry
            };
            scheduleList = GetPhaseEntries(phase);
        }

        foreach (var item in scheduleList)
        {
            // Matching is by object identity, so only the exact instance passed to Build is found;
            // two entries sharing an Id never match each other.
            if (!ReferenceEquals(item.Entry, entry))
            {
                continue;
            }
            // Without a TimingPlan the elapsed time is returned unchanged, e.g. 1.5 s elapsed
            // gives a source time of 1.5 s.
            sourceTime = item.TimingPlan?.Sample(elapsed) ?? elapsed;
            return true;
        }

        sourceTime = TimeSpan.Zero;
        return false;
    }

    public bool HasSequenceEntries { get; }

    /// <summary>
    /// Collects codes from every BuildPhase call and from CompileInteractive, each paired with the
    /// offending entry's Id.
    /// </summary>
    public ImmutableArray<AnimationScheduleDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Holds only chains that passed the source checks and compiled to at least one item.
    /// </summary>
    public FrozenDictionary<string, InteractiveAnimationSequence> InteractiveById { get; }

    /// <summary>
    /// Each chain appears once, under its SourceElementId, so one source can start several chains.
    /// </summary>
    public FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>> InteractiveBySource { get; }

    /// <summary>
    /// A chain is listed under every element its compiled items animate, so one element may map to
    /// several chains.
    /// </summary>
    public FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>> InteractiveByElement { get; }

    /// <summary>
    /// 暂停 / 停留状态。<c>null</c> 表示该 Schedule 仍处在正常的"按 Time 驱动"模式。
    /// 详见 <see cref="AnimationPlaybackState"/>。
    /// </summary>
    public AnimationPlaybackState? PlaybackState { get; }

    /// <remarks>
    /// 调试辅助，用 <c>[Conditional("DEBUG_VERBOSE")]</c> 隔离，仅在 DEBUG_VERBOSE 构建中保留调用。
    /// </remarks>
    [Conditional("DEBUG_VERBOSE")]
    private static void TraceScheduleRead()
    {
    }

    /// <remarks>
    /// 调试辅助，参见 <see cref="TraceScheduleRead"/>。
    /// </remarks>
    [Conditional("DEBUG_VERBOSE")]
    private static void TracePlaybackSnapshot()
    {
    }

    /// <summary>
    /// 返回 <paramref name="state"/> 指向的副本；state 没变就返回自身(避免无谓分配)。
    /// 注意：返回的 schedule 与原实例共享 Entry / Exit / Emphasis 三个数组与三个 byElement 字典
    /// (它们早被冻结为不可变)，只覆盖 <see cref="PlaybackState"/>，构造成本远低于 Build。
    /// </summary>
    public AnimationSchedule WithPlaybackState(AnimationPlaybackState? state)
    {
        // Identity comparison: an equal but distinct state object still produces a new copy.
        if (ReferenceEquals(state, PlaybackState))
        {
            return this;
        }
        // Every collection is passed through explicitly; dropping a named argument would silently
        // reset it, e.g. omitting elementsWithRotationAnimation would yield the empty set.
        // HasSequenceEntries is recomputed from the same inputs and so keeps its value.
        return new(
            Entry,
            Exit,
            Emphasis,
            EntryByElement,
            ExitByElement,
            EmphasisByElement,
            ElementsWithContentAnimation,
            EntryDuration,
            ExitDuration,
            EmphasisDuration,
            playbackState: state,
            diagnostics: Diagnostics,
            interactiveById: InteractiveById,
            interactiveBySource: InteractiveBySource,
            interactiveByElement: InteractiveByElement,
            elementsWithRotationAnimation: ElementsWithRotationAnimation);
    }

    /// <summary>
    /// 把指定 Phase 的调度数组返回。点击边界与 Schedule 暂停查询都只需这一份视图。
    /// </summary>
    public ImmutableArray<EntrySchedule> GetPhaseEntries(AnimationPhase phase) => phase switch
    {
        AnimationPhase.Exit => Exit,
        AnimationPhase.Emphasis => Emphasis,
        _ => Entry
    };

    /// <summary>
    /// 在某个 Phase 内找"<paramref name="releasedClickOrdinal"/> 之后的下一个停留点"。
    /// 没有点击触发的条目会被跳过(它们没有 Boundary)。找不到时返回 <c>null</c>。
    /// </summary>
    public EntrySchedule? GetNextClickBoundary(AnimationPhase phase, int releasedClickOrdinal)
    {
        // Returns the first matching item in array order, not necessarily the one with the
        // smallest ClickOrdinal. For example, with released ordinal 2 and parking items ordered 1,
        // 3, 4, the item with ordinal 3 is returned.
        var entries = GetPhaseEntries(phase);
        foreach (var item in entries)
        {
            if (item.ParksHere && item.ClickOrdinal > releasedClickOrdinal)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// 把任意 List&lt;AnimationEntry&gt; 编译成 AnimationSchedule。
    /// </summary>
    public static AnimationSchedule Build(
        IReadOnlyList<AnimationEntry> entries,
        Func<AnimationEntry, AnimationPresetKind> kindResolver)
        => Build(entries, kindResolver, sourceElementIds: null);

    /// <summary>
    /// 编译按 Phase 分类的条目与交互命名链。交互链的触发源引用校验只由本方法执行。
    /// </summary>
    public static AnimationSchedule Build(
        IReadOnlyList<AnimationEntry> entries,
        Func<AnimationEntry, AnimationPresetKind> kindResolver,
        IReadOnlySet<string>? sourceElementIds,
        IReadOnlySet<string>? ambiguousSourceElementIds = null)
    {
        // Both arguments are required; sourceElementIds and ambiguousSourceElementIds may be null.
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(kindResolver);

        // An empty input returns Empty before any source-id set is consulted.
        if (entries.Count == 0)
        {
            // 显式指向 Empty，让两次空 Build 共享同一个不可变实例。
            return Empty;
        }

        // Each bucket is sized to the full input because any one phase may receive every entry.
        var entryList = new List<AnimationEntry>(entries.Count);
        var exitList = new List<AnimationEntry>(entries.Count);
        var emphasisList = new List<AnimationEntry>(entries.Count);
        // Chains are keyed by SequenceId, with entries appended in input order.
        var chains = new Dictionary<string, List<AnimationEntry>>(StringComparer.Ordinal);
        // An Id seen a second time is recorded once in duplicateIds, and that set is handed to
        // every BuildPhase call, including the interactive ones.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var duplicateIds = new HashSet<string>(StringComparer.Ordinal);
        // A single builder is shared across all phases and chains, so diagnostics appear in
        // compile order: phases first, then chains.
        var diagnostics = ImmutableArray.CreateBuilder<AnimationScheduleDiagnostic>();

        // 1. 先分桶到三个 Phase，同时记录重复的 Id；
        //    交互点击条目不参与分桶，而是注册到命名链。
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (!ids.Add(e.Id))
            {
                duplicateIds.Add(e.Id);
            }

            var interaction = e.Interaction;
            // Interactive entries are routed to their chain before classification, so kindResolver
            // is never called for them.
            if (interaction is not null)
            {
                if (!chains.TryGetValue(interaction.SequenceId, out var chain))
                {
                    chains[interaction.SequenceId] = chain = new List<AnimationEntry>();
                }
                chain.Add(e);
                continue;
            }

            // Sequence entries always land in Entry without consulting kindResolver;
            // HasSequenceEntries relies on this.
            var kind = e.IsSequence
                ? AnimationPresetKind.Entry
                : kindResolver(e);

            switch (kind)
            {
                case AnimationPresetKind.Exit:
                    exitList.Add(e);
                    break;
                case AnimationPresetKind.Emphasis:
                    emphasisList.Add(e);
                    break;
                // Entry and any other kind value share the Entry bucket, matching the fallback in
                // TryGetSourceTime.
                default:
                    entryList.Add(e);
                    break;
            }
        }

        // Only the Entry bucket is checked, yet a single PropertySequence entry there switches all
        // three phases to limited compilation.
        var hasPropertySequence = entryList.Any(entry => entry.PlaybackMode == AnimationPlaybackMode.PropertySequence);

        ImmutableArray<EntrySchedule> entrySchedules;
        ImmutableArray<EntrySchedule> exitSchedules;
        ImmutableArray<EntrySchedule> emphasisSchedules;
        // In the limited path phases compile in reverse order (exit, emphasis, entry) so each
        // phase's end limit can reserve the durations of the phases after it.
        if (hasPropertySequence)
        {
            // PropertySequence 时从 Exit 起依次编译，每个 Phase 的结束上限扣除其后 Phase 的时长。
            exitSchedules = AnimationScheduleCompiler.BuildPhase(
                exitList,
                diagnostics,
                scheduleEndLimit: null,
                excludeInteractive: false,
                duplicateIds);
            // Example: if exit ends at 2 s, the emphasis limit is TimeSpan.MaxValue minus 2 s; if
            // emphasis then ends at 3 s, the entry limit becomes TimeSpan.MaxValue minus 5 s.
            var exitEnd = TimeSpan.MaxValue - MaxEndTime(exitSchedules);
            emphasisSchedules = AnimationScheduleCompiler.BuildPhase(
                emphasisList,
                diagnostics,
                exitEnd,
                excludeInteractive: false,
                duplicateIds);
            var emphasisEnd = exitEnd - MaxEndTime(emphasisSchedules);
            entrySchedules = AnimationScheduleCompiler.BuildPhase(
                entryList,
                diagnostics,
                emphasisEnd,
                excludeInteractive: false,
                duplicateIds);
        }
        else
        {
            // Without a PropertySequence entry each phase compiles independently, with
            // BuildPhase's default end limit.
            entrySchedules = AnimationScheduleCompiler.BuildPhase(
                entryList, diagnostics, excludeInteractive: false, duplicateIds: duplicateIds);
            exitSchedules = AnimationScheduleCompiler.BuildPhase(
                exitList, diagnostics, excludeInteractive: false, duplicateIds: duplicateIds);
            emphasisSchedules = AnimationScheduleCompiler.BuildPhase(
                emphasisList, diagnostics, excludeInteractive: false, duplicateIds: duplicateIds);
        }
        // Indexes are built from compiled items, so entries BuildPhase does not return are not
        // indexed.
        var entryIndex = IndexByElement(entrySchedules);
        var exitIndex = IndexByElement(exitSchedules);
        var emphasisIndex = IndexByElement(emphasisSchedules);

        var entryDuration = MaxEndTime(entrySchedules);
        var exitDuration = MaxEndTime(exitSchedules);
        var emphasisDuration = MaxEndTime(emphasisSchedules);
        // Only phase items are scanned here; interactive chain items are added after the chains
        // compile.
        var contentElements = ComputeContentAnimatedElements(entrySchedules, exitSchedules, emphasisSchedules);
        // Runs after the phases, so interactive diagnostics follow phase diagnostics in the
        // builder.
        var interactiveChains = CompileInteractive(
            chains,
            sourceElementIds,
            ambiguousSourceElementIds,
            duplicateIds,
            diagnostics);
        // The frozen set is thawed into a HashSet, extended with chain items, then frozen again;
        // this happens only when at least one chain compiled.
        if (interactiveChains.Count > 0)
        {
            var mutable = contentElements.ToHashSet(StringComparer.Ordinal);
            foreach (var chain in interactiveChains.Values)
            {
                AddContentElements(mutable, chain.Entries);
            }
            contentElements = mutable.ToFrozenSet(StringComparer.Ordinal);
        }

        // The rotation set is computed from the raw input rather than compiled items, so it
        // includes entries from every chain, including chains CompileInteractive rejected.
        return new AnimationSchedule(
            entrySchedules,
            exitSchedules,
            emphasisSchedules,
            entryIndex,
            exitIndex,
            emphasisIndex,
            contentElements,
            entryDuration, exitDuration, emphasisDuration,
            diagnostics: diagnostics.ToImmutable(),
            interactiveById: interactiveChains,
            interactiveBySource: IndexInteractive(interactiveChains.Values, sequence => [sequence.SourceElementId]),
            interactiveByElement: IndexInteractive(interactiveChains.Values, sequence => sequence.ByElement.Keys),
            elementsWithRotationAnimation: entries
                .Where(entry => entry.KeyFrames.Any(pair => string.Equals(
                    pair.Key,
                    "RotationOffset",
                    StringComparison.Ordinal)))
                .Select(entry => entry.ElementId)
                .Distinct(StringComparer.Ordinal)
                .ToFrozenSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// 找出"拥有内容动画"的元素：只要它的某个 Phase 条目携带顶层属性路径之外的 *内容* 路径关键帧。
    /// </summary>
    private static FrozenSet<string> ComputeContentAnimatedElements(
        ImmutableArray<EntrySchedule> entrySchedules,
        ImmutableArray<EntrySchedule> exitSchedules,
        ImmutableArray<EntrySchedule> emphasisSchedules)
    {
        // 三个 Phase 全空时直接返回共享空集合，省掉 HashSet 分配与 FrozenSet 冻结。
        if (entrySchedules.IsEmpty && exitSchedules.IsEmpty && emphasisSchedules.IsEmpty)
        {
            // All three phases empty means no element can qualify.
            return _emptyElementSet;
        }

        var set = new HashSet<string>(StringComparer.Ordinal);
        AddContentElements(set, entrySchedules);
        AddContentElements(set, exitSchedules);
        AddContentElements(set, emphasisSchedules);

        // A non-empty phase with only top-level keys still yields the shared empty set.
        return set.Count == 0 ? _emptyElementSet : set.ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Adds an element once one of its entries has a key outside _topLevelPaths. An entry keyed
    /// only by Opacity and Bounds.X adds nothing, while one extra key outside the list adds its
    /// ElementId, and the break stops scanning that entry.
    /// </summary>
    private static void AddContentElements(HashSet<string> set, ImmutableArray<EntrySchedule> schedules)
    {
        for (var i = 0; i < schedules.Length; i++)
        {
            var item = schedules[i];
            foreach (var pair in item.Entry.KeyFrames)
            {
                if (!_topLevelPaths.Contains(pair.Key))
                {
                    set.Add(item.Entry.ElementId);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Groups items by ElementId, preserving array order inside each group.
    /// </summary>
    private static FrozenDictionary<string, ImmutableArray<EntrySchedule>> IndexByElement(
        ImmutableArray<EntrySchedule> schedules)
    {
        if (schedules.IsEmpty)
        {
            return _emptyIndex;
        }

        var buffers = new Dictionary<string, ImmutableArray<EntrySchedule>.Builder>(StringComparer.Ordinal);
        for (var i = 0; i < schedules.Length; i++)
        {
            var item = schedules[i];
            if (!buffers.TryGetValue(item.Entry.ElementId, out var builder))
            {
                builder = ImmutableArray.CreateBuilder<EntrySchedule>();
                buffers[item.Entry.ElementId] = builder;
            }
            builder.Add(item);
        }

        // Builders are sealed into immutable arrays before freezing so callers cannot mutate the
        // stored groups.
        var sealedBuffers = new Dictionary<string, ImmutableArray<EntrySchedule>>(buffers.Count, StringComparer.Ordinal);
        foreach (var pair in buffers)
        {
            sealedBuffers[pair.Key] = pair.Value.ToImmutable();
        }
        return sealedBuffers.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Negative end times never lower the result below zero, and an empty array yields zero.
    /// </summary>
    private static TimeSpan MaxEndTime(ImmutableArray<EntrySchedule> schedules)
    {
        var max = TimeSpan.Zero;
        for (var i = 0; i < schedules.Length; i++)
        {
            var end = schedules[i].EndTime;
            if (end > max) max = end;
        }
        return max;
    }

    private static FrozenDictionary<string, InteractiveAnimationSequence> CompileInteractive(
        Dictionary<string, List<AnimationEntry>> chains,
        IReadOnlySet<string>? sourceElementIds,
        IReadOnlySet<string>? ambiguousSourceElementIds,
        IReadOnlySet<string> duplicateIds,
        ImmutableArray<AnimationScheduleDiagnostic>.Builder diagnostics)
    {
        // No chains means nothing to validate or compile.
        if (chains.Count == 0)
        {
            return FrozenDictionary<string, InteractiveAnimationSequence>.Empty;
        }

        var result = new Dictionary<string, InteractiveAnimationSequence>(chains.Count, StringComparer.Ordinal);
        foreach (var (sequenceId, chain) in chains)
        {
            // The first entry's Interaction is the reference for the chain; a chain always has at
            // least one entry because it is created on its first add. Any entry whose Interaction
            // differs by != gives ANIM_INTERACTION_CONFLICT. Otherwise a null SourceElementId, or
            // one absent from a non-null sourceElementIds, gives ANIM_TRIGGER_SOURCE_MISSING, and
            // a present source listed in ambiguousSourceElementIds gives
            // ANIM_TRIGGER_SOURCE_AMBIGUOUS. A null sourceElementIds skips the existence check.
            var interaction = chain[0].Interaction;
            // ID 同名但触发合同不同，按同一错误拒绝且不猜测优先级；缺失 / 重复点击源是
            // 声明错误，直接使该链失活。
            var diagnostic = chain.Any(entry => entry.Interaction != interaction)
                ? "ANIM_INTERACTION_CONFLICT"
                : interaction.SourceElementId is { } sourceId &&
                    (sourceElementIds is null || sourceElementIds.Contains(sourceId))
                    ? ambiguousSourceElementIds?.Contains(sourceId) == true
                        ? "ANIM_TRIGGER_SOURCE_AMBIGUOUS"
                        : null
                    : "ANIM_TRIGGER_SOURCE_MISSING";
            // A rejected chain reports the code once per entry and is skipped entirely, so it is
            // absent from InteractiveById and both interactive indexes.
            if (diagnostic is not null)
            {
                foreach (var entry in chain)
                {
                    diagnostics.Add(new(entry.Id, diagnostic));
                }
                continue;
            }

            // Chains compile with excludeInteractive set and no end limit, independent of the
            // phase limits.
            var entries = AnimationScheduleCompiler.BuildPhase(
                chain, diagnostics, excludeInteractive: true, duplicateIds: duplicateIds);
            // A chain that compiles to nothing is dropped without adding a diagnostic here.
            if (entries.IsEmpty)
            {
                continue;
            }
            // Restart and the source id come from the first entry's Interaction, which every entry
            // matches once the conflict check has passed.
            result[sequenceId] = new InteractiveAnimationSequence(
                sequenceId,
                interaction.SourceElementId,
                interaction.Restart,
                entries,
                IndexByElement(entries),
                MaxEndTime(entries));
        }

        // Only accepted, non-empty chains reach the frozen result.
        return result.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Inverts chains into a key-to-chains map; the selector decides the keys, and a chain is
    /// appended once for each key it yields.
    /// </summary>
    private static FrozenDictionary<string, ImmutableArray<InteractiveAnimationSequence>> IndexInteractive(
        IEnumerable<InteractiveAnimationSequence> sequences,
        Func<InteractiveAnimationSequence, IEnumerable<string>> keys)
    {
        var buffers = new Dictionary<string, ImmutableArray<InteractiveAnimationSequence>.Builder>(StringComparer.Ordinal);
        foreach (var sequence in sequences)
        {
            foreach (var key in keys(sequence))
            {
                if (!buffers.TryGetValue(key, out var builder))
                {
                    buffers.Add(key, builder = ImmutableArray.CreateBuilder<InteractiveAnimationSequence>());
                }
                builder.Add(sequence);
            }
        }

        // Builders are sealed into immutable arrays inside the freeze, in the order chains were
        // enumerated.
        return buffers.ToFrozenDictionary(item => item.Key, item => item.Value.ToImmutable(), StringComparer.Ordinal);
    }
}
