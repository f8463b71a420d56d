/*
 * Helpers that build, check and publish math-ink answers, plus the scene and element change
 * handlers that hide answers whose ink, group or equation may have changed. An answer is a text
 * element carrying MathInkAnswerMetadata, and its source strokes are resolved through
 * MathInkAnswerBinding. Every edit the session makes runs with _mutating raised and the undo
 * recorder suppressed, so the session's own handlers skip it. The change handlers hide affected
 * answers at once and usually schedule a recognition pass, which checks the answers again and
 * shows them.
 */
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Services.MathInk;

internal sealed partial class MathInkSceneSession
{
    /// <summary>
    /// One unit of recognition work. Answer is null for a new expression. GroupId is the group
    /// every source must still have when the result is applied. KnownLatex skips the recognizer for
    /// the query ink, and Equation carries the captured equation for a variable query.
    /// </summary>
    private sealed record Request(SceneElement[] Sources, SceneElement? Answer, string? GroupId,
        SceneMathInkSnapshot Snapshot, string? KnownLatex = null, EquationRequest? Equation = null);

    /// <summary>
    /// Captured equation ink for a variable query; KnownLatex holds its remembered LaTeX when the
    /// ink fingerprint is unchanged, so the recognizer is skipped for it.
    /// </summary>
    private sealed record EquationRequest(SceneElement[] Sources, SceneMathInkSnapshot Snapshot, string? KnownLatex);

    /// <summary>
    /// The equation a variable query solves against: the remembered one while its strokes still
    /// stand (unless rebinding), else the equation located above the query now. Null when none
    /// is found or its ink can't be captured.
    /// </summary>
    private EquationRequest? CaptureEquation(SceneElement[] sources, MathInkEquationDependency? previous, bool rebind)
    {
        // Remembered sources are used only when not rebinding and only if MathInkAnswerBinding can
        // still resolve them; otherwise the equation is located afresh relative to the query
        // strokes.
        SceneElement[] equationSources = previous is not null && !rebind
            && MathInkAnswerBinding.TryGetEquationSources(_scene.Elements, previous, out SceneElement[] remembered)
                ? remembered
                : MathInkEquationLocator.Find(sources, _scene.Elements);
        // An empty or invisible equation yields null, and BuildRequests hides any answer whose
        // remembered equation yields null here.
        if (equationSources.Length == 0 || !MathInkAnswerBinding.SourcesVisible(equationSources))
            return null;
        SceneMathInkSnapshot? snapshot = Capture(equationSources);
        if (snapshot is null)
            return null;
        // The remembered LaTeX is reused only for the very same ink.
        return new(equationSources, snapshot, snapshot.Fingerprint == previous?.Fingerprint ? previous.Latex : null);
    }

    /// <summary>
    /// Checked on the UI thread just before a result is published: the equation strokes must still
    /// be in the scene, complete and visible, and must capture to the same fingerprint as before,
    /// or the solved value would be stale.
    /// </summary>
    private bool EquationCurrent(EquationRequest equation)
        => MathInkAnswerBinding.SourcesVisible(equation.Sources)
           && equation.Sources.All(source => _scene.Elements.Contains(source) && MathInkAnswerBinding.IsCompleteStroke(source))
           && Capture(equation.Sources)?.Fingerprint == equation.Snapshot.Fingerprint;

