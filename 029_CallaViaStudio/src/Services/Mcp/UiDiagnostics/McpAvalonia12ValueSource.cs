/*
 * Reads Avalonia's non-public value-store state through reflection, on the UI thread, to report
 * without writing anything: which style frames a node holds, which cached frame entries could
 * supply one styled property, where that property's current value came from, and the node's cached
 * theme variant. Two static tables, Metadata and OriginMetadata, are built once at type
 * initialization; each resolves its framework fields and methods, or records a reason string when
 * the framework version, dynamic-code support or member shapes do not qualify. Each entry point
 * refuses a store that is mid-evaluation, walks bounded collections under a shared Budget, then
 * re-reads generation, frame count and (for origins) every captured snapshot. If anything moved,
 * it discards the result as value-store-changed. Reflection failures of the expected kinds become
 * an unavailable reason instead of an exception.
 */
using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Data;
using Avalonia.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// Every entry point calls Dispatcher.UIThread.VerifyAccess before touching framework state, so
/// callers must already be on the Avalonia UI thread.
/// </summary>
internal static class McpAvalonia12ValueSource
{
    /// <summary>
    /// Cap on frames counted per call. Styles and Explain stop their frame loops at this many, and
    /// ValidBounds rejects any offset above it.
    /// </summary>
    internal const int MaximumFrames = 4_096;
    /// <summary>
    /// Cap on frame entries and setters visited across a whole call. Budget.TryVisit enforces it
    /// and marks the budget truncated once it is reached.
    /// </summary>
    internal const int MaximumEntries = 4_096;
    /// <summary>
    /// Only the first 100 entries of any one frame are inspected; a longer frame marks the result
    /// truncated or its setter collection incomplete.
    /// </summary>
    internal const int MaximumSettersPerFrame = 100;
    /// <summary>
    /// Bound on candidate properties FindProperty may enumerate over all ancestor types of the
    /// node. A type whose table would pass it ends the lookup with property-lookup-truncated.
    /// </summary>
    private const int MaximumProperties = 4_096;
    /// <summary>
    /// Bound on the combined number of type keys in the registered and attached registry tables;
    /// exceeding it yields property-registry-truncated.
    /// </summary>
    internal const int MaximumRegistryTypes = 4_096;
    /// <summary>
    /// Longest base-type chain walked, both when FindProperty builds the node's ancestry and when
    /// default metadata searches overrides.
    /// </summary>
    private const int MaximumTypeDepth = 128;
    /// <summary>
    /// Maximum inheritance stores ReadCurrentOrigin visits before reporting
    /// inheritance-store-limit.
    /// </summary>
    internal const int MaximumOriginStores = 64;
    /// <summary>
    /// Combined cap on entries copied from the metadata cache and override maps for a single
    /// default lookup.
    /// </summary>
    internal const int MaximumOriginMetadataEntries = 4_096;
    /// <summary>
    /// Exactly one element of the returned pair is non-null, so callers test Metadata and report
    /// Reason when it is missing.
    /// </summary>
    private static readonly (Metadata? Metadata, string? Reason) s_metadata = Qualify();
    /// <summary>
    /// Kept apart from s_metadata, so origin members that do not qualify only make Explain report
    /// an unknown origin; style and setter inspection still run.
    /// </summary>
    private static readonly
        (OriginMetadata? Metadata, string? Reason) s_originMetadata = QualifyOrigin();

    /// <summary>
    /// Finds the cached ActualThemeVariant by asking the node's store for its effective value and,
    /// when it has none, following InheritanceAncestor links for at most 32 stores. Returns true
    /// only when it reaches a cached value of the exact EffectiveValue&lt;ThemeVariant&gt; type;
    /// theme can still be null then if the cached value is null. On success reason stays null;
    /// otherwise it names the cause.
    /// </summary>
    internal static bool TryReadCachedThemeVariant(
        AvaloniaObject node,
        CancellationToken cancellationToken,
        out ThemeVariant? theme,
        out string? reason)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        theme = null;
        // When metadata qualified this reason is null, which is what a successful return leaves
        // behind.
        reason = s_metadata.Reason;
        Metadata? metadata = s_metadata.Metadata;
        if (metadata is null)
        {
            return false;
        }

        try
        {
            object store = metadata.Store.GetValue(node)!;

            // Reference identity makes the cycle test compare store instances rather than any
            // Equals override, and the count of 32 bounds the walk even when no cycle exists.
            HashSet<object> seen = new(ReferenceEqualityComparer.Instance);
            while (store is not null && seen.Count < 32)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only the exact ValueStore type resolved in Metadata is read; a subclass or other
                // store would not match the cached field layout.
                if (store.GetType() != metadata.StoreType)
                {
                    reason = "store-type-not-qualified";
                    return false;
                }

                if (!seen.Add(store))
                {
                    reason = "inheritance-store-cycle";
                    return false;
                }

                // A store that is evaluating or styling may hold half-updated effective values, so
                // the read is refused rather than reporting them.
                if (InProgress(metadata, store))
                {
                    reason = "value-store-in-progress";
                    return false;
                }

                // A null result is taken as no cached value in this store, and the search moves on
                // to the inheritance ancestor.
                object? effective = metadata.GetEffective
                    .Invoke(store, [Application.ActualThemeVariantProperty]);
                if (effective is not null)
                {
                    if (effective.GetType() != metadata.ThemeValueType)
                    {
                        reason = "theme-cache-type-not-qualified";
                        return false;
                    }

                    theme = (ThemeVariant?)metadata.ThemeValue.GetValue(effective);
                    return true;
                }

                store = metadata.InheritanceAncestor.GetValue(store)!;
            }

