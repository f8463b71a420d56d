/*
 * Pairs handwritten math in a scene with computed answer text. Stroke clusters are captured as ink
 * snapshots, read to LaTeX by an optional recognizer and evaluated, and the result goes into a
 * text element beside the ink. Scene, element and undo events hide answers that may be stale and
 * call Schedule, which cancels earlier work and starts RunAsync. RunAsync builds requests on the
 * UI thread, recognizes off it, and applies a result only if CanApply still matches.
 * RecalculateAsync also regroups strokes through one undoable RepairBatchCommand.
 */
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.MathInk;

internal sealed partial class MathInkSceneSession : IDisposable
{
    private readonly Scene _scene;
    private readonly UndoServicesBundle _undo;
    /// <summary>
    /// When null, no recognition requests are made; BuildRequests reports a hint instead, and
    /// answers needing recognition stay hidden.
    /// </summary>
    private readonly IMathInkRecognizer? _recognizer;
    private readonly Action<string, string?> _report;
    private readonly HashSet<SceneElement> _subscriptions = new();
    private readonly Dictionary<SceneElement, string?> _knownGroups = new();
    /// <summary>
    /// Maps the ink fingerprint and equation fingerprint to the last settled metadata, so
    /// BuildRequests can reuse a hit instead of recognizing again. Answers without an equation use
    /// a null equation part.
    /// </summary>
    private readonly Dictionary<(string Raster, string? Equation), MathInkAnswerMetadata> _cache = new();
    /// <summary>
    /// Insertion order of the _cache keys; Remember evicts from its head once more than 128 keys
    /// are stored.
    /// </summary>
    private readonly Queue<(string, string?)> _cacheOrder = new();
    /// <summary>
    /// Equation LaTeX by ink fingerprint, bounded the same way through _equationCacheOrder.
    /// </summary>
    private readonly Dictionary<string, string> _equationCache = new(StringComparer.Ordinal);
    private readonly Queue<string> _equationCacheOrder = new();
    /// <summary>
    /// Strokes waiting to be recognized as new expressions; BuildRequests drops any that have
    /// joined a group.
    /// </summary>
    private readonly HashSet<SceneElement> _candidates = new();
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Raised by every CancelWork; a pass carries the value it started with and gives up once it
    /// differs.
    /// </summary>
    private long _generation;
    private bool _disposed;
    /// <summary>
    /// Nesting count raised around the session's own edits; the change and command handlers skip
    /// their work while it is non-zero.
    /// </summary>
    private int _mutating;
    /// <summary>
    /// The task of the latest scheduled pass, replaced on each Schedule. RunAsync catches
    /// cancellation and reports other errors instead of rethrowing them.
    /// </summary>
    internal Task PendingWork { get; private set; } = Task.CompletedTask;

    public MathInkSceneSession(Scene scene, UndoServicesBundle undo, IMathInkRecognizer? recognizer, Action<string, string?> report)
    {
        Dispatcher.UIThread.VerifyAccess();
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        _recognizer = recognizer;
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _scene.ElementsChanged += OnElementsChanged;
        _undo.Manager.CommandStarting += OnCommandStarting;
        _undo.Manager.CommandExecuted += OnCommandCompleted;
        _undo.Manager.CommandFailed += OnCommandCompleted;
        RefreshSubscriptions();
        // Reloaded answers are hidden until the first recognition pass has verified them.
        foreach (SceneElement answer in Answers().ToArray())
            Hide(answer);
        // An immediate pass that only checks existing answers again, since no stroke is a
        // candidate yet.
        Schedule(immediate: true, includeNew: false);
    }