    private void CreateAnswer(Request request, MathInkAnswerMetadata metadata)
    {
        // The answer takes the colour of the last source stroke; its bounds start empty and
        // SetAnswerLayout places it beside the captured ink.
        StrokeProperties style = request.Sources[^1].GetProperties<StrokeProperties>();
        TextProperties properties = new()
        {
            Text = metadata.Value,
            MathInkAnswer = metadata,
            ColorR = style.ColorR, ColorG = style.ColorG, ColorB = style.ColorB, ColorA = style.ColorA,
            InsetX = 0, InsetY = 0, HAlign = 0, VAlign = 0, WrapEnabled = false
        };
        SceneElement answer = new(Guid.NewGuid().ToString("N"), ElementType.Text, CallaVia.Studio.Domain.Rect2D.Empty, properties);
        SetAnswerLayout(answer, request.Snapshot.Bounds);
        _undo.Recorder.Flush();
        // _mutating stops OnCommandStarting from cancelling the very pass that is publishing this
        // answer, and stops the other handlers from rescheduling because of this command.
        _mutating++;
        try
        {
            using (_undo.Recorder.Suppress())
            {
                _undo.Manager.ExecuteCommand(new MathInkAnswerCommand(_scene, request.Sources, answer, Guid.NewGuid().ToString("N")));
                // If the command did not add the answer, the failure is raised here and reported
                // by RunAsync's per-request handler.
                if (!_scene.Elements.Contains(answer))
                    throw new InvalidOperationException("Math answer creation was rejected as reentrant.");
                _undo.Recorder.RefreshShadows(request.Sources.Append(answer));
                RefreshSubscriptions();
            }
        }
        finally { _mutating--; }
    }

    /// <summary>
    /// Rewrites the text and metadata, lays the answer out beside the current ink and shows it.
    /// Used for unchanged answers, cache hits and fresh results alike.
    /// </summary>
    private void ApplyExisting(SceneElement answer, MathInkAnswerMetadata metadata, SceneMathInkSnapshot snapshot)
        => MutateDerived(answer, () =>
        {
            TextProperties properties = answer.GetProperties<TextProperties>();
            properties.Text = metadata.Value;
            properties.MathInkAnswer = metadata;
            SetAnswerLayout(answer, snapshot.Bounds);
            answer.IsRenderSuppressed = false;
        });

    private static void SetAnswerLayout(SceneElement answer, CallaVia.Studio.Domain.Rect2D source)
    {
        TextProperties properties = answer.GetProperties<TextProperties>();
        // Example: ink 40 high gives font 34, a gap of max(12, 11.9) = 12 to the right of the ink,
        // and for the text "12" a width of max(34, 2 × 34 × 0.72 = 48.96) = 48.96 and a height of
        // 47.6.
        double fontSize = Math.Clamp(source.Height * 0.85, 12, 240);
        double metadataWidth(string text, double size) => text.Length * size * 0.72;
        properties.FontSize = (float)fontSize;
        answer.Bounds = new(source.Right + Math.Max(12, fontSize * 0.35), source.Top,
            Math.Max(fontSize, metadataWidth(properties.Text, fontSize)), fontSize * 1.4);
    }

    /// <summary>
    /// Runs an edit of the answer with _mutating raised and recording suppressed, so the session's
    /// handlers ignore it, then refreshes only the answer's shadow.
    /// </summary>
    private void MutateDerived(SceneElement answer, Action mutation)
    {
        _mutating++;
        try { using (_undo.Recorder.Suppress()) { mutation(); _undo.Recorder.RefreshShadows([answer]); } }
        finally { _mutating--; }
    }

    private void Hide(SceneElement answer)
    {
        // Skipping an answer that is already hidden avoids a redundant property change and its
        // event.
        if (answer.IsRenderSuppressed) return;
        _mutating++;
        try { using (_undo.Recorder.Suppress()) answer.IsRenderSuppressed = true; }
        finally { _mutating--; }
    }

    /// <summary>
    /// Includes hidden answers: any text element carrying math-ink metadata counts.
    /// </summary>
    private IEnumerable<SceneElement> Answers()
        => _scene.Elements.Where(element => element.Properties is TextProperties { MathInkAnswer: not null });

    private bool TrySources(SceneElement answer, out SceneElement[] sources)
        => MathInkAnswerBinding.TryGetSources(_scene.Elements, answer, out sources);