            // Leaving the loop with a store still set means the 32-hop limit was reached; a null
            // store means the chain ended. Example: a three-store chain with no cached theme ends
            // after three hops with store null and reports theme-value-not-cached.
            reason = store is null ? "theme-value-not-cached" : "inheritance-store-limit";
            return false;
        }
        catch (Exception error) when (PrivateBoundary(error))
        {
            reason = "private-details-unavailable";
            return false;
        }
    }

    /// <summary>
    /// Pages over the node's value frames in store order and builds one row per frame from offset
    /// onward, stopping at limit rows. The rows come from StyleRow. Failures return the Unavailable
    /// shape instead of throwing, so the caller always gets an object.
    /// </summary>
    internal static object Styles(
        AvaloniaObject node,
        int offset,
        int limit,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Dispatcher.UIThread.VerifyAccess();
        if (!ValidBounds(offset, limit))
        {
            return Unavailable("invalid-argument");
        }

        Metadata? metadata = s_metadata.Metadata;
        if (metadata is null)
        {
            return Unavailable(s_metadata.Reason!);
        }

        try
        {
            object store = metadata.Store.GetValue(node)!;
            if (store.GetType() != metadata.StoreType)
            {
                return Unavailable("store-type-not-qualified");
            }

            if (InProgress(metadata, store))
            {
                return Unavailable("value-store-in-progress");
            }

            // Generation and frame count are captured before enumeration so Unchanged can detect a
            // frame list that was rebuilt while rows were being built.
            int generation = (int)metadata.Generation.GetValue(store)!;
            IList frames = (IList)metadata.Frames.GetValue(store)!;
            int total = frames.Count;
            List<object> rows = new(limit);
            Budget budget = new(cancellationToken);
            // Computed once and handed to every StyleRow, where it redacts setter values and
            // suppresses selector text for the whole page.
            bool protectedNode = McpUiPropertyReader.Protected(node);
            int inspected = 0;
            // inspected also counts frames skipped below offset, so the MaximumFrames cap covers
            // the whole walk. Example: offset 10 and limit 5 over 40 frames visits indices 0 to
            // 14, leaves inspected at 15 and yields five rows.
            for (int index = 0; index < total && inspected < MaximumFrames; index++)
            {
                budget.Check();
                inspected++;
                if (index < offset)
                {
                    continue;
                }

                rows.Add(StyleRow(metadata, frames[index]!, index, protectedNode, budget));
                if (rows.Count == limit)
                {
                    break;
                }
            }

            budget.Check();
            // Rows are thrown away if the store started evaluating, changed generation or changed
            // frame count during the walk, so no mixed snapshot is returned.
            if (!Unchanged(metadata, store, frames, generation, total))
            {
                return Unavailable("value-store-changed");
            }

            // In the example above nextOffset is 15, below the total of 40, so the page is partial
            // and NextVisibleOffset is 15.
            int nextOffset = offset + rows.Count;
            bool partial = nextOffset < total;
            // Once nextOffset reaches MaximumFrames, no later call can reach the remaining frames
            // because the loop never counts past that many. No next offset is offered then, and
            // the result is flagged as only partly a snapshot.
            bool nextSnapshotGapUnknown = partial && nextOffset >= MaximumFrames;
            // The fixed flags tell the consumer these rows are frames present in the store. They
            // are not applied styles, are not sorted by specificity, and carry no binding details.
            return new
            {
                StylesSucceeded = true,
                Frames = rows,
                TotalVisibleFrames = total,
                NextVisibleOffset = partial && !nextSnapshotGapUnknown ? nextOffset : (int?)null,
                VisibleFramesInspected = inspected,
                UnitsVisited = budget.Visited,
                Truncated = budget.Truncated,
                PartiallyASnapshot = nextSnapshotGapUnknown,
                VisibleStyles = true,
                StructurallyInactive = true,
                AppliedStylesAvailable = false,
                SpecificitySortingAvailable = false,
                VisibleFramesAreNeverTreatedAsAppliedStyles = true,
                BindingMetadataAvailable = false
            };
        }
        catch (Exception error) when (PrivateBoundary(error))
        {
            return Unavailable("private-details-unavailable");
        }
    }

    /// <summary>
    /// Explains the source of one styled property on a node. It resolves the property by name, and
    /// optionally owner type name, through the property registry, reads the store's cached
    /// effective value, and traces its origin through inheritance stores or default metadata. It
    /// also lists the cached frame entries that may target it, paged by offset and limit over
    /// matching entries. Argument and lookup problems return error codes; framework or store
    /// conditions return a success carrying the Unavailable shape.
    /// </summary>
    internal static McpUiDiagnosticsResult Explain(
        AvaloniaObject node,
        string property,
        string? owner,
        int offset,
        int limit,
        CancellationToken cancellationToken,
        Func<AvaloniaObject, string>? sourceNodeId = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Dispatcher.UIThread.VerifyAccess();
        // Property names must be 1 to 256 characters; owner may be null, meaning any owner, but
        // otherwise is limited to 256.
        if (!ValidBounds(offset, limit)
            || property is null
            || property.Length is < 1 or > 256
            || owner?.Length > 256)
        {
            return Error("UI_INVALID_ARGUMENT");
        }

        // Sensitive names and protected nodes are stopped before any reflection or registry access
        // happens.
        if (McpUiSafeValue.IsSensitive(property) || McpUiPropertyReader.Protected(node))
        {
            return Error("UI_PROPERTY_PROTECTED");
        }

        Metadata? metadata = s_metadata.Metadata;
        if (metadata is null)
        {
            return McpUiDiagnosticsResult.Success(Unavailable(s_metadata.Reason!));
        }

        try
        {
            // Lookup outcomes are checked in order: busy or truncated registry becomes an
            // unavailable result, a second match becomes an ambiguity error, and no match becomes
            // not-found.
            PropertyLookup lookup = FindProperty(
                metadata,
                node.GetType(),
                property,
                owner,
                cancellationToken);
            if (lookup.Unavailable is not null)
            {
                return McpUiDiagnosticsResult.Success(Unavailable(lookup.Unavailable));
            }

            if (lookup.Ambiguous)
            {
                return Error("UI_PROPERTY_AMBIGUOUS");
            }

            AvaloniaProperty? selected = lookup.Property;
            if (selected is null)
            {
                return Error("UI_PROPERTY_NOT_FOUND");
            }

            // Direct properties are refused; only styled properties are looked up in the value
            // store here.
            if (selected.IsDirect)
            {
                return Error("UI_PROPERTY_DIRECT");
            }

            object store = metadata.Store.GetValue(node)!;
            if (store.GetType() != metadata.StoreType)
            {
                return McpUiDiagnosticsResult.Success(Unavailable("store-type-not-qualified"));
            }

            if (InProgress(metadata, store))
            {
                return McpUiDiagnosticsResult.Success(Unavailable("value-store-in-progress"));
            }

            int generation = (int)metadata.Generation.GetValue(store)!;
            IList frames = (IList)metadata.Frames.GetValue(store)!;
            int total = frames.Count;
            // The effective value is read once and passed to ReadCurrentOrigin as the first
            // store's value, so the resolution fields and the origin trace describe the same read.
            object? effective = metadata.GetEffective.Invoke(store, [selected]);
            OriginProof origin = ReadCurrentOrigin(
                metadata,
                node,
                selected,
                store,
                effective,
                cancellationToken);
            // Priorities, override and coercion flags are only read when an effective value
            // exists; otherwise they stay null or false.
            Avalonia.Data.BindingPriority? effectivePriority = effective is null
                ? null
                : (Avalonia.Data.BindingPriority)metadata.EffectivePriority.GetValue(effective)!;
            Avalonia.Data.BindingPriority? basePriority = effective is null
                ? null
                : (Avalonia.Data.BindingPriority)metadata.BasePriority.GetValue(effective)!;
            bool current = effective is not null
                && (bool)metadata.CurrentOverride.GetValue(effective)!;
            bool coerced = effective is not null
                && (bool)metadata.CoercedDefault.GetValue(effective)!;
            // These two entries are compared by reference with each frame entry below to mark
            // which one supplied the value or the base value.
            object? resolvedEntry = effective == null ? null : metadata.ValueEntry.GetValue(effective);
            object? baseEntry = effective == null ? null : metadata.BaseValueEntry.GetValue(effective);

            List<object> rows = new(limit);
            Budget budget = new(cancellationToken);
            int inspected = 0;
            int matching = 0;
            int opaque = 0;
            string? resolvedSource = null;
            string? currentOverrideSource = null;
            string? baseSource = null;
            bool resolvedIncluded = false;
            bool currentOverrideIncluded = false;
            bool baseIncluded = false;
            for (int index = 0; index < total && inspected < MaximumFrames; index++)
            {
                budget.Check();
                inspected++;
                object frame = frames[index]!;
                // Frames outside the Avalonia assembly, or not derived from ValueFrame, are
                // counted as opaque and skipped without reading their entries.
                if (!QualifiedFrame(metadata, frame))
                {
                    opaque++;
                    continue;
                }

                int count = (int)metadata.EntryCount.Invoke(frame, null)!;
                int inspectable = Math.Min(count, MaximumSettersPerFrame);
                for (int entryIndex = 0; entryIndex < inspectable; entryIndex++)
                {
                    // When the shared budget runs out, this frame's entry loop ends; the budget
                    // check after the frame then ends the frame loop too.
                    if (!budget.TryVisit())
                    {
                        break;
                    }

                    object entry = metadata.GetEntry.Invoke(frame, [entryIndex])!;
                    // Only entries whose runtime type is exactly Setter expose a target property.
                    // Every other entry is kept as a row whatever property it affects, and is
                    // counted in opaque.
                    bool setter = entry.GetType() == typeof(Setter);
                    AvaloniaProperty? setterProperty = setter
                        ? (AvaloniaProperty?)metadata.SetterProperty.GetValue(entry)
                        : null;
                    bool isResolved = ReferenceEquals(entry, resolvedEntry);
                    bool isBase = ReferenceEquals(entry, baseEntry);
                    // A Setter aimed at a different property is skipped before it counts as
                    // matching.
                    if (setter && !ReferenceEquals(setterProperty, selected))
                    {
                        continue;
                    }

                    if (!setter)
                    {
                        opaque++;
                    }

                    // IDs are built from frame and entry positions, so they identify an entry only
                    // within this snapshot.
                    string sourceId = $"frame-{index}/entry-{entryIndex}";
                    // The three flags split the cached value: resolved when the entry supplied a
                    // non-local value that is not marked as an overridden current value,
                    // current-override for that same entry when it is so marked, and base only
                    // under Animation priority for the base entry. Example: priority Style,
                    // current false, and entry equal to ValueEntry set only isResolvedSource.
                    bool isResolvedSource = effectivePriority != Avalonia.Data.BindingPriority.LocalValue
                        && !current
                        && isResolved;
                    bool isCurrentOverrideSource =
                        effectivePriority != Avalonia.Data.BindingPriority.LocalValue
                        && current
                        && isResolved;
                    bool isBaseSource = effectivePriority == Avalonia.Data.BindingPriority.Animation
                        && isBase;
                    // A source ID is recorded even when its row falls outside this page. The
                    // matching InPage flag is reset here and set again only after the row is
                    // actually added.
                    if (isResolvedSource)
                    {
                        resolvedSource = sourceId;
                        resolvedIncluded = false;
                    }

                    if (isCurrentOverrideSource)
                    {
                        currentOverrideSource = sourceId;
                        currentOverrideIncluded = false;
                    }

                    if (isBaseSource)
                    {
                        baseSource = sourceId;
                        baseIncluded = false;
                    }

                    // matching counts every entry reaching this point, including those before
                    // offset and those after a full page, so MatchingSetters is the total seen.
                    // Example: offset 3 and limit 2 add the fourth and fifth matches and only
                    // count the rest.
                    if (matching++ < offset || rows.Count == limit)
                    {
                        continue;
                    }

                    // protectedNode is passed as false because a protected node was already
                    // rejected and is checked again before returning; DeclarativeValue still
                    // redacts sensitive property names. Non-setter entries are listed with their
                    // value reported as not-read.
                    rows.Add(new
                    {
                        SourceId = sourceId,
                        StyleFrameId = $"frame-{index}",
                        FrameIndex = index,
                        EntryIndex = entryIndex,
                        EntryKind = SafeType(entry),
                        TargetProperty = setterProperty?.Name,
                        TargetOwnerType = setterProperty is null
                            ? null
                            : McpUiSafeValue.TypeName(setterProperty.OwnerType, true),
                        CachedTargetMatch = setter || isResolved || isBase,
                        Opaque = !setter,
                        SetterValue = setter
                            ? DeclarativeValue(
                                metadata,
                                (Setter)entry,
                                setterProperty,
                                false)
                            : new McpUiValue("not-read"),
                        FrameActivation = Activation(metadata, frame),
                        BindingMetadataAvailable = false,
                        FramePriority = ((Avalonia.Data.BindingPriority)
                            metadata.FramePriority.GetValue(frame)!).ToString(),
                        IsResolvedSource = isResolvedSource,
                        IsCurrentOverrideSource = isCurrentOverrideSource,
                        IsBaseSource = isBaseSource
                    });

                    if (isResolvedSource)
                    {
                        resolvedIncluded = true;
                    }

                    if (isCurrentOverrideSource)
                    {
                        currentOverrideIncluded = true;
                    }

                    if (isBaseSource)
                    {
                        baseIncluded = true;
                    }
                }

                // A frame longer than the per-frame cap means some entries were never looked at,
                // so the result cannot claim to be complete.
                if (count > inspectable)
                {
                    budget.Truncated = true;
                }

                // Visited only reaches MaximumEntries through TryVisit, which has already set
                // Truncated, so stopping here ends the walk with the budget reported as exhausted.
                if (budget.Visited == MaximumEntries)
                {
                    break;
                }
            }

            budget.Check();
            // The node-mapping callback runs only after the walk and only when an origin owner was
            // found; the request flag is reported either way.
            origin.Data.SourceNodeMappingRequested = sourceNodeId is not null;
            if (origin.Owner is not null && sourceNodeId is not null)
            {
                origin.Data.SourceNodeId = sourceNodeId(origin.Owner);
            }

            budget.Check();
            // The protection check is repeated because the callback and the reflection reads ran
            // in between; a node that became protected meanwhile gets no details.
            if (McpUiPropertyReader.Protected(node))
            {
                return Error("UI_PROPERTY_PROTECTED");
            }

            budget.Check();
            // Both the frame list and every store and default snapshot captured by the origin must
            // be unchanged; either change discards the whole result.
            if (!Unchanged(metadata, store, frames, generation, total) || !origin.IsCurrent())
            {
                return McpUiDiagnosticsResult.Success(Unavailable("value-store-changed"));
            }

            // partial is true only when the frame cap stopped the loop before the last frame;
            // truncated also includes per-frame caps and budget exhaustion.
            bool partial = inspected < total;
            bool truncated = partial || budget.Truncated;
            int nextOffset = offset + rows.Count;
            // Kind is chosen in priority order: no effective value, then an overridden current
            // value, then a local value, then whether the effective value names an entry. Example:
            // an effective value at Style priority, not overridden and with a ValueEntry, gives
            // cached-entry.
            string resolution = effective is null
                ? "cached-effective-unavailable"
                : current
                    ? "current-value-override"
                    : effectivePriority == Avalonia.Data.BindingPriority.LocalValue
                        ? "local-value"
                        : resolvedEntry is not null ? "cached-entry" : "cached-entry-unavailable";
            // NextOffset is set only when more matches were counted than this page reached and the
            // next offset is still below MaximumFrames.
            return McpUiDiagnosticsResult.Success(new
            {
                ValuesSucceeded = true,
                Property = selected.Name,
                OwnerType = McpUiSafeValue.TypeName(selected.OwnerType, true),
                IsAttachedProperty = false,
                Origin = origin.Data,
                Resolution = new
                {
                    EffectivePresent = effective is not null,
                    EffectivePriority = effectivePriority?.ToString(),
                    BasePriority = basePriority?.ToString(),
                    IsOverriddenCurrentValue = current,
                    IsCoercedDefaultValue = coerced,
                    Kind = resolution,
                    ResolvedSourceId = resolvedSource,
                    ResolvedSourceInPage = resolvedIncluded,
                    CurrentOverrideSourceId = currentOverrideSource,
                    CurrentOverrideSourceInPage = currentOverrideIncluded,
                    BaseSourceId = baseSource,
                    BaseSourceInPage = baseIncluded
                },
                Setters = rows,
                CachedEntriesOnly = true,
                MatchingSetters = matching,
                Complete = !truncated,
                NextOffset = nextOffset < matching && nextOffset < MaximumFrames
                    ? nextOffset
                    : (int?)null,
                FramesInspected = inspected,
                UnitsVisited = budget.Visited,
                BudgetExhausted = budget.Truncated,
                Partial = partial,
                OpaqueEntries = opaque,
                AllEntriesQualified = opaque == 0,
                ResolvedSourceFound = resolvedSource is not null,
                BindingMetadataAvailable = false,
                SpecificitySortingAvailable = false,
                PropertyExpressionBindingInstancesBypassed = true,
                BindingPathsProduced = false
            });
        }
        catch (Exception error) when (PrivateBoundary(error))
        {
            return McpUiDiagnosticsResult.Success(Unavailable("private-details-unavailable"));
        }
    }

    /// <summary>
    /// Builds one row for Styles. Frames that are not exactly StyleInstance become opaque rows with
    /// no setters. Otherwise setters are listed only when the frame's source is exactly Style or
    /// ControlTheme, drawing on the shared budget.
    /// </summary>
    private static object StyleRow(Metadata metadata, object frame, int index, bool protectedNode,
        Budget budget)
    {
        if (frame.GetType() != metadata.StyleInstanceType)
        {
            return new
            {
                Id = $"frame-{index}",
                FrameKind = "opaque-frame",
                TypeName = SafeType(frame),
                Evaluated = (bool?)null,
                IsActive = false,
                Opaque = true,
                Setters = Array.Empty<object>()
            };
        }

        object? source = metadata.StyleSource.GetValue(frame);
        // Exact type comparison excludes subclasses, whose setter collections might not be the
        // _setters field resolved in Metadata.
        bool declarative = source?.GetType() == typeof(Style)
            || source?.GetType() == typeof(ControlTheme);
        IList? rawSetters = declarative
            ? (IList)metadata.StyleSetters.GetValue(source)!
            : null;
        int total = rawSetters?.Count ?? 0;
        // Both the capacity and the loop bound use the per-frame cap, so at most 100 setters are
        // listed even when the budget still has room.
        List<object> setters = new(Math.Min(total, MaximumSettersPerFrame));
        for (int setterIndex = 0; setterIndex < Math.Min(total, MaximumSettersPerFrame);
            setterIndex++)
        {
            if (!budget.TryVisit())
            {
                break;
            }

            object rawSetter = rawSetters![setterIndex]!;
            // Entries that are not exactly Setter are listed with their type only; their value is
            // never read.
            if (rawSetter.GetType() != typeof(Setter))
            {
                setters.Add(new
                {
                    Opaque = true,
                    EntryKind = SafeType(rawSetter),
                    Value = new McpUiValue("not-read")
                });
                continue;
            }

            AvaloniaProperty? property = (AvaloniaProperty?)metadata.SetterProperty.GetValue(rawSetter);
            setters.Add(new
            {
                Property = property?.Name,
                OwnerType = property is null ? null : McpUiSafeValue.TypeName(property.OwnerType, true),
                Value = DeclarativeValue(metadata, (Setter)rawSetter, property, protectedNode),
                BindingMetadataAvailable = false
            });
        }

        // Fewer listed setters than declared means the per-frame cap or the budget cut the list.
        // That marks this row incomplete and the whole Styles result truncated.
        bool incompleteTotal = setters.Count < total;
        budget.Truncated |= incompleteTotal;
        CachedActivation activation = Activation(metadata, frame);
        // Selector text is produced only for an exact Style on an unprotected node; for
        // ControlTheme and other sources only the type name appears in SelectorDescription.
        return new
        {
            Id = $"frame-{index}",
            FrameKind = source?.GetType() == typeof(Style)
                ? "Style"
                : source?.GetType() == typeof(ControlTheme) ? "Theme" : "Unknown",
            activation.IsActive,
            Activation = activation,
            StructurallyInactive = false,
            Priority = ((Avalonia.Data.BindingPriority)
                metadata.FramePriority.GetValue(frame)!).ToString(),
            SelectorDescription = source is null ? null : SafeType(source),
            Selector = !protectedNode
                && source?.GetType() == typeof(Style)
                && metadata.StyleSelector.GetValue(source) is Selector selector
                ? McpUiSelectorDescription.Format(selector)
                : null,
            IdentityDisclosure = "safe-structural",
            Setters = setters,
            TotalDeclarativeSetters = declarative ? total : (int?)null,
            IncompleteCollection = incompleteTotal,
            Opaque = false,
            CollectionUnenumerated = !declarative
        };
    }

    /// <summary>
    /// Reports a setter's declared value through McpUiSafeValue, in check order: a protected node
    /// or sensitive property name gives redacted, a missing property gives not-read, and otherwise
    /// the value is encoded. Example: a setter on a property whose name IsSensitive flags is
    /// redacted before its value is read.
    /// </summary>
    private static McpUiValue DeclarativeValue(
        Metadata metadata,
        Setter setter,
        AvaloniaProperty? property,
        bool protectedNode)
    {
        if (protectedNode || property is not null && McpUiSafeValue.IsSensitive(property.Name))
        {
            return new McpUiValue("redacted");
        }

        if (property is null)
        {
            return new McpUiValue("not-read");
        }

        // DataContext values and AvaloniaObject values are not encoded; only their type name is
        // reported, under the opaque kind.
        object? value = metadata.SetterValue.GetValue(setter);
        return property.Name is not "DataContext" && value is not AvaloniaObject
            ? McpUiSafeValue.Encode(value)
            : new McpUiValue("opaque", TypeName: value is null ? null : SafeType(value));
    }

    /// <summary>
    /// Reports a frame's cached activation without evaluating anything. Non-StyleInstance frames
    /// and foreign activators give null with a reason, a missing activator means unconditional and
    /// active, and an activator with no cached value is not-evaluated.
    /// </summary>
    private static CachedActivation Activation(Metadata metadata, object frame)
    {
        if (frame.GetType() != metadata.StyleInstanceType)
        {
            return new CachedActivation(null, "opaque-frame");
        }

        object? activator = metadata.Activator.GetValue(frame);
        if (activator is null)
        {
            return new CachedActivation(true, "unconditional");
        }

        // The activator's _value field is only read from types in the Avalonia assembly that
        // derive from StyleActivatorBase, the type that declares that field.
        if (activator.GetType().Assembly != typeof(AvaloniaObject).Assembly
            || !metadata.ActivatorBaseType.IsInstanceOfType(activator))
        {
            return new CachedActivation(null, "opaque-activator");
        }

        // When the activator has cached a value, the frame's own _isActive flag is reported rather
        // than the activator's cached value.
        object? cached = metadata.ActivatorValue.GetValue(activator);
        return cached is null
            ? new CachedActivation(null, "not-evaluated")
            : new CachedActivation((bool)metadata.Active.GetValue(frame)!, "cached");
    }

    /// <summary>
    /// Resolves a property name against the global registry for the node's type and all its base
    /// types, across registered and then attached tables. Each property instance counts once. An
    /// optional owner type name narrows the matches, and a second distinct match makes the lookup
    /// ambiguous.
    /// </summary>
    private static PropertyLookup FindProperty(
        Metadata metadata,
        Type nodeType,
        string name,
        string? owner,
        CancellationToken cancellationToken)
    {
        AvaloniaPropertyRegistry registry = AvaloniaPropertyRegistry.Instance;
        // TryEnter returns at once instead of waiting, so a registry lock held on another thread
        // makes the lookup report busy rather than block the UI thread.
        object gate = metadata.RegistryGate.GetValue(registry)!;

        if (!Monitor.TryEnter(gate))
        {
            return new PropertyLookup(null, false, "property-registry-busy");
        }

        try
        {
            Dictionary<Type, Dictionary<int, AvaloniaProperty>> registered =
                (Dictionary<Type, Dictionary<int, AvaloniaProperty>>)
                metadata.Registered.GetValue(registry)!;
            Dictionary<Type, Dictionary<int, AvaloniaProperty>> attached =
                (Dictionary<Type, Dictionary<int, AvaloniaProperty>>)
                metadata.Attached.GetValue(registry)!;
            // The ancestry set is built first so each registry key can be tested in constant time;
            // a chain longer than MaximumTypeDepth abandons the lookup.
            HashSet<Type> ancestry = new(ReferenceEqualityComparer.Instance);
            for (Type? ancestor = nodeType; ancestor is not null; ancestor = ancestor.BaseType)
            {
                if (ancestry.Count == MaximumTypeDepth)
                {
                    return new PropertyLookup(null, false, "property-lookup-truncated");
                }

                ancestry.Add(ancestor);
            }

            HashSet<AvaloniaProperty> unique = new(ReferenceEqualityComparer.Instance);
            AvaloniaProperty? match = null;
            int entries = 0;
            int declaredTypes = 0;
            for (int table = 0; table < 2; table++)
            {
                Dictionary<Type, Dictionary<int, AvaloniaProperty>> map = table == 0 ? registered : attached;
                // The size check runs before enumerating each table, so the combined type count
                // stays within MaximumRegistryTypes. Example: 3,000 registered types leave room
                // for at most 1,096 attached ones.
                if (map.Count > MaximumRegistryTypes - declaredTypes)
                {
                    return new PropertyLookup(null, false, "property-registry-truncated");
                }

                foreach (KeyValuePair<Type, Dictionary<int, AvaloniaProperty>> typed in map)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    declaredTypes++;
                    // Keys must be ordinary runtime type objects, the same class as
                    // typeof(object).GetType(); any other System.Type implementation aborts the
                    // lookup.
                    if (typed.Key.GetType() != typeof(object).GetType())
                    {
                        return new PropertyLookup(null, false, "property-registry-opaque-type-key");
                    }

                    if (!ancestry.Contains(typed.Key))
                    {
                        continue;
                    }

                    Dictionary<int, AvaloniaProperty> values = typed.Value;
                    // The running entries total covers every ancestor table already read, so the
                    // cap applies to the node's whole ancestry, not to one type.
                    if (values.Count > MaximumProperties - entries)
                    {
                        return new PropertyLookup(null, false, "property-lookup-truncated");
                    }

                    foreach (AvaloniaProperty candidate in values.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        entries++;
                        // A property listed under several types or in both tables is only
                        // considered once; names compare ordinally, so case must match.
                        if (!unique.Add(candidate)
                            || !string.Equals(candidate.Name, name, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // owner is accepted when it equals either form McpUiSafeValue.TypeName
                        // produces for the property's owner type, with and without the flag
                        // argument.
                        if (owner is not null
                            && !string.Equals(
                                McpUiSafeValue.TypeName(candidate.OwnerType),
                                owner,
                                StringComparison.Ordinal)
                            && !string.Equals(
                                McpUiSafeValue.TypeName(candidate.OwnerType, true),
                                owner,
                                StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Returning on the second distinct match avoids scanning further, since
                        // any later match could not make the result unambiguous.
                        if (match is not null)
                        {
                            return new PropertyLookup(null, true, null);
                        }

                        match = candidate;
                    }
                }
            }

            return new PropertyLookup(match, false, null);
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    /// <summary>
    /// Unavailable, when set, takes precedence; otherwise Ambiguous, and then a null Property means
    /// no match was found.
    /// </summary>
    private readonly record struct PropertyLookup(
        AvaloniaProperty? Property,
        bool Ambiguous,
        string? Unavailable);

    /// <summary>
    /// Offset 0 to MaximumFrames and limit 1 to 200; anything else is reported as an invalid
    /// argument.
    /// </summary>
    private static bool ValidBounds(int offset, int limit)
        => offset is >= 0 and <= MaximumFrames && limit is >= 1 and <= 200;

    /// <summary>
    /// Only frames from the Avalonia assembly that derive from ValueFrame are enumerated, because
    /// EntryCount and GetEntry were resolved on that type.
    /// </summary>
    private static bool QualifiedFrame(Metadata metadata, object frame)
        => frame.GetType().Assembly == typeof(AvaloniaObject).Assembly
            && metadata.ValueFrameType.IsInstanceOfType(frame);

    /// <summary>
    /// Either counter being non-zero means the store is in the middle of evaluation or styling.
    /// </summary>
    private static bool InProgress(Metadata metadata, object store)
        => (int)metadata.Evaluating.GetValue(store)! != 0
            || (int)metadata.Styling.GetValue(store)! != 0;

    /// <summary>
    /// A store is treated as unchanged only if it is idle now, its frame generation matches the one
    /// captured, and the frame list still has the same length.
    /// </summary>
    private static bool Unchanged(
        Metadata metadata,
        object store,
        IList frames,
        int generation,
        int count)
        => !InProgress(metadata, store)
            && (int)metadata.Generation.GetValue(store)! == generation
            && frames.Count == count;

    private static string SafeType(object value)
        => McpUiSafeValue.TypeName(value.GetType(), true);

    /// <summary>
    /// The same failure shape is used by Styles and Explain, so consumers test StylesSucceeded or
    /// the UnavailableReason field in both.
    /// </summary>
    private static object Unavailable(string reason)
        => new
        {
            StylesSucceeded = false,
            UnavailableReason = reason,
            FailedClosed = true,
            AppliedStylesAvailable = false
        };

    /// <summary>
    /// Every error carries the same message; only the code says which check stopped the inspection.
    /// </summary>
    private static McpUiDiagnosticsResult Error(string code)
        => McpUiDiagnosticsResult.Error(
            code,
            "Property source inspection was not completed.");

    /// <summary>
    /// MemberAccessException also covers the MissingFieldException and MissingMethodException
    /// thrown by the metadata builders. OperationCanceledException is not listed, so cancellation
    /// always propagates.
    /// </summary>
    private static bool PrivateBoundary(Exception error)
        => error is MemberAccessException or TargetInvocationException
            or NotSupportedException or InvalidCastException or ArgumentException
            or TypeLoadException;

    /// <summary>
    /// Checks run cheapest first: the supported framework version, then dynamic-code support, then
    /// resolving every member, whose failure yields framework-members-not-qualified.
    /// </summary>
    private static (Metadata? Metadata, string? Reason) Qualify()
    {
        if (!McpAvalonia12Diagnostics.IsSupported)
        {
            return (null, "framework-version-not-qualified");
        }

        if (!System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported)
        {
            return (null, "native-aot-private-details-unqualified");
        }

        try
        {
            return (new Metadata(), null);
        }
        catch (Exception error) when (PrivateBoundary(error))
        {
            return (null, "framework-members-not-qualified");
        }
    }

    /// <summary>
    /// Finds where the property's current value lives. It walks from the node's store through
    /// inheritance ancestors and stops at the first store with a cached effective value. When none
    /// has one, or the property does not inherit, it falls back to default metadata through
    /// OriginDefaultSnapshot. Every store and default read is recorded in the proof so Explain can
    /// check later that none has changed.
    /// </summary>
    private static OriginProof ReadCurrentOrigin(
        Metadata metadata,
        AvaloniaObject node,
        AvaloniaProperty property,
        object store,
        object? effective,
        CancellationToken cancellationToken)
    {
        // The proof is created before any check so that even an unknown origin returns a populated
        // Data object.
        OriginProof proof = new(metadata, property, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        OriginMetadata? origin = s_originMetadata.Metadata;
        if (origin is null)
        {
            return proof.Unknown(s_originMetadata.Reason ?? "origin-metadata-unavailable");
        }

        try
        {
            // The Inherits flag is captured first so IsCurrent can detect it changing, and so the
            // walk knows whether to go past the first store.
            proof.CaptureInheritance(origin);
            HashSet<object> seen = new(ReferenceEqualityComparer.Instance);
            object? cursor = store;
            while (cursor is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The limit is tested before a store is added, so at most MaximumOriginStores
                // stores are ever snapshotted.
                if (seen.Count == MaximumOriginStores)
                {
                    return proof.Unknown("inheritance-store-limit");
                }

                if (cursor.GetType() != metadata.StoreType)
                {
                    return proof.Unknown("store-type-not-qualified");
                }

                if (!seen.Add(cursor))
                {
                    return proof.Unknown("inheritance-store-cycle");
                }

                if (InProgress(metadata, cursor))
                {
                    return proof.Unknown("value-store-in-progress");
                }

                AvaloniaObject? covered = origin.StoreOwner.GetValue(cursor) as AvaloniaObject;
                if (covered is null)
                {
                    return proof.Unknown("store-owner-unavailable");
                }

                // The first store must belong to the node itself; otherwise the reused effective
                // value would describe another object.
                if (seen.Count == 1 && !ReferenceEquals(covered, node))
                {
                    return proof.Unknown("store-owner-mismatch");
                }

                // Only the first hop reuses the effective value Explain already read; ancestor
                // stores are asked afresh for the same property.
                object? cachedEffective = seen.Count == 1
                    ? effective
                    : metadata.GetEffective.Invoke(cursor, [property]);
                OriginStoreSnapshot snapshot = new(metadata, origin, cursor, covered, cachedEffective);
                proof.Add(snapshot);
                OriginStoreRow row = new()
                {
                    Id = $"store-{seen.Count - 1}",
                    CachedStoreHop = seen.Count - 1,
                    OwnerType = McpUiSafeValue.TypeName(covered.GetType(), true),
                    EffectivePresent = cachedEffective is not null,
                    Priority = snapshot.Priority?.ToString(),
                    IsOverriddenCurrentValue = snapshot.Current,
                    IsCoercedDefaultValue = snapshot.CoercedDefault,
                    SelectedAsSource = cachedEffective is not null
                };
                proof.Data.Stores.Add(row);
                // The first store holding a value ends the walk. Hop 0 reports its own priority as
                // own-cache; a later hop reports Inherited priority as inherited-cache.
                if (cachedEffective is not null)
                {
                    proof.Data.Available = true;
                    proof.Data.Kind = seen.Count == 1 ? "own-cache" : "inherited-cache";
                    proof.Data.ResolvedPriority = seen.Count == 1
                        ? snapshot.Priority?.ToString()
                        : BindingPriority.Inherited.ToString();
                    proof.Data.SourceStoreId = row.Id;
                    proof.Data.SourceOwnerType = row.OwnerType;
                    proof.Owner = covered;
                    return proof;
                }

                // A property that does not inherit is resolved from the node's own store or from
                // defaults, never from an ancestor.
                if (!proof.Data.PropertyInherits)
                {
                    break;
                }

                cursor = snapshot.Next;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Reaching here means no store holds a cached value, so the default value source is
            // described instead.
            OriginDefaultSnapshot @default = new(origin, property, node, cancellationToken);
            proof.Default = @default;
            string? defaultReason = @default.Reason;
            if (defaultReason is not null)
            {
                return proof.Unknown(defaultReason);
            }

            proof.Data.Available = true;
            // Kind says whether the property's single cached default applied or the default came
            // from type metadata; either way priority is Unset.
            proof.Data.Kind = @default.SingleDefault
                ? "default-single-cache" : "default-type-metadata";
            proof.Data.ResolvedPriority = BindingPriority.Unset.ToString();
            proof.Data.SourceOwnerType = McpUiSafeValue.TypeName(node.GetType(), true);
            proof.Data.DefaultMetadata = @default.Description;
            proof.Owner = node;
            return proof;
        }
        catch (Exception error) when (OriginBoundary(error))
        {
            return proof.Unknown("private-details-unavailable");
        }
    }

    /// <summary>
    /// InvalidOperationException is added for origins because OriginMapSnapshot throws it, and
    /// dictionary enumeration throws it when a map is modified mid-walk.
    /// </summary>
    private static bool OriginBoundary(Exception error)
        => PrivateBoundary(error) || error is InvalidOperationException;

    /// <summary>
    /// Mirrors Qualify for the origin members, with its own reason so a failure here only affects
    /// origin reporting.
    /// </summary>
    private static (OriginMetadata? Metadata, string? Reason) QualifyOrigin()
    {
        if (!McpAvalonia12Diagnostics.IsSupported)
        {
            return (null, "framework-version-not-qualified");
        }

        if (!System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported)
        {
            return (null, "native-aot-private-details-unqualified");
        }

        try
        {
            return (new OriginMetadata(), null);
        }
        catch (Exception error) when (OriginBoundary(error))
        {
            return (null, "origin-framework-members-not-qualified");
        }
    }

    /// <summary>
    /// Collects the store and default snapshots taken during one origin trace, with the Data they
    /// produce. IsCurrent can then recheck every captured read after Explain finishes its frame
    /// walk.
    /// </summary>
    private sealed class OriginProof(
        Metadata metadata,
        AvaloniaProperty property,
        CancellationToken cancellationToken)
    {
        private readonly List<OriginStoreSnapshot> _stores = [];
        private OriginMetadata? _origin;
        private bool _inherits;
        internal OriginData Data { get; } = new();
        internal AvaloniaObject? Owner { get; set; }
        internal OriginDefaultSnapshot? Default { get; set; }

        internal void Add(OriginStoreSnapshot store) => _stores.Add(store);

        internal void CaptureInheritance(OriginMetadata origin)
        {
            _origin = origin;
            _inherits = (bool)origin.Inherits.GetValue(property)!;
            Data.PropertyInherits = _inherits;
        }

        /// <summary>
        /// Clears the resolved fields but keeps Stores rows, PropertyInherits and the captured
        /// snapshots, so stores already visited are still reported and still rechecked.
        /// </summary>
        internal OriginProof Unknown(string reason)
        {
            Data.Available = false;
            Data.Kind = "unknown";
            Data.UnavailableReason = reason;
            Data.ResolvedPriority = null;
            Data.SourceStoreId = null;
            Data.SourceOwnerType = null;
            Data.DefaultMetadata = null;
            Owner = null;
            return this;
        }

        /// <summary>
        /// Any expected reflection failure during the recheck counts as a change, so Explain
        /// reports value-store-changed rather than throwing.
        /// </summary>
        internal bool IsCurrent()
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_origin is not null && (bool)_origin.Inherits.GetValue(property)! != _inherits)
                {
                    return false;
                }

                foreach (OriginStoreSnapshot store in _stores)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!store.IsCurrent(metadata, property))
                    {
                        return false;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Default is null when a store supplied the value, in which case only the store
                // snapshots matter.
                return Default?.IsCurrent(cancellationToken) ?? true;
            }
            catch (Exception error) when (OriginBoundary(error))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Public properties form the Origin part of Explain's result; members without setters keep
    /// fixed values.
    /// </summary>
    private sealed class OriginData
    {
        public bool Available { get; set; }
        public string? UnavailableReason { get; set; }
        public bool ValueRead { get; }
        public bool HistoricalDeclarationOriginAvailable { get; }
        public string Kind { get; set; } = "unknown";
        public string? ResolvedPriority { get; set; }
        public string? SourceStoreId { get; set; }
        public string? SourceOwnerType { get; set; }
        public string? SourceNodeId { get; set; }
        public bool SourceNodeMappingRequested { get; set; }
        public List<OriginStoreRow> Stores { get; } = [];
        public bool PropertyInherits { get; set; }
        public OriginDefaultDescription? DefaultMetadata { get; set; }
        public bool CachedStoreHopsAreTreeDepth { get; } = false;
        public bool DefaultMetadataCacheWritten { get; } = false;
        public string Consistency { get; } =
            "bounded-cached-resolution-snapshot; node-mapping-is-current";
    }

    /// <summary>
    /// One row per store visited during the origin walk, numbered by hop from the node's own store.
    /// </summary>
    private sealed class OriginStoreRow
    {
        public required string Id { get; init; }
        public int CachedStoreHop { get; init; }
        public required string OwnerType { get; init; }
        public bool EffectivePresent { get; init; }
        public string? Priority { get; init; }
        public bool IsOverriddenCurrentValue { get; init; }
        public bool IsCoercedDefaultValue { get; init; }
        public bool SelectedAsSource { get; init; }
    }

    /// <summary>
    /// Describes which metadata branch produced the default, with safe type names only; the default
    /// value itself is never read.
    /// </summary>
    private sealed class OriginDefaultDescription
    {
        public required string Branch { get; init; }
        public string? MetadataType { get; init; }
        public string? MetadataLookupType { get; init; }
        public string? RegisteredHostType { get; init; }
        public bool DefaultValueRead { get; }
        public bool DeclarationOriginAvailable { get; } = false;
    }

    /// <summary>
    /// Records every identity and counter of one store that the origin result depends on, so
    /// IsCurrent can tell whether the store or its effective value moved since the walk.
    /// </summary>
    private sealed class OriginStoreSnapshot
    {
        private readonly OriginMetadata _origin;
        private readonly object _store;
        private readonly AvaloniaObject _owner;
        private readonly object? _effective;
        private readonly object _frames;
        private readonly int _generation;
        private readonly int _frameCount;
        private readonly BindingPriority? _basePriority;
        private readonly object? _valueEntry;
        private readonly object? _baseEntry;

        internal object? Next { get; }
        internal BindingPriority? Priority { get; }
        internal bool Current { get; }
        internal bool CoercedDefault { get; }

        internal OriginStoreSnapshot(
            Metadata metadata,
            OriginMetadata origin,
            object store,
            AvaloniaObject owner,
            object? effective)
        {
            _origin = origin;
            _store = store;
            _owner = owner;
            _effective = effective;
            Next = metadata.InheritanceAncestor.GetValue(store);
            _frames = metadata.Frames.GetValue(store)!;
            // The frames object must be exactly the resolved list type, so casting it to IList and
            // counting matches the layout read elsewhere; otherwise NotSupportedException ends the
            // trace as unknown.
            if (_frames.GetType() != metadata.Frames.FieldType)
            {
                throw new NotSupportedException();
            }

            _frameCount = ((IList)_frames).Count;
            _generation = (int)metadata.Generation.GetValue(store)!;
            if (effective is not null)
            {
                Priority = (BindingPriority)metadata.EffectivePriority.GetValue(effective)!;
                _basePriority = (BindingPriority)metadata.BasePriority.GetValue(effective)!;
                Current = (bool)metadata.CurrentOverride.GetValue(effective)!;
                CoercedDefault = (bool)metadata.CoercedDefault.GetValue(effective)!;
                _valueEntry = metadata.ValueEntry.GetValue(effective);
                _baseEntry = metadata.BaseValueEntry.GetValue(effective);
            }
        }

        /// <summary>
        /// Checks in order that the store is idle, still owned by the same node, still that node's
        /// store, and has the same ancestor, frame list, generation, frame count and effective
        /// value object. When an effective value existed, its priorities, flags and entries must
        /// also be unchanged.
        /// </summary>
        internal bool IsCurrent(Metadata metadata, AvaloniaProperty property)
        {
            if (InProgress(metadata, _store)
                || !ReferenceEquals(_origin.StoreOwner.GetValue(_store), _owner)
                || !ReferenceEquals(metadata.Store.GetValue(_owner), _store)
                || !ReferenceEquals(metadata.InheritanceAncestor.GetValue(_store), Next)
                || !ReferenceEquals(metadata.Frames.GetValue(_store), _frames)
                || (int)metadata.Generation.GetValue(_store)! != _generation
                || ((IList)_frames).Count != _frameCount
                || !ReferenceEquals(
                    metadata.GetEffective.Invoke(_store, [property]),
                    _effective))
            {
                return false;
            }

            if (_effective is not null)
            {
                return Priority == (BindingPriority)metadata.EffectivePriority.GetValue(_effective)!
                    && _basePriority == (BindingPriority)metadata.BasePriority.GetValue(_effective)!
                    && Current == (bool)metadata.CurrentOverride.GetValue(_effective)!
                    && CoercedDefault == (bool)metadata.CoercedDefault.GetValue(_effective)!
                    && ReferenceEquals(metadata.ValueEntry.GetValue(_effective), _valueEntry)
                    && ReferenceEquals(metadata.BaseValueEntry.GetValue(_effective), _baseEntry);
            }

            return true;
        }
    }

    /// <summary>
    /// Chooses the metadata that supplies a StyledProperty&lt;T&gt; default and snapshots every
    /// field and map it read. When the property's single default value is set, that wins.
    /// Otherwise, in order, come single metadata shared with the default, single-host metadata
    /// matching the node, an exact-type cache entry, the nearest base-type override, and finally
    /// the default metadata. Reason is set on any failure, and Description only on success.
    /// </summary>
    private sealed class OriginDefaultSnapshot
    {
        private readonly OriginMetadata _metadata;
        private readonly AvaloniaProperty _property;
        private readonly FieldInfo? _singleDefault;
        private readonly FieldInfo? _hasValue;
        private readonly AvaloniaPropertyMetadata? _defaultMetadata;
        private readonly AvaloniaPropertyMetadata? _singleMetadata;
        private readonly Type? _host;
        private readonly bool _hostRead;
        private readonly AvaloniaPropertyMetadata? _selected;
        private readonly bool? _selectedReadOnly;
        private readonly List<OriginMapSnapshot> _maps = [];
        private int _entries;

        internal bool SingleDefault { get; }
        internal string? Reason { get; private set; }
        internal OriginDefaultDescription? Description { get; private set; }

        internal OriginDefaultSnapshot(
            OriginMetadata metadata,
            AvaloniaProperty property,
            AvaloniaObject owner,
            CancellationToken cancellationToken)
        {
            _metadata = metadata;
            _property = property;
            Type propertyType = property.GetType();
            // Only StyledProperty<T> itself is qualified, because the _singleDefaultValue field is
            // resolved on the closed generic type.
            if (!propertyType.IsConstructedGenericType
                || propertyType.GetGenericTypeDefinition() != typeof(StyledProperty<>))
            {
                Reason = "property-type-not-qualified";
                return;
            }

            Type valueType = propertyType.GenericTypeArguments[0];
            Type optional = typeof(Optional<>).MakeGenericType(valueType);
            // Both fields are resolved per value type, since Optional<T> and the property's
            // generic type differ for each T.
            _singleDefault = OriginMetadata.Field(propertyType, "_singleDefaultValue", optional);
            _hasValue = OriginMetadata.Auto(optional, nameof(Optional<object>.HasValue), typeof(bool));
            SingleDefault = HasSingleDefault();

            // With a single cached default no metadata is consulted, and IsCurrent only rechecks
            // this flag.
            if (SingleDefault)
            {
                Description = new OriginDefaultDescription { Branch = "single-default-cache" };
                return;
            }

            _defaultMetadata = metadata.Default.GetValue(property) as AvaloniaPropertyMetadata;
            _singleMetadata = metadata.Single.GetValue(property) as AvaloniaPropertyMetadata;
            Type lookupType = owner.GetType();
            string branch = "property-default-metadata";
            Type? registeredHost = null;
            if (_defaultMetadata is null)
            {
                Reason = "default-metadata-unavailable";
                return;
            }

            // Same single and default metadata means there is one metadata for every type. A
            // different single metadata applies only when the node is an instance of its host
            // type; otherwise the default metadata is used.
            if (ReferenceEquals(_singleMetadata, _defaultMetadata))
            {
                _selected = _defaultMetadata;
                branch = "single-default-metadata";
            }
            else if (_singleMetadata is not null)
            {
                _hostRead = true;
                _host = metadata.Host.GetValue(property) as Type;
                // The host must be an ordinary runtime type object, the same test FindProperty
                // applies to registry keys.
                if (_host is null || _host.GetType() != typeof(object).GetType())
                {
                    Reason = "metadata-host-type-not-qualified";
                    return;
                }

                if (_host.IsInstanceOfType(owner))
                {
                    _selected = _singleMetadata;
                    registeredHost = _host;
                    branch = "single-host-metadata";
                }
                else
                {
                    _selected = _defaultMetadata;
                }
            }
            else
            {
                // The cache is scanned for the node's exact type. A failed ReadMap has already set
                // Reason, so returning null is enough here.
                OriginMapSnapshot? cache = ReadMap(metadata.Cache, cancellationToken);
                if (cache is null)
                {
                    return;
                }

                bool found = false;
                foreach (KeyValuePair<Type, AvaloniaPropertyMetadata> entry in cache.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The scan runs over the copied entries, so the chosen metadata comes from the
                    // same snapshot that IsCurrent later compares entry by entry.
                    if (!ReferenceEquals(entry.Key, lookupType))
                    {
                        continue;
                    }

                    found = true;
                    _selected = entry.Value;
                    branch = "type-cache";
                    break;
                }

                // A cache entry whose value is null is treated as unqualified metadata rather than
                // as a miss.
                if (found && _selected is null)
                {
                    Reason = "metadata-type-not-qualified";
                    return;
                }

                if (!found)
                {
                    OriginMapSnapshot? overrides = ReadMap(metadata.Overrides, cancellationToken);
                    if (overrides is null)
                    {
                        return;
                    }

                    // Each ancestor maps to its distance from the node's type: the type itself is
                    // 0 and its base is 1. An override registered at distances 1 and 3 selects the
                    // one at 1.
                    Dictionary<Type, int> ancestry = new(ReferenceEqualityComparer.Instance);
                    for (Type? type = lookupType; type is not null; type = type.BaseType)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (ancestry.Count == MaximumTypeDepth)
                        {
                            Reason = "type-ancestry-limit";
                            return;
                        }

                        ancestry.Add(type, ancestry.Count);
                    }

                    int bestDepth = int.MaxValue;
                    foreach (KeyValuePair<Type, AvaloniaPropertyMetadata> entry in overrides.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (ancestry.TryGetValue(entry.Key, out int depth) && depth < bestDepth)
                        {
                            bestDepth = depth;
                            _selected = entry.Value;
                            registeredHost = entry.Key;
                            branch = "type-override";
                        }
                    }

                    // No override anywhere in the ancestry falls back to the property's default
                    // metadata.
                    if (bestDepth == int.MaxValue)
                    {
                        _selected = _defaultMetadata;
                    }
                }
            }

            // The selected metadata must be a StyledPropertyMetadata<T> for the same T, whatever
            // branch chose it.
            Type metadataType = typeof(StyledPropertyMetadata<>).MakeGenericType(valueType);
            if (_selected is null || !metadataType.IsInstanceOfType(_selected))
            {
                Reason = "metadata-type-not-qualified";
                return;
            }

            // The DefaultValue getter must be declared on that type and be non-virtual and
            // non-static; a different getter shape stops the description.
            PropertyInfo? accessor = metadataType.GetProperty(
                nameof(StyledPropertyMetadata<object>.DefaultValue),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            MethodInfo? getter = accessor?.GetMethod;
            if (getter is null || getter.IsVirtual || getter.IsStatic)
            {
                Reason = "metadata-accessor-not-qualified";
                return;
            }

            // Only read-only metadata is described; the flag is stored so IsCurrent can detect a
            // later change.
            _selectedReadOnly = (bool)metadata.ReadOnly.GetValue(_selected)!;
            if (!_selectedReadOnly.Value)
            {
                Reason = "metadata-not-readonly";
                return;
            }

            Description = new OriginDefaultDescription
            {
                Branch = branch,
                MetadataType = McpUiSafeValue.TypeName(_selected.GetType(), true),
                MetadataLookupType = McpUiSafeValue.TypeName(lookupType, true),
                RegisteredHostType = registeredHost is null
                    ? null
                    : McpUiSafeValue.TypeName(registeredHost, true)
            };
        }

        /// <summary>
        /// Reads the HasValue flag of the property's Optional&lt;T&gt; single default; both fields
        /// must already be resolved.
        /// </summary>
        private bool HasSingleDefault()
            => (bool)_hasValue!.GetValue(_singleDefault!.GetValue(_property)!)!;

        /// <summary>
        /// Copies one metadata map after checking that it has the expected type and a
        /// reference-identity comparer and fits in the remaining entry budget. Each failure sets
        /// Reason and returns null. Successful copies are kept for IsCurrent.
        /// </summary>
        private OriginMapSnapshot? ReadMap(FieldInfo field, CancellationToken cancellationToken)
        {
            if (field.GetValue(_property) is not Dictionary<Type, AvaloniaPropertyMetadata> map)
            {
                Reason = "metadata-map-unavailable";
                return null;
            }

            if (!ReferenceEquals(map.Comparer, ReferenceEqualityComparer.Instance))
            {
                Reason = "metadata-comparer-not-qualified";
                return null;
            }

            // The budget is shared by every map read for this property. Example: a cache copy of
            // 1,000 entries leaves room for an override map of at most 3,096.
            if (map.Count > MaximumOriginMetadataEntries - _entries)
            {
                Reason = "metadata-entry-limit";
                return null;
            }

            OriginMapSnapshot snapshot = new(field, map, MaximumOriginMetadataEntries - _entries,
                cancellationToken);
            _entries += snapshot.Entries.Count;
            _maps.Add(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Resolved fields are null only when the property type did not qualify, in which case no
        /// default reads were made and nothing can have changed.
        /// </summary>
        internal bool IsCurrent(CancellationToken cancellationToken)
        {
            if (_singleDefault is null || _hasValue is null)
            {
                return true;
            }

            if (HasSingleDefault() != SingleDefault)
            {
                return false;
            }

            if (SingleDefault)
            {
                return true;
            }

            // Default, single and host fields must still hold the same objects; the host is only
            // compared when it was actually read.
            if (!ReferenceEquals(_metadata.Default.GetValue(_property), _defaultMetadata)
                || !ReferenceEquals(_metadata.Single.GetValue(_property), _singleMetadata)
                || (_hostRead && !ReferenceEquals(_metadata.Host.GetValue(_property), _host)))
            {
                return false;
            }

            foreach (OriginMapSnapshot map in _maps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!map.IsCurrent(_property, cancellationToken))
                {
                    return false;
                }
            }

            // When the selection stopped before the read-only check, there is nothing more to
            // compare; otherwise the selected metadata's IsReadOnly flag must be unchanged.
            return _selectedReadOnly is null
                || (_selected is not null
                    && (bool)_metadata.ReadOnly.GetValue(_selected)! == _selectedReadOnly.Value);
        }
    }

    /// <summary>
    /// Copies one Type-to-metadata map in enumeration order, so IsCurrent can confirm the live map
    /// still has the same keys and values in the same order.
    /// </summary>
    private sealed class OriginMapSnapshot
    {
        private readonly FieldInfo _field;
        private readonly Dictionary<Type, AvaloniaPropertyMetadata> _map;
        internal List<KeyValuePair<Type, AvaloniaPropertyMetadata>> Entries { get; }

        internal OriginMapSnapshot(
            FieldInfo field,
            Dictionary<Type, AvaloniaPropertyMetadata> map,
            int maximumEntries,
            CancellationToken cancellationToken)
        {
            _field = field;
            _map = map;
            Entries = new(map.Count);
            foreach (KeyValuePair<Type, AvaloniaPropertyMetadata> entry in map)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Going past the budget from ReadMap throws NotSupportedException, which the
                // origin boundary turns into an unknown origin.
                if (Entries.Count == maximumEntries)
                {
                    throw new NotSupportedException();
                }

                Entries.Add(entry);
            }

            // A count differing from the entries enumerated means the map changed during the copy;
            // InvalidOperationException is caught by OriginBoundary.
            if (Entries.Count != map.Count)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The field must still hold the same map object with the same count and comparer, and
        /// enumeration must yield the same key and value instances at each position.
        /// </summary>
        internal bool IsCurrent(AvaloniaProperty property, CancellationToken cancellationToken)
        {
            if (!ReferenceEquals(_field.GetValue(property), _map)
                || _map.Count != Entries.Count
                || !ReferenceEquals(_map.Comparer, ReferenceEqualityComparer.Instance))
            {
                return false;
            }

            int index = 0;
            foreach (KeyValuePair<Type, AvaloniaPropertyMetadata> current in _map)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (index == Entries.Count || !ReferenceEquals(current.Key, Entries[index].Key)
                    || !ReferenceEquals(current.Value, Entries[index].Value))
                {
                    return false;
                }

                index++;
            }

            return index == Entries.Count;
        }
    }

    /// <summary>
    /// Resolves the members used only for origin tracing: the store's owner, property inheritance,
    /// the default, single, host, override and cache metadata fields, and the metadata read-only
    /// flag. A missing member throws, and QualifyOrigin reports that.
    /// </summary>
    private sealed class OriginMetadata
    {
        private const BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.DeclaredOnly;
        internal readonly FieldInfo StoreOwner;
        internal readonly FieldInfo Inherits =
            Auto(typeof(AvaloniaProperty), nameof(AvaloniaProperty.Inherits), typeof(bool));
        internal readonly FieldInfo Default = Field(
            typeof(AvaloniaProperty),
            "_defaultMetadata",
            typeof(AvaloniaPropertyMetadata));
        internal readonly FieldInfo Single = Field(
            typeof(AvaloniaProperty),
            "_singleMetadata",
            typeof(AvaloniaPropertyMetadata));
        internal readonly FieldInfo Host = Field(typeof(AvaloniaProperty), "_singleHostType", typeof(Type));
        internal readonly FieldInfo Overrides = Field(
            typeof(AvaloniaProperty),
            "_metadata",
            typeof(Dictionary<Type, AvaloniaPropertyMetadata>));
        internal readonly FieldInfo Cache = Field(
            typeof(AvaloniaProperty),
            "_metadataCache",
            typeof(Dictionary<Type, AvaloniaPropertyMetadata>));
        internal readonly FieldInfo ReadOnly =
            Auto(typeof(AvaloniaPropertyMetadata), nameof(AvaloniaPropertyMetadata.IsReadOnly), typeof(bool));

        /// <summary>
        /// StoreOwner is resolved in the constructor because it needs the ValueStore type loaded
        /// from the Avalonia assembly, and that load throws if the type is absent.
        /// </summary>
        internal OriginMetadata()
        {
            Type store = typeof(AvaloniaObject).Assembly.GetType(
                "Avalonia.PropertyStore.ValueStore",
                throwOnError: true)!;
            StoreOwner = Auto(store, "Owner", typeof(AvaloniaObject));
        }

        /// <summary>
        /// Resolves an auto-property's backing field by its &lt;Name&gt;k__BackingField name, with
        /// the same type checks as Field.
        /// </summary>
        internal static FieldInfo Auto(Type owner, string name, Type type)
            => Field(owner, $"<{name}>k__BackingField", type);

        /// <summary>
        /// Only a declared, non-static, non-public field of exactly the expected type qualifies;
        /// anything else throws MissingFieldException.
        /// </summary>
        internal static FieldInfo Field(Type owner, string name, Type type)
        {
            FieldInfo? field = owner.GetField(name, Fields);
            return field?.FieldType == type && !field.IsStatic
                ? field
                : throw new MissingFieldException();
        }
    }

    /// <summary>
    /// IsActive is null whenever activation cannot be read from cached state; Kind says which case
    /// applied.
    /// </summary>
    private sealed record CachedActivation(bool? IsActive, string Kind);

    /// <summary>
    /// One budget is shared by every frame in a call, so MaximumEntries bounds the whole Styles or
    /// Explain walk rather than each frame.
    /// </summary>
    private sealed class Budget(CancellationToken cancellationToken)
    {
        internal int Visited { get; private set; }
        internal bool Truncated { get; set; }

        internal void Check()
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Each visit also checks cancellation; at the cap it records truncation and refuses,
        /// leaving Visited at exactly MaximumEntries.
        /// </summary>
        internal bool TryVisit()
        {
            Check();
            if (Visited == MaximumEntries)
            {
                Truncated = true;
                return false;
            }

            Visited++;
            return true;
        }
    }

    /// <summary>
    /// Resolves every value-store, frame, effective-value, style, setter and registry member that
    /// the inspections read. Any member that is missing or has the wrong shape makes the
    /// constructor throw, and Qualify then disables inspection.
    /// </summary>
    private sealed class Metadata
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.DeclaredOnly;

        internal readonly FieldInfo Store;
        internal readonly FieldInfo Frames;
        internal readonly FieldInfo Evaluating;
        internal readonly FieldInfo Generation;
        internal readonly FieldInfo Styling;
        internal readonly MethodInfo GetEffective;
        internal readonly MethodInfo EntryCount;
        internal readonly MethodInfo GetEntry;
        internal readonly FieldInfo FramePriority;
        internal readonly FieldInfo EffectivePriority;
        internal readonly FieldInfo BasePriority;
        internal readonly FieldInfo ValueEntry;
        internal readonly FieldInfo BaseValueEntry;
        internal readonly FieldInfo CurrentOverride;
        internal readonly FieldInfo CoercedDefault;
        internal readonly FieldInfo StyleSource;
        internal readonly FieldInfo Activator;
        internal readonly FieldInfo Active;
        internal readonly FieldInfo ActivatorValue;
        internal readonly FieldInfo StyleSetters;
        internal readonly FieldInfo StyleSelector;
        internal readonly FieldInfo SetterProperty;
        internal readonly FieldInfo SetterValue;
        internal readonly FieldInfo RegistryGate;
        internal readonly FieldInfo Registered;
        internal readonly FieldInfo Attached;
        internal readonly Type ThemeValueType;
        internal readonly FieldInfo ThemeValue;
        internal readonly FieldInfo InheritanceAncestor;
        /// <summary>
        /// These field initializers run before the constructor body, so the constructor can already
        /// use StoreType, ValueFrameType, StyleInstanceType and ActivatorBaseType.
        /// </summary>
        internal readonly Type StoreType = FrameworkType("Avalonia.PropertyStore.ValueStore");
        internal readonly Type ValueFrameType = FrameworkType("Avalonia.PropertyStore.ValueFrame");
        internal readonly Type StyleInstanceType = FrameworkType("Avalonia.Styling.StyleInstance");
        internal readonly Type ActivatorBaseType =
            FrameworkType("Avalonia.Styling.Activators.StyleActivatorBase");

        internal Metadata()
        {
            Type valueType = FrameworkType("Avalonia.PropertyStore.EffectiveValue");
            Type entryType = FrameworkType("Avalonia.PropertyStore.IValueEntry");
            Store = Field(
                typeof(AvaloniaObject),
                "_values",
                StoreType);
            Frames = Field(
                StoreType,
                "_frames",
                typeof(List<>).MakeGenericType(ValueFrameType));
            Evaluating = Field(StoreType, "_isEvaluating", typeof(int));
            Generation = Field(StoreType, "_frameGeneration", typeof(int));
            Styling = Field(StoreType, "_styling", typeof(int));
            GetEffective = Method(
                StoreType,
                "GetEffectiveValue",
                valueType,
                [typeof(AvaloniaProperty)]);
            EntryCount = Method(ValueFrameType, "get_EntryCount", typeof(int), []);
            GetEntry = Method(ValueFrameType, "GetEntry", entryType, [typeof(int)]);
            FramePriority = Auto(ValueFrameType, "Priority", typeof(Avalonia.Data.BindingPriority));
            EffectivePriority = Auto(valueType, "Priority",
                typeof(Avalonia.Data.BindingPriority));
            BasePriority = Auto(
                valueType,
                "BasePriority",
                typeof(Avalonia.Data.BindingPriority));
            ValueEntry = Auto(valueType, "ValueEntry", entryType);
            BaseValueEntry = Auto(
                valueType,
                "BaseValueEntry",
                entryType);
            CurrentOverride = Auto(
                valueType,
                "IsOverridenCurrentValue",
                typeof(bool));
            CoercedDefault = Auto(
                valueType,
                "IsCoercedDefaultValue",
                typeof(bool));
            StyleSource = Auto(
                StyleInstanceType,
                "Source",
                typeof(IStyle));
            Activator = Field(
                StyleInstanceType,
                "_activator",
                FrameworkType("Avalonia.Styling.Activators.IStyleActivator"));
            Active = Field(StyleInstanceType, "_isActive", typeof(bool));
            ActivatorValue = Field(ActivatorBaseType, "_value", typeof(bool?));
            StyleSetters = Field(typeof(StyleBase), "_setters", typeof(List<SetterBase>));
            StyleSelector = Field(typeof(Style), "_selector", typeof(Selector));
            SetterProperty = Auto(typeof(Setter), nameof(Setter.Property), typeof(AvaloniaProperty));
            SetterValue = Field(typeof(Setter), "_value", typeof(object));
            RegistryGate = Field(
                typeof(AvaloniaPropertyRegistry),
                "_unregisteringLocker",
                typeof(object));
            Type registryType = typeof(Dictionary<Type, Dictionary<int, AvaloniaProperty>>);
            Registered = Field(typeof(AvaloniaPropertyRegistry), "_registered", registryType);
            Attached = Field(typeof(AvaloniaPropertyRegistry), "_attached", registryType);
            // The open generic EffectiveValue type is closed over ThemeVariant so
            // TryReadCachedThemeVariant can require that exact runtime type before reading its
            // Value.
            Type effectiveValueType = FrameworkType("Avalonia.PropertyStore.EffectiveValue`1");
            ThemeValueType = effectiveValueType.MakeGenericType(typeof(ThemeVariant));
            ThemeValue = Auto(ThemeValueType, "Value",
                typeof(ThemeVariant));
            // Links a store to the store it inherits from; TryReadCachedThemeVariant,
            // ReadCurrentOrigin and the store snapshots all follow or compare it.
            InheritanceAncestor = Auto(StoreType, "InheritanceAncestor", StoreType);
        }

        /// <summary>
        /// throwOnError makes a missing framework type raise TypeLoadException, which
        /// PrivateBoundary accepts during qualification.
        /// </summary>
        private static Type FrameworkType(string name)
            => typeof(AvaloniaObject).Assembly.GetType(name, throwOnError: true)!;

        private static FieldInfo Auto(Type owner, string name, Type type)
            => Field(owner, $"<{name}>k__BackingField", type);

        private static FieldInfo Field(Type owner, string name, Type type)
        {
            FieldInfo? field = owner.GetField(name, Fields);
            return field is not null && field.FieldType == type && !field.IsStatic
                ? field
                : throw new MissingFieldException();
        }

        /// <summary>
        /// Parameter types must match exactly, and the method must be a non-virtual instance method
        /// with the expected return type; otherwise MissingMethodException is thrown.
        /// </summary>
        private static MethodInfo Method(Type owner, string name, Type returns, Type[] arguments)
        {
            MethodInfo? method = owner.GetMethod(
                name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly,
                null,
                arguments,
                null);
            return method is not null && !method.IsVirtual && !method.IsStatic
                && method.ReturnType == returns
                ? method
                : throw new MissingMethodException();
        }
    }
}