    /// <summary>Runs before a new drawing is inserted so its first render cannot expose an obsolete answer.</summary>
    public void PrepareStrokeCommit(SceneElement stroke)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed || _recognizer is null || !MathInkAnswerBinding.IsCompleteStroke(stroke)
            || stroke.GroupId is not null || !_scene.Elements.Contains(stroke))
            return;
        // The stroke joins the nearest answer whose expression it can extend, and that answer is
        // hidden before the stroke is first drawn.
        SceneElement? answer = FindClosestAnswer(stroke, compactOnly: false);
        if (answer is null)
            return;
        // _mutating keeps the group write from being handled as a user edit.
        _mutating++;
        try
        {
            stroke.GroupId = answer.GroupId;
            Hide(answer);
        }
        finally
        {
            _mutating--;
        }
    }

    public void OnStrokeCommitted(SceneElement stroke)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed || !MathInkAnswerBinding.IsCompleteStroke(stroke) || !_scene.Elements.Contains(stroke))
            return;
        // A stroke already in an answer's group hides that answer; the predicate is false for
        // every answer when the stroke is ungrouped.
        foreach (SceneElement answer in Answers().Where(answer => stroke.GroupId is not null && answer.GroupId == stroke.GroupId))
            Hide(answer);
        // Only an ungrouped stroke can extend a remembered equation or start a new expression, so
        // only it becomes a candidate.
        if (stroke.GroupId is null)
            InvalidateExtendedEquations(stroke);
        if (stroke.GroupId is null)
            _candidates.Add(stroke);
        Schedule(immediate: false, includeNew: _candidates.Count > 0);
    }

    /// <summary>
    /// For answers solved against an equation, decides whether the stroke extends that equation. If
    /// so, the answer is hidden and its dependency marked pending, so the next pass solves it
    /// again. Returns whether any answer changed.
    /// </summary>
    private bool InvalidateExtendedEquations(SceneElement stroke) // BLite: allow(long-method)
    {
        bool changed = false;
        foreach (SceneElement answer in Answers().ToArray())
        {
            MathInkEquationDependency? previous = answer.GetProperties<TextProperties>().MathInkAnswer.Equation;
            // Skipped when the answer has no equation or already counts the stroke in it, when its
            // sources or equation strokes no longer resolve, or when the layout says the stroke
            // cannot extend the equation.
            if (previous is null || previous.SourceIds.Contains(stroke.Id, StringComparer.Ordinal)
                || !TrySources(answer, out SceneElement[] sources)
                || !MathInkAnswerBinding.TryGetEquationSources(_scene.Elements, previous, out SceneElement[] equationSources)
                || !MathInkEquationLocator.MayExtend(stroke, sources, equationSources))
                continue;
            SceneElement[] found = MathInkEquationLocator.Find(sources, _scene.Elements);
            // If the equation located now leaves the stroke out, the stroke belongs elsewhere and
            // the dependency is kept.
            if (found.Length > 0 && !found.Contains(stroke))
                continue;
            // The located ids replace the remembered ones only when between 1 and 256 strokes were
            // found; otherwise the old ids are kept.
            IEnumerable<string> ids = found.Length is > 0 and <= 256 ? found.Select(source => source.Id) : previous.SourceIds;
            // Pending keeps Remember from caching the answer and makes BuildRequests treat the
            // equation as not current.
            MathInkEquationDependency pending = new(previous.Latex, previous.Fingerprint, ids, isPending: true);
            MutateDerived(answer, () =>
            {
                MathInkAnswerMetadata old = answer.GetProperties<TextProperties>().MathInkAnswer;
                answer.GetProperties<TextProperties>().MathInkAnswer = new MathInkAnswerMetadata(old.Latex, old.Value, old.Fingerprint, pending);
                answer.IsRenderSuppressed = true;
            });
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Full manual recalculation. It repairs stroke grouping, marks likely expressions as
    /// candidates, and runs an immediate pass that locates equations afresh instead of trusting
    /// remembered sources. The returned task is that pass.
    /// </summary>
    public Task RecalculateAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
            return Task.CompletedTask;
        try { RepairOrphanStrokes(); }
        catch { Schedule(immediate: true, includeNew: _candidates.Count > 0); throw; }
        SceneElement[] strokes = _scene.Elements.Where(element => MathInkAnswerBinding.IsCompleteStroke(element) && element.GroupId is null).ToArray();
        // A component with an equals sign, at least three strokes or an unsupported layout becomes
        // a candidate; unsupported ones are later reported by BuildRequests rather than
        // recognized.
        foreach (MathInkExpressionLayout.Component component in MathInkExpressionLayout.Partition(strokes)
                     .Where(component => component.HasEquals || component.Sources.Length >= 3 || !component.IsSupported))
            _candidates.UnionWith(component.Sources);
        // The last ungrouped stroke in scene order, if any, is a candidate too.
        SceneElement? tail = strokes.LastOrDefault();
        if (tail is not null)
            _candidates.Add(tail);
        if (_candidates.Count == 0 && !Answers().Any())
            _report("MathInk_NoStrokes", null);
        Schedule(immediate: true, includeNew: _candidates.Count > 0, rebindEquations: true);
        return PendingWork;
    }

    /// <summary>
    /// An answer whose group holds two or more equals-sign expressions is split. The component
    /// matching the answer's fingerprint is kept, or else the one nearest the answer, and the other
    /// strokes are ungrouped. Each already ungrouped stroke that compactly extends an answer then
    /// joins that answer's group. Every change goes through one RepairBatchCommand.
    /// </summary>
    private void RepairOrphanStrokes() // BLite: allow(long-method)
    {
        if (_recognizer is null || !Answers().Any()) return;
        _undo.Recorder.Flush();
        List<(SceneElement Stroke, SceneElement Answer, string? Group)> repairs = new();
        Dictionary<SceneElement, SceneElement[]> retained = new();
        foreach (SceneElement answer in Answers().ToArray())
        {
            if (!TrySources(answer, out SceneElement[] captured)
                || !MathInkAnswerBinding.SourcesVisible(captured))
                continue;
            IReadOnlyList<MathInkExpressionLayout.Component> components = MathInkExpressionLayout.Partition(captured);
            // Only groups with at least two equals components, all of them supported, are split.
            if (components.Count(component => component.HasEquals) < 2
                || components.Any(component => !component.IsSupported))
                continue;
            string? fingerprint = answer.GetProperties<TextProperties>().MathInkAnswer.Fingerprint;
            // The ordering prefers a component whose ink fingerprint equals the stored one, then
            // the smallest squared centre distance to the answer.
            MathInkExpressionLayout.Component source = components
                .Where(component => component.HasEquals)
                .OrderBy(component => Capture(component.Sources)?.Fingerprint == fingerprint ? 0 : 1)
                .ThenBy(component => Distance(answer.Bounds, Bounds(component.Sources)))
                .First();
            // retained lets FindClosestAnswer judge the answer by the kept component rather than
            // by its whole current group.
            retained.Add(answer, source.Sources);
            foreach (SceneElement stroke in captured.Except(source.Sources))
                repairs.Add((stroke, answer, null));
        }
        // The scene has not changed yet, so strokes queued for ungrouping above are still grouped
        // and are not considered here.
        foreach (SceneElement stroke in _scene.Elements.Where(element => MathInkAnswerBinding.IsCompleteStroke(element) && element.GroupId is null))
        {
            SceneElement? answer = FindClosestAnswer(stroke, compactOnly: true, retained);
            // An answer without a group cannot adopt strokes.
            if (answer?.GroupId is { } group)
                repairs.Add((stroke, answer, group));
        }
        if (repairs.Count == 0)
            return;
        RepairBatchCommand command = new(repairs);
        _mutating++;
        try
        {
            using (_undo.Recorder.Suppress())
            {
                try
                {
                    _undo.Manager.ExecuteCommand(command);
                    // Applied stays false if ExecuteCommand did not run the command; shadows are
                    // refreshed for the affected elements either way.
                    if (!command.Applied) throw new InvalidOperationException("Math ink repair was rejected as reentrant.");
                }
                finally { _undo.Recorder.RefreshShadows(command.AffectedElements); }
            }
        }
        finally
        {
            _mutating--;
        }
    }

    /// <summary>
    /// Returns the nearest answer, by squared centre distance, whose source strokes the stroke can
    /// extend and connects to; retained overrides an answer's sources. With compactOnly, the
    /// stroke's required context height must not exceed the height of the tallest source stroke.
    /// </summary>
    private SceneElement? FindClosestAnswer(SceneElement stroke, bool compactOnly,
        IReadOnlyDictionary<SceneElement, SceneElement[]>? retained = null) // BLite: allow(long-method)
    {
        if (!MathInkAnswerBinding.SourcesVisible([stroke])) return null;
        return Answers()
            .Where(answer =>
            {
                if (!TrySources(answer, out SceneElement[] sources) || !MathInkAnswerBinding.SourcesVisible(sources))
                    return false;
                if (retained?.TryGetValue(answer, out SceneElement[]? retainedSources) is true)
                    sources = retainedSources;
                if (!MathInkExpressionLayout.CanExtend(stroke, sources)) return false;
                // Connection is tested using the tallest source's height as the scale.
                double referenceHeight = sources.Max(source => source.Bounds.Height);
                return (!compactOnly || MathInkExpressionLayout.RequiredPointContextHeight(stroke.Bounds) <= referenceHeight)
                    && sources.Any(source => MathInkExpressionLayout.Connected(source.Bounds, stroke.Bounds, referenceHeight));
            })
            .OrderBy(answer => Distance(answer.Bounds, stroke.Bounds))
            .FirstOrDefault();
    }

    /// <summary>
    /// Each call cancels earlier work and starts a new pass under the new generation: at once when
    /// immediate, otherwise after 700 ms, a wait that any later call restarts.
    /// </summary>
    private void Schedule(bool immediate, bool includeNew, bool rebindEquations = false)
    {
        CancelWork();
        if (_disposed) return;
        CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        PendingWork = RunAsync(_generation, immediate ? 0 : 700,
            includeNew, rebindEquations, cancellation.Token);
    }

    private async Task RunAsync(long generation, int delay, bool includeNew, bool rebindEquations, CancellationToken token) // BLite: allow(long-method)
    {
        // Returns control to the caller before any work starts.
        await Task.Yield();
        try
        {
            if (delay != 0)
                await Task.Delay(delay, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Requests are built on the UI thread, where scene state lives; BuildRequests returns
            // none once the generation is stale.
            List<Request> requests = await Dispatcher.UIThread.InvokeAsync(() => BuildRequests(generation, includeNew, rebindEquations));
            foreach (Request request in requests)
            {
                token.ThrowIfCancellationRequested();
                // A failure in one request is reported and the rest still run. Cancellation of
                // this pass ends it quietly, and other exceptions are reported.
                try { await RecognizeRequestAsync(generation, request, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex) { await ReportErrorAsync(generation, ex).ConfigureAwait(false); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { await ReportErrorAsync(generation, ex).ConfigureAwait(false); }
    }

    private async Task RecognizeRequestAsync(long generation, Request request, CancellationToken token) // BLite: allow(long-method)
    {
        // Before recognizer time is spent, the request must still apply and must either refresh an
        // existing answer or include a stroke that is still a candidate.
        if (!await Dispatcher.UIThread.InvokeAsync(() => CanApply(generation, request, token)
                && (request.Answer is not null || request.Sources.Any(_candidates.Contains))))
            return;
        // KnownLatex skips recognition. _recognizer is non-null here because BuildRequests creates
        // requests only when it exists.
        string latex = request.KnownLatex ?? (await _recognizer!.RecognizeAsync(request.Snapshot.Ink, token)
            .ConfigureAwait(false)).Latex;
        EquationRequest? equation = null;
        string? equationLatex = null;
        bool variableQuery = MathCalculation.TryGetVariableQuery(latex, out _);
        MathCalculationResult calculation;
        if (variableQuery)
        {
            // A new query carries no captured equation, so one is located now without remembered
            // sources.
            equation = request.Equation ?? await Dispatcher.UIThread.InvokeAsync(() => CaptureEquation(request.Sources, null, false));
            if (equation is null)
            {
                calculation = new MathCalculationResult(MathCalculationStatus.Unsupported, latex, null,
                    "Над запросом нужно завершённое линейное уравнение с этой неизвестной.");
            }
            else
            {
                equationLatex = equation.KnownLatex ?? (await _recognizer!.RecognizeAsync(equation.Snapshot.Ink, token)
                    .ConfigureAwait(false)).Latex;
                calculation = MathCalculation.EvaluateWithEquation(latex, equationLatex);
            }
        }
        else
            calculation = MathCalculation.Evaluate(latex);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A result is dropped if the scene moved on during recognition: the generation,
            // sources, group and both fingerprints are checked again.
            if (!CanApply(generation, request, token)
                || (equation is not null && !EquationCurrent(equation)))
                return;
            if (calculation.Status != MathCalculationStatus.Success || calculation.Value is null)
            {
                // A failed plain expression is removed from the candidates so it is not retried. A
                // failed variable query keeps its candidates, so a later pass can solve it once an
                // equation is present.
                if (!variableQuery)
                    _candidates.ExceptWith(request.Sources);
                _report("MathInk_Unsupported", $"{latex} — {calculation.Diagnostic}");
                return;
            }
            // The dependency records the equation's LaTeX, fingerprint and source ids as settled,
            // not pending.
            MathInkEquationDependency? dependency = equation is null ? null : new(
                equationLatex!, equation.Snapshot.Fingerprint, equation.Sources.Select(source => source.Id).ToArray(), isPending: false);
            MathInkAnswerMetadata metadata = new(latex, calculation.Value, request.Snapshot.Fingerprint, dependency);
            Remember(metadata);
            if (request.Answer is not null)
                ApplyExisting(request.Answer, metadata, request.Snapshot);
            else
                CreateAnswer(request, metadata);
            // Both the query and the equation strokes stop being candidates.
            _candidates.ExceptWith(request.Sources);
            if (equation is not null)
                _candidates.ExceptWith(equation.Sources);
            _report("MathInk_Recognized", latex);
        });
    }

    private async Task ReportErrorAsync(long generation, Exception error)
    {
        DiagnosticsLogger.Error("MathInkSceneSession.Recognition", error);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Errors are always logged but are shown to the user only for the current generation.
            if (!_disposed && generation == _generation)
                _report("MathInk_Error", error.Message);
        });
    }

    /// <summary>
    /// Runs once per pass on the UI thread. Each existing answer is shown as still valid, refreshed
    /// from the cache, hidden, or hidden and queued for recognition; then clusters holding
    /// candidates are queued. At most one status report is sent.
    /// </summary>
    private List<Request> BuildRequests(long generation, bool includeNew, bool rebindEquations) // BLite: allow(long-method)
    {
        List<Request> requests = new();
        // A stale or disposed session builds nothing.
        if (_disposed || generation != _generation) return requests;
        foreach (SceneElement answer in Answers().ToArray())
        {
            TextProperties properties = answer.GetProperties<TextProperties>();
            MathInkAnswerMetadata metadata = properties.MathInkAnswer;
            // User-edited text no longer equals the stored value, so the metadata is removed and
            // the element becomes ordinary visible text.
            if (properties.Text != metadata.Value)
            {
                _undo.Recorder.Flush();
                MutateDerived(answer, () => { properties.MathInkAnswer = null; answer.IsRenderSuppressed = false; });
                continue;
            }
            // An ungrouped answer is shown and not checked further.
            if (answer.GroupId is null)
            {
                MutateDerived(answer, () => answer.IsRenderSuppressed = false);
                continue;
            }
            // Existing answers reseed the caches on every pass.
            Remember(metadata);
            bool sourcesExist = TrySources(answer, out SceneElement[] sources);
            if (!sourcesExist || !MathInkAnswerBinding.SourcesVisible(sources))
            {
                Hide(answer);
                continue;
            }
            IReadOnlyList<MathInkExpressionLayout.Component> components = MathInkExpressionLayout.Partition(sources);
            if (components.Count(component => component.HasEquals) > 1
                || components.Any(component => !component.IsSupported))
            {
                // One equals sign is one atomic answer. More equals signs are
                // inline comparisons; partial or oversized layouts remain hidden.
                Hide(answer);
                continue;
            }
            SceneMathInkSnapshot? snapshot = Capture(sources);
            if (snapshot is null)
            {
                Hide(answer);
                continue;
            }
            // An answer that depends on an equation is hidden when that equation cannot be
            // captured.
            EquationRequest? equation = metadata.Equation is null ? null
                : CaptureEquation(sources, metadata.Equation, rebindEquations);
            if (metadata.Equation is not null && equation is null)
            {
                Hide(answer);
                continue;
            }
            // The equation counts as current only if its fingerprint matches, the dependency is
            // not pending, and its source ids match in the same order.
            bool equationCurrent = equation?.Snapshot.Fingerprint == metadata.Equation?.Fingerprint
                && metadata.Equation?.IsPending != true
                && (equation is null || equation.Sources.Select(source => source.Id)
                    .SequenceEqual(metadata.Equation!.SourceIds, StringComparer.Ordinal));
            if (snapshot.Fingerprint == metadata.Fingerprint && equationCurrent)
            {
                ApplyExisting(answer, metadata, snapshot);
                continue;
            }
            // Otherwise the cache is tried with the current ink and equation fingerprints, and a
            // hit is applied without recognition.
            MathInkAnswerMetadata? reusable = _cache.TryGetValue(
                (snapshot.Fingerprint, equation?.Snapshot.Fingerprint),
                out MathInkAnswerMetadata? cached) ? cached : null;
            if (reusable is not null)
            {
                // When equation is non-null the key's equation part is non-null, and Remember
                // stores such keys only for metadata with a non-null Equation, so
                // reusable.Equation is set.
                MathInkEquationDependency? cachedDependency = equation is null ? null
                    : new(reusable.Equation!.Latex, equation.Snapshot.Fingerprint,
                        equation.Sources.Select(source => source.Id).ToArray(), isPending: false);
                ApplyExisting(answer, new(reusable.Latex, reusable.Value, snapshot.Fingerprint, cachedDependency), snapshot);
                continue;
            }
            // Still unresolved: the answer stays hidden and, if a recognizer exists, is queued.
            // Unchanged query ink passes its LaTeX along so that only the equation is read again.
            Hide(answer);
            if (_recognizer is not null)
                requests.Add(new(sources, answer, answer.GroupId, snapshot, snapshot.Fingerprint == metadata.Fingerprint ? metadata.Latex : null,
                    equation));
        }
        // Candidates that have joined a group are handled through their answer, not as new
        // expressions.
        _candidates.RemoveWhere(candidate => candidate.GroupId is not null);
        if (includeNew && _candidates.Count > 0)
        {
            SceneElement[] strokes = _scene.Elements.Where(element => MathInkAnswerBinding.IsCompleteStroke(element)
                && element.GroupId is null).ToArray();
            // Clusters are visited from the lowest bottom edge upward. A cluster is queued only if
            // it holds a candidate; unsupported ones are dropped from the candidates with a
            // report.
            foreach (MathInkExpressionLayout.Component component in MathInkExpressionLayout.Partition(strokes)
                         .OrderByDescending(component => component.Sources.Max(source => source.Bounds.Bottom)))
            {
                SceneElement[] sources = component.Sources;
                if (!sources.Any(_candidates.Contains))
                    continue;
                if (!component.IsSupported)
                {
                    _candidates.ExceptWith(sources);
                    _report("MathInk_Unsupported", "Ambiguous or oversized stroke layout.");
                    continue;
                }
                // Invisible or uncapturable clusters are skipped but keep their candidates.
                SceneMathInkSnapshot? snapshot = MathInkAnswerBinding.SourcesVisible(sources) ? Capture(sources) : null;
                if (snapshot is not null && _recognizer is not null)
                    requests.Add(new(sources, null, null, snapshot));
            }
        }
        if (_recognizer is null)
            _report("MathInk_SelectModelHint", null);
        else if (requests.Count > 0)
            _report("MathInk_Recognizing", null);
        else if (!Answers().Any() && includeNew)
            _report("MathInk_NoStrokes", null);
        return requests;
    }

    private SceneMathInkSnapshot? Capture(SceneElement[] sources)
    {
        // A snapshot failure arrives as ArgumentException; it is reported as unsupported and
        // turned into null, which callers treat as hide or skip.
        try { return SceneMathInkSnapshot.Capture(sources); }
        catch (ArgumentException ex)
        {
            _report("MathInk_Unsupported", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Decides on the UI thread whether a request, or its result, still matches the scene.
    /// </summary>
    private bool CanApply(long generation, Request request, CancellationToken token)
    {
        if (_disposed || generation != _generation || token.IsCancellationRequested
            || !MathInkAnswerBinding.SourcesVisible(request.Sources)
            || request.Sources.Any(source => !_scene.Elements.Contains(source) || source.GroupId != request.GroupId
                || !MathInkAnswerBinding.IsCompleteStroke(source)))
            return false;
        // An existing answer must still be present, in the same group and unedited, and must
        // resolve to exactly the request's set of source strokes.
        if (request.Answer is not null && (!_scene.Elements.Contains(request.Answer) || request.Answer.GroupId != request.GroupId
            || request.Answer.Properties is not TextProperties properties
            || properties.MathInkAnswer is not { } metadata || properties.Text != metadata.Value
            || (!TrySources(request.Answer, out SceneElement[] answerSources) ||
                !answerSources.ToHashSet().SetEquals(request.Sources))))
            return false;
        // A new expression must still be exactly the ungrouped cluster containing its last stroke;
        // strokes added or removed since then make the request stale.
        if (request.Answer is null && ConnectedSources(request.Sources[^1]).ToHashSet() is var tail && !tail.SetEquals(request.Sources))
            return false;
        // Finally, the ink must capture to the same fingerprint as when the request was built.
        return Capture(request.Sources)?.Fingerprint == request.Snapshot.Fingerprint;
    }

    /// <summary>
    /// One undo step made of one SetElementsGroupCommand per stroke. Execute runs them in order and
    /// Undo in reverse. A failure restores every stroke's group id and name and every answer's
    /// visibility.
    /// </summary>
    private sealed class RepairBatchCommand : IUndoRedoCommand, IDisposable, IAffectsSceneElements
    {
        private readonly SceneElement[] _strokes;
        private readonly SceneElement[] _answers;
        private readonly SetElementsGroupCommand[] _commands;
        private readonly long _retainedBytes;
        private bool _disposed;

        public RepairBatchCommand(IReadOnlyList<(SceneElement Stroke, SceneElement Answer, string? Group)> repairs)
        {
            _strokes = repairs.Select(repair => repair.Stroke).ToArray();
            _answers = repairs.Select(repair => repair.Answer).Distinct().ToArray();
            _commands = repairs
                .Select(repair => new SetElementsGroupCommand([repair.Stroke], repair.Group)).ToArray();
            AffectedElements = _strokes.Concat(_answers).Distinct().ToArray();
            // Memory estimate: the element estimate plus 256, plus 128 per repair, plus 2 bytes
            // per character of group id and stroke group name. Example: 3 repairs into a
            // 32-character group with unnamed strokes add 256 + 384 + 192 = 832 bytes.
            _retainedBytes = ElementMemoryEstimate.Of(AffectedElements) + 256
                + repairs.Count * 128L + repairs.Sum(repair => 2L * ((repair.Group?.Length ?? 0)
                    + (repair.Stroke.GroupName?.Length ?? 0)));
        }

        public string Description => "Восстановить рукописные выражения";
        public DateTime Timestamp { get; } = DateTime.UtcNow;
        public IReadOnlyList<SceneElement> AffectedElements { get; }
        public long EstimatedRetainedBytes => _disposed ? 0 : _retainedBytes;
        public bool Applied { get; private set; }

        public void Execute() => Apply(undo: false);

        public void Undo() => Apply(undo: true);

        private void Apply(bool undo)
        {
            // The state before the step is captured so that a partial run can be rolled back.
            ObjectDisposedException.ThrowIf(_disposed, this);
            (SceneElement Element, string? Group, string? Name)[] before = _strokes
                .Select(element => (element, element.GroupId, element.GroupName)).ToArray();
            (SceneElement Answer, bool Suppressed)[] beforeAnswers = _answers
                .Select(answer => (answer, answer.IsRenderSuppressed)).ToArray();
            try
            {
                // A group write dirties its cached raster snapshot. Keep every
                // answer hidden for all strokes so no intermediate partial
                // group can recompute, cache or publish an obsolete claim.
                foreach (SceneElement answer in _answers)
                    answer.IsRenderSuppressed = true;
                if (undo)
                {
                    for (int index = _commands.Length - 1; index >= 0; index--)
                        _commands[index].Undo();
                }
                else
                {
                    foreach (SetElementsGroupCommand command in _commands)
                        command.Execute();
                }
                // Applied is true only after a successful Execute and false after Undo. Answers
                // stay hidden either way until a recognition pass shows them.
                Applied = !undo;
            }
            catch (Exception executionException)
            {
                // If the rollback also fails, all exceptions are combined; otherwise the original
                // exception is rethrown unchanged.
                List<Exception> exceptions = new() { executionException };
                foreach ((SceneElement element, string? group, string? name) in before)
                {
                    try { element.GroupId = group; }
                    catch (Exception restoreException) { exceptions.Add(restoreException); }
                    try { element.GroupName = name; }
                    catch (Exception restoreException) { exceptions.Add(restoreException); }
                }
                foreach ((SceneElement answer, bool suppressed) in beforeAnswers)
                {
                    try { answer.IsRenderSuppressed = suppressed; }
                    catch (Exception restoreException) { exceptions.Add(restoreException); }
                }
                if (exceptions.Count > 1)
                    throw new AggregateException("Math ink repair rollback failed.", exceptions);
                throw;
            }
        }

        /// <summary>
        /// Each repair stays its own undo step.
        /// </summary>
        public bool CanMergeWith(IUndoRedoCommand other) => false;
        public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();

        /// <summary>
        /// Releases the inner commands once; a disposed command refuses to apply and reports zero
        /// retained bytes.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (SetElementsGroupCommand command in _commands)
                command.Dispose();
        }
    }

    /// <summary>
    /// Teardown on the UI thread that runs only once. It cancels pending work, which later sees
    /// _disposed, and removes every scene, command and element subscription.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        CancelWork();
        _scene.ElementsChanged -= OnElementsChanged;
        _undo.Manager.CommandStarting -= OnCommandStarting;
        _undo.Manager.CommandExecuted -= OnCommandCompleted;
        _undo.Manager.CommandFailed -= OnCommandCompleted;
        foreach (SceneElement element in _subscriptions)
            element.ElementChanged -= OnElementChanged;
        _subscriptions.Clear();
        _knownGroups.Clear();
        _cache.Clear(); _cacheOrder.Clear(); _candidates.Clear();
    }
}