    private SceneElement[] ConnectedSources(SceneElement seed)
    {
        // Returns the ungrouped stroke cluster that contains seed, as partitioned by
        // MathInkExpressionLayout. A grouped or incomplete seed yields an empty array, and so does
        // a seed that no component contains.
        if (!MathInkAnswerBinding.IsCompleteStroke(seed)
            || seed.GroupId is not null)
        {
            return Array.Empty<SceneElement>();
        }
        SceneElement[] strokes = _scene.Elements.Where(element => MathInkAnswerBinding.IsCompleteStroke(element)
            && element.GroupId is null).ToArray();
        return MathInkExpressionLayout.Partition(strokes).FirstOrDefault(component => component.Sources.Contains(seed))?.Sources
            ?? Array.Empty<SceneElement>();
    }

    /// <summary>
    /// Squared distance between centres, used only for ordering, so the square root is skipped.
    /// Example: centres (0, 0) and (3, 4) give 25.
    /// </summary>
    private static double Distance(in CallaVia.Studio.Domain.Rect2D left, in CallaVia.Studio.Domain.Rect2D right)
        => Math.Pow(left.Center.X - right.Center.X, 2) + Math.Pow(left.Center.Y - right.Center.Y, 2);

    /// <summary>
    /// Union bounding box. Example: rectangles spanning x 0–10 and 20–30 give left 0 and width 30.
    /// </summary>
    private static CallaVia.Studio.Domain.Rect2D Bounds(SceneElement[] sources)
        => new(sources.Min(source => source.Bounds.Left), sources.Min(source => source.Bounds.Top),
            sources.Max(source => source.Bounds.Right) - sources.Min(source => source.Bounds.Left),
            sources.Max(source => source.Bounds.Bottom) - sources.Min(source => source.Bounds.Top));

    private void Remember(MathInkAnswerMetadata metadata)
    {
        MathInkEquationDependency? equation = metadata.Equation;
        if (equation is not null)
        {
            // A fingerprint is queued only on first insertion, so remembering it again does not
            // move it. Once more than 128 are held, the earliest inserted key is evicted.
            if (!_equationCache.ContainsKey(equation.Fingerprint))
                _equationCacheOrder.Enqueue(equation.Fingerprint);
            _equationCache[equation.Fingerprint] = equation.Latex;
            while (_equationCache.Count > 128)
                _equationCache.Remove(_equationCacheOrder.Dequeue());
        }
        // An answer bound to a still-pending equation is not reused from the cache.
        if (metadata.Equation?.IsPending == true)
            return;
        (string, string?) key = (metadata.Fingerprint, metadata.Equation?.Fingerprint);
        // The same bounded first-in, first-out scheme as the equation cache, keyed by the query
        // fingerprint and the equation fingerprint.
        if (!_cache.ContainsKey(key)) _cacheOrder.Enqueue(key);
        _cache[key] = metadata;
        while (_cache.Count > 128) _cache.Remove(_cacheOrder.Dequeue());
    }

    /// <summary>
    /// Keeps one ElementChanged subscription per element now in the scene and records each
    /// element's group. The handlers later read that record as the previous group.
    /// </summary>
    private void RefreshSubscriptions()
    {
        HashSet<SceneElement> current = _scene.Elements.ToHashSet();
        // Elements that have left the scene are unsubscribed first; the ToArray snapshot allows
        // removing them from _subscriptions while iterating.
        foreach (SceneElement element in _subscriptions.Where(element => !current.Contains(element)).ToArray())
        {
            element.ElementChanged -= OnElementChanged;
            _subscriptions.Remove(element);
            _knownGroups.Remove(element);
        }
        foreach (SceneElement element in current)
        {
            _knownGroups[element] = element.GroupId;
            if (_subscriptions.Add(element))
                element.ElementChanged += OnElementChanged;
        }
    }

    /// <summary>
    /// Hides every answer that is the element itself, that depends on it through its equation's
    /// source ids, or that sits in the element's current or previous group. An ungrouped answer
    /// matches only by the first two tests. Returns whether any answer matched.
    /// </summary>
    private bool HideAffectedAnswers(SceneElement element, string? previousGroup)
    {
        bool changed = false;
        foreach (SceneElement answer in Answers())
        {
            bool usesElement = answer.GetProperties<TextProperties>().MathInkAnswer.Equation is { } equation
                && equation.SourceIds.Contains(element.Id, StringComparer.Ordinal);
            if (answer != element && !usesElement
                && (answer.GroupId is null || (answer.GroupId != element.GroupId && answer.GroupId != previousGroup)))
                continue;
            Hide(answer);
            changed = true;
        }
        return changed;
    }

    private void OnElementChanged(SceneElement element, string property)
    {
        // Element events may arrive off the UI thread; they are re-posted so that session state is
        // touched only there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnElementChanged(element, property));
            return;
        }
        if (_disposed) return;
        // The recorded group is read before it is updated, so a stroke that leaves a group still
        // hides that group's answer.
        _knownGroups.TryGetValue(element, out string? previousGroup);
        if (_subscriptions.Contains(element))
            _knownGroups[element] = element.GroupId;
        // The session's own edits and an answer's own visibility toggles are ignored, so hiding or
        // showing an answer does not itself hide answers or schedule a pass.
        if (_mutating != 0 || (property == nameof(SceneElement.IsRenderSuppressed)
            && element.Properties is TextProperties { MathInkAnswer: not null })) return;
        bool changed = HideAffectedAnswers(element, previousGroup);
        // An ungrouped complete stroke may extend an equation that answers were solved against.
        if (MathInkAnswerBinding.IsCompleteStroke(element) && element.GroupId is null)
            changed |= InvalidateExtendedEquations(element);
        // While a command executes, OnCommandCompleted schedules the pass instead.
        if (_undo.Manager.IsExecuting)
            return;
        if (changed || _candidates.Count > 0)
        {
            // Edits wait 700 ms, and each later edit restarts the wait, so a burst of changes
            // leads to a single pass.
            Schedule(immediate: false, includeNew: _candidates.Count > 0);
        }
    }

    private void OnElementsChanged(object? sender, SceneElementChangedEventArgs args)
    {
        if (_disposed || _mutating != 0) return;
        Dispatcher.UIThread.VerifyAccess();
        bool changed = false;
        foreach (SceneElement element in args.AffectedElements)
        {
            // A group removal clears GroupId before this handler runs; its old membership still matters.
            _knownGroups.TryGetValue(element, out string? previousGroup);
            changed |= HideAffectedAnswers(element, previousGroup);
            if (args.ChangeType == SceneElementChangeType.Added
                && MathInkAnswerBinding.IsCompleteStroke(element) && element.GroupId is null)
                changed |= InvalidateExtendedEquations(element);
        }
        // A removal or replacement that lists no elements is treated as touching everything. Every
        // answer is hidden, and each settled equation dependency is marked pending so the next
        // pass does not take it as current.
        if ((args.ChangeType is SceneElementChangeType.Removed or SceneElementChangeType.Replaced)
            && args.AffectedElements.Count == 0)
        {
            foreach (SceneElement answer in Answers().ToArray())
            {
                Hide(answer);
                MathInkAnswerMetadata metadata = answer.GetProperties<CallaVia.Studio.Domain.Elements.TextProperties>().MathInkAnswer;
                if (metadata.Equation is { IsPending: false } previous)
                    MutateDerived(answer, () => answer.GetProperties<CallaVia.Studio.Domain.Elements.TextProperties>().MathInkAnswer =
                        new(metadata.Latex, metadata.Value, metadata.Fingerprint,
                            new(previous.Latex, previous.Fingerprint, previous.SourceIds, isPending: true)));
            }
            changed = true;
        }
        RefreshSubscriptions();
        if (_undo.Manager.IsExecuting)
            return;
        if (changed || _candidates.Count > 0)
            Schedule(immediate: args.ChangeType != SceneElementChangeType.Added, includeNew: _candidates.Count > 0);
    }
}
