/*
 * Holds the editable state of one scene element (geometry, transform, visibility, layering,
 * grouping, audio routing, filter stacks and a transient media source) and publishes each change
 * through ElementChanged and PropertyChanged. Setters normalize or validate their input and raise
 * a notification only when the stored value really changes. SuppressNotifications opens nested
 * batches that silence NotifyChanged until the outermost BatchScope is disposed, which then
 * publishes one combined change. Type-specific data lives in an IElementProperties object whose
 * Changed event is forwarded, with geometric bounds recomputed first. ExportProperties and
 * ImportProperties map element-level fields to and from a string-keyed bag, and
 * CreateRenderSnapshot copies the element for rendering with its own filter lists.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using RayEnding = CallaVia.Studio.Domain.Elements.GeometricLineEnding;

namespace CallaVia.Studio.Domain.Elements;

    /// <summary>
    /// Sealed so MemberwiseClone in CreateRenderSnapshot always produces this exact type. Every
    /// notifying member funnels through NotifyChanged, FireBoundsChanged, OnPropertiesChanged or
    /// NotifyMediaProviderLifecycleChanged, so the suppression count is checked at those few points
    /// rather than in each setter.
    /// </summary>
    public sealed class SceneElement : INotifyPropertyChanged
    {
        private string _id;
        private ElementType _type;
        private Rect2D _bounds;
        /// <summary>
        /// Starts at the shared center pivot; ExportProperties omits pivot keys while it still
        /// equals this value.
        /// </summary>
        private Point2D _pivot = ElementTransformGeometry.CenterPivot;
        /// <summary>
        /// Starts as the shared empty chain, so HitTest and ExportProperties treat a new element as
        /// unclipped.
        /// </summary>
        private ElementClipChain _clips = ElementClipChain.Empty;
        private float _opacity = 1.0f;
        private bool _isVisible = true;
        private int _zIndex;
        private bool _isIncludedInCapture = true;
        /// <summary>
        /// Defaults to 1, the content layer (LayerHintContent); ExportProperties writes layerHint
        /// only when it differs from this.
        /// </summary>
        private int _layerHint = 1;
        private bool _isLocked;
        private string? _groupId;
        private string? _groupName;
        private string? _name;
        private bool _showInteractiveControls;
        /// <summary>
        /// Stored as an int flag (0 or 1) rather than bool so it can be swapped atomically with
        /// Interlocked.Exchange and read with Volatile.Read.
        /// </summary>
        private int _renderSuppressed;
        private float _audioVolume = 1.0f;
        private bool _audioMuted;
        /// <summary>
        /// Audio routing is the single source of truth for the derived AudioTrackMask and
        /// AudioMonitoring properties.
        /// </summary>
        private CallaVia.Studio.Domain.Audio.AudioSourceRouting _audioRouting =
            CallaVia.Studio.Domain.Audio.AudioSourceRouting.CreateDefault();
        private float _audioSyncOffsetSeconds;
        private float _rotation;
        /// <summary>
        /// Both filter lists are owned by this element: callers only see read-only views and every
        /// added entry is a clone, so outside edits to a FilterConfig cannot alter the stack.
        /// </summary>
        private List<FilterConfig> _filters = new();
        private List<FilterConfig> _audioFilters = new();
        private IElementProperties _properties;
        /// <summary>
        /// Volatile because the field is read without a lock; a rollback in the MediaSource setter
        /// may write it back to the previous value.
        /// </summary>
        private volatile object? _mediaSource;
        /// <summary>
        /// Set to 1 when both a media-source publication and its rollback notification failed;
        /// cleared only after a retried notification succeeds.
        /// </summary>
        private int _mediaSourceLifecycleRollbackPending;
        /// <summary>
        /// The preserved fields hold cloned serialization data captured by
        /// SetPreservedSerializationData; they are exposed read-only and never raise change
        /// notifications.
        /// </summary>
        private IReadOnlyDictionary<string, object?>? _preservedProperties;
        private IReadOnlyDictionary<string, object?>? _preservedTypeSpecificPropertyBaseline;
        private IReadOnlyDictionary<string, object?>? _preservedElementPropertyBaseline;
        private IReadOnlyDictionary<string, JsonElement>? _preservedExtensionData;
        private ResourceReference? _preservedResource;
        private IReadOnlyList<string>? _preservedResourceKeys;
        public const int MaxNameLength = 128;
        /// <summary>
        /// Nesting depth of open notification batches; any value above zero silences NotifyChanged,
        /// FireBoundsChanged and the PropertyChanged half of OnPropertiesChanged.
        /// </summary>
        private int _suppressCount;
        /// <summary>
        /// Number of render-edit leases still held; RenderEditStateChanged fires only on the 0→1
        /// and 1→0 transitions.
        /// </summary>
        private int _renderEditCount;

        /// <summary>
        /// Rejects a null id or properties object. The element subscribes to the properties'
        /// Changed event at the end, after any arrow default has been applied, so that adjustment
        /// raises no forwarded notification.
        /// </summary>
        public SceneElement(string id, ElementType type, Rect2D bounds, IElementProperties properties)
        {
            _id = id ?? throw new ArgumentNullException(nameof(id));
            _type = type;
            // Only media element types expose player controls by default.
            _showInteractiveControls = type == ElementType.Video
                || type == ElementType.Audio;
            _bounds = bounds;
            _properties = properties ?? throw new ArgumentNullException(nameof(properties));
            // Arrow uses GeometricProperties. When neither end carries an ending,
            // restore the arrow-head default here.
            if (type == ElementType.Arrow
                && properties is GeometricProperties arrowDefault
                && arrowDefault.StartEnding == RayEnding.None
                && arrowDefault.EndEnding == RayEnding.None)
            {
                // The comparison is made before EndArrow is set, because setting it may change
                // what ComputeBounds returns for the arrow type.
                bool boundsMatchLineDefault = bounds == arrowDefault.ComputeBounds(ElementType.Line);
                arrowDefault.EndArrow = true;
                // If the bounds were the plain line bounds, recompute them for the arrow;
                // otherwise preserve the bounds passed to the constructor.
                if (boundsMatchLineDefault)
                {
                    _bounds = arrowDefault.ComputeBounds(type);
                }
            }
            _properties.Changed += OnPropertiesChanged;
        }

        public event Action<SceneElement, string?>? ElementChanged;
        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<SceneElement, bool>? RenderEditStateChanged;

        public string Id
        {
            get => _id;
            set
            {
                // Ordinal comparison means ids differing only in case count as different and do
                // notify.
                if (string.Equals(_id, value, StringComparison.Ordinal)) return;
                _id = value;
                NotifyChanged();
            }
        }

        public ElementType Type => _type;
        public IReadOnlyDictionary<string, object?>? PreservedProperties => _preservedProperties;
        public IReadOnlyDictionary<string, object?>? PreservedTypeSpecificPropertyBaseline =>
            _preservedTypeSpecificPropertyBaseline;
        public IReadOnlyDictionary<string, object?>? PreservedElementPropertyBaseline =>
            _preservedElementPropertyBaseline;
        public IReadOnlyDictionary<string, JsonElement>? PreservedExtensionData => _preservedExtensionData;
        public ResourceReference? PreservedResource => _preservedResource;
        public IReadOnlyList<string>? PreservedResourceKeys => _preservedResourceKeys;
        /// <summary>
        /// Stores a cloned copy, so later mutation of the caller's dictionary or JsonElements does
        /// not reach this element.
        /// </summary>
        internal void SetPreservedExtensionData(
            IReadOnlyDictionary<string, JsonElement>? extensionData) =>
            // This slice belongs to SceneElement, not the Properties object it wraps.
            // Replacing it therefore raises no change notification.
            _preservedExtensionData =
                OpaqueSerializationData.CloneExtensionData(extensionData);

        /// <summary>
        /// Copies preserved serialization data from a DTO onto this element; the DTO's Properties
        /// and ExtensionData are cloned by SetPreservedSerializationData, never aliased.
        /// </summary>
        public void RestoreCopiedSerializationData(SceneElementDto source)
        {
            ArgumentNullException.ThrowIfNull(source);
            SetPreservedSerializationData(
                source.Properties,
                source.ExtensionData,
                source.Resource,
                source.ResourceKeys);
        }

        /// <summary>
        /// Captures three property snapshots together: the raw persisted bag, the type-specific
        /// export of _properties, and this element's own ExportProperties as they stand at this
        /// call. All three are null exactly when properties is null. The two baselines are taken
        /// from the current live state, so the result depends on when this is called relative to
        /// any edits.
        /// </summary>
        internal void SetPreservedSerializationData(
            IReadOnlyDictionary<string, object?>? properties,
            IReadOnlyDictionary<string, JsonElement>? extensionData,
            ResourceReference? resource = null,
            IReadOnlyList<string>? resourceKeys = null)
        {
            _preservedProperties = properties is null
                ? null : OpaqueSerializationData.ClonePropertyBag(properties);
            _preservedTypeSpecificPropertyBaseline = properties is null
                ? null
                : OpaqueSerializationData.ClonePropertyBag(_properties.ExportProperties());
            _preservedElementPropertyBaseline = properties is null
                ? null : OpaqueSerializationData.ClonePropertyBag(ExportProperties());
            _preservedExtensionData =
                OpaqueSerializationData.CloneExtensionData(extensionData);
            // Resource keys are copied into a fresh array so later changes to the caller's list do
            // not show through PreservedResourceKeys.
            _preservedResource = CloneResourceReference(resource);
            _preservedResourceKeys = resourceKeys?.ToArray();
        }

        /// <summary>
        /// Uses a record with-expression so the reference itself is a new instance, then replaces
        /// its metadata bag and extension data with clones; a null metadata bag stays null.
        /// </summary>
        private static ResourceReference? CloneResourceReference(ResourceReference? resource) =>
            resource is null ? null : resource with
            {
                Metadata = resource.Metadata is null ? null
                    : OpaqueSerializationData.ClonePropertyBag(resource.Metadata),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(resource.ExtensionData),
            };

        public Rect2D Bounds
        {
            get => _bounds;
            set
            {
                // Compares the four components individually; the setter raises only when at least
                // one of X, Y, Width or Height differs.
                if (_bounds.X != value.X || _bounds.Y != value.Y ||
                    _bounds.Width != value.Width || _bounds.Height != value.Height)
                {
                    _bounds = value;
                    NotifyChanged();
                }
            }
        }

        public float Opacity
        {
            get => _opacity;
            set
            {
                // The difference is measured against the raw input, and the stored value is
                // clamped to 0..1 afterwards. Changes of 0.001 or less are ignored as noise, for
                // example 0.5 to 0.5005.
                if (Math.Abs(_opacity - value) > 0.001f)
                {
                    _opacity = Math.Clamp(value, 0f, 1f);
                    NotifyChanged();
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { if (_isVisible != value) { _isVisible = value; NotifyChanged(); } }
        }

        public bool IsRenderSuppressed
        {
            // Nonzero means rendering is suppressed independently of IsVisible; EffectiveIsVisible
            // combines the two.
            get => Volatile.Read(in _renderSuppressed) != 0;
            set
            {
                int next = value ? 1 : 0;
                // Exchange returns the previous flag, so the notification is raised only when the
                // flag really flips, even if several threads set it at once.
                if (Interlocked.Exchange(ref _renderSuppressed, next) == next) return;
                NotifyChanged();
            }
        }

        public bool EffectiveIsVisible => IsVisible && !IsRenderSuppressed;

        public float Rotation
        {
            get => _rotation;
            set
            {
                // Wraps any finite angle into 0..360: -90 gives (-90 + 360) % 360 = 270, and 725
                // gives (5 + 360) % 360 = 5.
                float normalized = (value % 360f + 360f) % 360f;
                if (Math.Abs(_rotation - normalized) > 0.001f)
                {
                    _rotation = normalized;
                    NotifyChanged();
                }
            }
        }

        public ElementClipChain Clips
        {
            get => _clips;
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                // Chains are compared by their canonical JSON text, so two separately built but
                // equivalent chains count as unchanged.
                if (string.Equals(_clips.CanonicalJson, value.CanonicalJson, StringComparison.Ordinal))
                    return;
                _clips = value;
                NotifyChanged();
            }
        }

        public Point2D Pivot
        {
            get => _pivot;
            set
            {
                // Validation runs before the equality check, so an input that validates to the
                // current pivot raises nothing.
                Point2D validated = ElementTransformGeometry.ValidatePivot(value);
                if (_pivot == validated)
                    return;
                _pivot = validated;
                NotifyChanged();
            }
        }

        public int ZIndex
        {
            get => _zIndex;
            set { if (_zIndex != value) { _zIndex = value; NotifyChanged(); } }
        }

        /// <summary>
        /// The three layer constants span the clamp range used by LayerHint and ImportProperties.
        /// </summary>
        public const int LayerHintBackground = 0;
        public const int LayerHintContent = 1;
        public const int LayerHintOverlay = 2;

        public int LayerHint
        {
            get => _layerHint;
            set
            {
                // Out-of-range values are clamped rather than rejected: 5 becomes 2 (overlay) and
                // -3 becomes 0 (background).
                int normalized = Math.Clamp(value, 0, 2);
                if (_layerHint != normalized) { _layerHint = normalized; NotifyChanged(); }
            }
        }

        public bool IsLocked
        {
            get => _isLocked;
            set { if (_isLocked != value) { _isLocked = value; NotifyChanged(); } }
        }

        public string? GroupId
        {
            get => _groupId;
            set
            {
                // Empty strings are stored as null, so "" and null both mean "not grouped" and
                // compare equal.
                string? normalized = string.IsNullOrEmpty(value) ? null : value;
                if (!string.Equals(_groupId, normalized, StringComparison.Ordinal))
                {
                    _groupId = normalized;
                    NotifyChanged();
                }
            }
        }

        /// <summary>
        /// User-provided display name for the whole group. Only exported when
        /// <see cref="GroupId"/> is non-null.
        /// Empty/whitespace input normalizes to null (caller falls back to default).
        /// </summary>
        public string? GroupName
        {
            get => _groupName;
            set
            {
                // Goes through NormalizeName, so whitespace-only input clears the name and
                // overlong input is cut to MaxNameLength.
                string? normalized = NormalizeName(value);
                if (string.Equals(_groupName, normalized, StringComparison.Ordinal)) return;
                _groupName = normalized;
                NotifyChanged();
            }
        }

        /// <summary>
        /// User-provided element label that overrides the type-based default. Empty
        /// or whitespace input normalizes to <see langword="null"/> so the renderer
        /// falls back to type names without an extra branch.
        /// </summary>
        public string? Name
        {
            get => _name;
            set { var normalized = NormalizeName(value); if (!string.Equals(_name, normalized, StringComparison.Ordinal)) { _name = normalized; NotifyChanged(); } }
        }

        /// <summary>Normalizes a persisted element name at the SceneElement boundary.</summary>
        public static string? NormalizeName(string? value)
        {
            // Returns null for null, empty or whitespace-only input; otherwise trims both ends.
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            // Keep persisted JSON bounded even when an imported project contains a
            // very long string.
            if (trimmed.Length <= MaxNameLength) return trimmed;
            // Cuts to the first 128 characters, then trims trailing whitespace that the cut
            // exposed, so the result may be shorter than 128.
            return trimmed[..MaxNameLength].TrimEnd();
        }

        public bool IsIncludedInCapture
        {
            get => _isIncludedInCapture;
            set { if (_isIncludedInCapture != value) { _isIncludedInCapture = value; NotifyChanged(); } }
        }

        /// <summary>
        /// Interactive play/pause/seek/fullscreen controls are per media instance.
        /// Video and audio elements show them by default.
        /// </summary>
        public bool ShowInteractiveControls
        {
            get => _showInteractiveControls;
            set { if (_showInteractiveControls != value) { _showInteractiveControls = value; NotifyChanged(); } }
        }

        // ============== Audio Properties ==============

        public float AudioVolume
        {
            get => _audioVolume;
            set
            {
                // Clamps before comparing, so setting 1.5 on a volume already at 1.0 is a no-op.
                float clamped = Math.Clamp(value, 0f, 1f);
                if (Math.Abs(_audioVolume - clamped) > 0.001f) { _audioVolume = clamped; NotifyChanged(); }
            }
        }

        public bool AudioMuted
        {
            get => _audioMuted;
            set { if (_audioMuted != value) { _audioMuted = value; NotifyChanged(); } }
        }

        public AudioMonitoring AudioMonitoring
        {
            get => _audioRouting.MonitoringMode;
            // Routes through the AudioRouting setter so the change notification and
            // derived-property republication happen in one place.
            set => AudioRouting = _audioRouting.WithLegacyMonitoring(value);
        }

        public CallaVia.Studio.Domain.Audio.AudioSourceRouting AudioRouting
        {
            get => _audioRouting;
            set
            {
                ArgumentNullException.ThrowIfNull(value);
                // Content comparison means a new but equivalent routing object is not stored and
                // raises nothing.
                if (_audioRouting.ContentEquals(value)) return;
                _audioRouting = value;
                // Raised under the name AudioRouting, since CallerMemberName resolves to this
                // setter even when the change came from AudioMonitoring or AudioTrackMask.
                NotifyChanged();
                // The legacy track mask and monitoring properties are derived from the
                // routing, so republish them too unless notifications are suppressed.
                if (Volatile.Read(in _suppressCount) == 0)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioTrackMask)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioMonitoring)));
                }
            }
        }

        public byte AudioTrackMask
        {
            get => _audioRouting.GetLegacyTrackMask();
            // Like AudioMonitoring, writes a new routing derived from the current one rather than
            // storing the mask separately.
            set => AudioRouting = _audioRouting.WithLegacyTrackMask(value);
        }

        /// <summary>
        /// Normalized media-to-timeline offset: output = timelineStart + this offset +
        /// (sourceTime - sourceStart). A positive value starts the source later in the
        /// final timeline.
        /// </summary>
        public float AudioSyncOffsetSeconds
        {
            get => _audioSyncOffsetSeconds;
            set
            {
                // NaN and infinities are rejected with an exception instead of being stored,
                // keeping the offset arithmetic finite.
                if (!float.IsFinite(value))
                    throw new ArgumentOutOfRangeException(nameof(value),
                        value, "Audio timeline offset must be finite.");
                if (_audioSyncOffsetSeconds != value) { _audioSyncOffsetSeconds = value; NotifyChanged(); }
            }
        }

        public IElementProperties Properties => _properties;

        /// <summary>
        /// Returns the properties typed as T or throws InvalidCastException naming both the actual
        /// and the expected type; it never returns null.
        /// </summary>
        public T GetProperties<T>() where T : class, IElementProperties
        {
            if (_properties is T typed) return typed;
            throw new InvalidCastException($"Properties is {_properties.GetType().Name}, expected {typeof(T).Name}");
        }

        public IReadOnlyList<FilterConfig> Filters => _filters;

        public void AddFilter(FilterConfig filter)
        {
            ArgumentNullException.ThrowIfNull(filter);
            // A clone is appended, so the caller keeps ownership of the instance it passed in.
            _filters.Add(filter.Clone());
            NotifyChanged(nameof(Filters));
        }

        public void InsertFilter(int index, FilterConfig filter)
        {
            ArgumentNullException.ThrowIfNull(filter);
            // The index is clamped to 0..Count: inserting at 10 into a three-filter stack appends
            // at position 3, and -1 inserts at the front.
            _filters.Insert(Math.Clamp(index, 0, _filters.Count), filter.Clone());
            NotifyChanged(nameof(Filters));
        }

        public void RemoveFilterAt(int index)
        {
            // Out-of-range indexes are ignored silently and raise nothing.
            if (index < 0 || index >= _filters.Count) return;
            _filters.RemoveAt(index);
            NotifyChanged(nameof(Filters));
        }

        public void MoveFilter(int from, int to)
        {
            if (from < 0 || from >= _filters.Count) return;
            // The target is clamped to the last valid slot: with three filters, moving index 0 to
            // 5 lands it at index 2. After RemoveAt, Insert at that clamped index puts the filter
            // at its final position.
            to = Math.Clamp(to, 0, _filters.Count - 1);
            if (from == to) return;
            var f = _filters[from];
            _filters.RemoveAt(from);
            _filters.Insert(to, f);
            NotifyChanged(nameof(Filters));
        }

        public void ClearFilters()
        {
            // Skips the notification when the stack is already empty.
            if (_filters.Count == 0) return;
            _filters.Clear();
            NotifyChanged(nameof(Filters));
        }

        /// <summary>Replaces the visual filter stack and raises once for a complete edit.</summary>
        public void ReplaceFilters(IEnumerable<FilterConfig>? filters)
        {
            // Unlike ReplaceAudioFilters, this always raises, even when the new stack matches the
            // old one. Null entries are dropped and the rest are cloned.
            _filters.Clear();
            if (filters is not null)
                foreach (var filter in filters)
                    if (filter is not null) _filters.Add(filter.Clone());
            NotifyChanged(nameof(Filters));
        }

        public IReadOnlyList<FilterConfig> AudioFilters => _audioFilters;

        /// <summary>Replaces the persistent DSP audio chain and raises once for a complete edit.</summary>
        public void ReplaceAudioFilters(IEnumerable<FilterConfig>? filters)
        {
            // The normalized list is built first so it can be compared with the current chain
            // before anything is mutated.
            var normalized = new List<FilterConfig>();
            if (filters is not null)
                foreach (var filter in filters)
                    if (filter is not null) normalized.Add(filter.Clone());
            // Live inspector sliders replay the same complete chain repeatedly.
            // Skip only that exact no-op.
            if (FilterConfig.SequenceContentEquals(_audioFilters, normalized)) return;
            // The existing list instance is reused, so the read-only view handed out by
            // AudioFilters stays the same object.
            _audioFilters.Clear();
            _audioFilters.AddRange(normalized);
            NotifyChanged(nameof(AudioFilters));
        }

        /// <summary>
        /// Transient media object for media-bearing elements. Not part of the persisted
        /// format. When it implements <see cref="IProvidersSource"/>, its provider
        /// changes are republished as <c>MediaSource</c> notifications.
        /// </summary>
        public object? MediaSource
        {
            get => _mediaSource;
            set
            {
                // A pending provider-lifecycle rollback must be completed before any
                // new assignment is applied.
                RetryPendingMediaSourceLifecycleRollback();
                // Reference equality: reassigning the same object is a no-op apart from the
                // pending-rollback retry above.
                if (_mediaSource == value)
                {
                    return;
                }

                object? previous = _mediaSource;
                // The old source is detached before the swap so its provider changes can no longer
                // be republished for this element.
                if (previous is IProvidersSource oldProviders)
                {
                    oldProviders.ProvidersChanged -= OnMediaSourceProvidersChanged;
                }

                _mediaSource = value;
                try
                {
                    if (value is IProvidersSource newProviders)
                    {
                        newProviders.ProvidersChanged += OnMediaSourceProvidersChanged;
                    }
                    // Publishes MediaSource to every ElementChanged subscriber and, outside a
                    // batch, to every PropertyChanged subscriber; any failure is rethrown from
                    // here.
                    NotifyMediaProviderLifecycleChanged();
                }
                catch (Exception publicationFailure)
                {
                    // Rollback reverses the steps in order: detach the new source, restore the
                    // previous value, reattach its provider handler, and republish.
                    Exception? rollbackFailure = null;
                    try
                    {
                        if (value is IProvidersSource failedProviders)
                        {
                            failedProviders.ProvidersChanged -= OnMediaSourceProvidersChanged;
                        }
                        _mediaSource = previous;
                        // Reattach the previous provider and republish so observers
                        // see the restored media source.
                        if (previous is IProvidersSource previousProviders)
                            previousProviders.ProvidersChanged += OnMediaSourceProvidersChanged;
                        NotifyMediaProviderLifecycleChanged();
                    }
                    catch (Exception failure)
                    {
                        rollbackFailure = failure;
                    }

                    if (rollbackFailure is not null)
                    {
                        // Record the divergence before throwing; the rollback notification
                        // is retried before the next assignment or withdrawal.
                        Volatile.Write(ref _mediaSourceLifecycleRollbackPending, 1);
                        throw new AggregateException(
                            "SceneElement media-source publication and rollback both failed.",
                            publicationFailure, rollbackFailure);
                    }
                    // When the rollback succeeded, the original publication failure is rethrown
                    // with the previous source back in place.
                    throw;
                }
            }
        }

        /// <summary>
        /// Withdraws an attached media source only when it is still current.
        /// Returns <c>true</c> when <paramref name="expected"/> is no longer attached
        /// and no rollback is pending; <c>false</c> otherwise.
        /// </summary>
        public bool TryWithdrawMediaSource(object expected)
        {
            // Retries any pending rollback first, so the return value reflects a consistent state;
            // an exception from that retry propagates to the caller.
            ArgumentNullException.ThrowIfNull(expected);
            RetryPendingMediaSourceLifecycleRollback();
            if (_mediaSource == expected)
            {
                // Withdrawal goes through the MediaSource setter, so handler detachment,
                // notification and rollback on failure all apply here too.
                MediaSource = null;
            }
            // Returns false when the expected object is still attached (for example a rolled-back
            // withdrawal) or when a rollback notification is still pending.
            return !ReferenceEquals(_mediaSource, expected)
                && Volatile.Read(ref _mediaSourceLifecycleRollbackPending) == 0;
        }

        private void RetryPendingMediaSourceLifecycleRollback()
        {
            // Returns at once in the normal case where no rollback failed.
            if (Volatile.Read(ref _mediaSourceLifecycleRollbackPending) == 0) return;
            // Any exception leaves the rollback pending.
            NotifyMediaProviderLifecycleChanged();
            // The flag is cleared only after the notification returned without throwing.
            Volatile.Write(ref _mediaSourceLifecycleRollbackPending, 0);
        }

        /// <summary>
        /// Handler attached to the current source's ProvidersChanged; provider changes are
        /// republished as a MediaSource change.
        /// </summary>
        private void OnMediaSourceProvidersChanged()
        {
            NotifyMediaProviderLifecycleChanged();
        }

        private void NotifyMediaProviderLifecycleChanged()
        {
            // Suppression silences only PropertyChanged here; ElementChanged subscribers are
            // always told about media-source changes.
            bool suppressed = Volatile.Read(ref _suppressCount) > 0;
            Exception? firstFailure = null;
            List<Exception>? failures = null;

            if (ElementChanged is { } onElementChanged)
            {
                // Each subscriber is invoked separately, so one throwing handler does not stop the
                // rest from receiving the notification.
                foreach (Action<SceneElement, string?> subscriber in onElementChanged.GetInvocationList())
                {
                    try
                    {
                        subscriber(this, nameof(MediaSource));
                    }
                    catch (Exception failure)
                    {
                        RecordProviderNotificationFailure(failure, ref firstFailure, ref failures);
                    }
                }
            }

            if (!suppressed && PropertyChanged is { } onPropertyChanged)
            {
                var args = new PropertyChangedEventArgs(nameof(MediaSource));
                foreach (PropertyChangedEventHandler subscriber in onPropertyChanged.GetInvocationList())
                {
                    try
                    {
                        subscriber(this, args);
                    }
                    catch (Exception failure)
                    {
                        RecordProviderNotificationFailure(failure, ref firstFailure, ref failures);
                    }
                }
            }

            // Two or more failures are wrapped in an AggregateException, in the order they
            // occurred.
            if (failures is not null)
            {
                // Several subscribers failed: report all of them, first failure first.
                throw new AggregateException(
                    "SceneElement media-provider lifecycle notification encountered multiple subscriber failures.",
                    failures);
            }
            if (firstFailure is not null)
            {
                // A single failure is rethrown with its original stack trace preserved, rather
                // than being wrapped.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstFailure).Throw();
            }
        }

        /// <summary>
        /// Keeps the first failure alone until a second one arrives; only then is a list allocated,
        /// seeded with the first failure so ordering is preserved.
        /// </summary>
        private static void RecordProviderNotificationFailure(
            Exception failure,
            ref Exception? firstFailure,
            ref List<Exception>? failures)
        {
            if (firstFailure is null)
            {
                firstFailure = failure;
                return;
            }

            // Retain each failure for diagnostics rather than silently discarding
            // the later ones.
            failures ??= [firstFailure];
            failures.Add(failure);
        }

        public void Move(Vector2D delta)
        {
            // A zero delta returns early and raises nothing.
            if (delta.X == 0 && delta.Y == 0) return;

            StrokeProperties? sp = _properties as StrokeProperties;
            if (sp is not null)
            {
                // Stroke and geometric properties store absolute coordinates, so their points move
                // by the same delta as the bounds; other property types are positioned by the
                // bounds alone.
                sp.MovePoints(delta.X, delta.Y);
            }
            else if (_properties is GeometricProperties gp)
            {
                gp.MoveEndpoints(delta.X, delta.Y);
            }

            _bounds = new Rect2D(_bounds.X + delta.X, _bounds.Y + delta.Y, _bounds.Width, _bounds.Height);
            // Publishes the change as "Position" to ElementChanged while PropertyChanged reports
            // Bounds, since the bounds are what observers bind to.
            ContentNotificationDispatch.Publish(ElementChanged, this, "Position");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bounds)));
        }

        public void Scale(Point2D center, double scaleFactor)
        {
            // Non-finite or negative factors and non-finite centers are ignored silently. A factor
            // of zero is accepted; the result is then clamped to a 1×1 size.
            if (!double.IsFinite(scaleFactor) || scaleFactor < 0
                || !double.IsFinite(center.X) || !double.IsFinite(center.Y))
                return;

            StrokeProperties? sp = _properties as StrokeProperties;
            if (sp is not null)
            {
                sp.ScalePoints(center.X, center.Y, scaleFactor);
                // Erase marks are native alpha/matte shapes, not editable markup
                // endpoints. Scaling must not introduce their validity envelope.
                Rect2D proposed = sp.EraseContourCount > 0
                    ? new Rect2D(
                        center.X + (_bounds.X - center.X) * scaleFactor,
                        center.Y + (_bounds.Y - center.Y) * scaleFactor,
                        _bounds.Width * scaleFactor,
                        _bounds.Height * scaleFactor)
                    : sp.ComputeBounds();
                // The stroke and geometric branches assign the field directly and call
                // FireBoundsChanged, which raises even when the size is unchanged.
                _bounds = ClampMinSize(proposed);
                FireBoundsChanged();
                return;
            }

            if (_properties is GeometricProperties gp)
            {
                gp.ScaleEndpoints(center.X, center.Y, scaleFactor);
                // Geometric bounds are recomputed from the scaled endpoints rather than scaled
                // directly, because the element type affects the extent ComputeBounds returns.
                _bounds = ClampMinSize(gp.ComputeBounds(_type));
                FireBoundsChanged();
                return;
            }

            if (_properties is TextProperties textProps)
            {
                // Text layout is rescaled from a snapshot taken just before, so the scale is
                // applied to one consistent starting layout.
                var snapshotLayout = textProps.CaptureLayoutSnapshot();
                textProps.ScaleLayoutFromSnapshot(in snapshotLayout, scaleFactor);
            }

            // Other types scale the bounds around the center: X=10, W=20 with center X=0 and
            // factor 0.5 give X=5, W=10. Width and height never drop below 1.
            double newWidth = _bounds.Width * scaleFactor;
            double newHeight = _bounds.Height * scaleFactor;
            double newX = center.X + (_bounds.X - center.X) * scaleFactor;
            double newY = center.Y + (_bounds.Y - center.Y) * scaleFactor;

            // Going through the Bounds setter means unchanged bounds raise nothing here.
            Bounds = new Rect2D(newX, newY, Math.Max(1, newWidth), Math.Max(1, newHeight));
        }

        /// <summary>
        /// Keeps position and raises any width or height below 1 to 1.
        /// </summary>
        private static Rect2D ClampMinSize(Rect2D r) => new(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height));

        /// <summary>
        /// Recomputes bounds from geometric endpoints on demand; does nothing for other property
        /// types.
        /// </summary>
        public void RefreshGeometricBounds()
        {
            if (_properties is not GeometricProperties gp) return;
            Bounds = ClampMinSize(gp.ComputeBounds(_type));
        }

        /// <summary>
        /// Respects open batches; the batch's own end notification then stands in for this one.
        /// </summary>
        private void FireBoundsChanged()
        {
            if (Volatile.Read(in _suppressCount) > 0) return;
            ContentNotificationDispatch.Publish(ElementChanged, this, nameof(Bounds));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bounds)));
        }

        public bool HitTest(Point2D point)
        {
            // NaN coordinates never hit; the bounds test is inclusive of edges, so a point exactly
            // on the right or bottom edge still counts.
            if (double.IsNaN(point.X) || double.IsNaN(point.Y)) return false;
            if (point.X < _bounds.X || point.X > _bounds.X + _bounds.Width ||
                point.Y < _bounds.Y || point.Y > _bounds.Y + _bounds.Height) return false;

            // Points outside the clip chain do not hit the element.
            if (!_clips.Contains(point, _bounds)) return false;
            // Geometric properties need the element type for their precise test; every other
            // properties object tests against the bounds alone.
            if (_properties is not GeometricProperties gp) return _properties.PreciseHitTest(point, _bounds);
            return gp.PreciseHitTest(point, _bounds, _type);
        }

        /// <summary>
        /// Strict comparisons mean rectangles that only touch do not intersect: bounds X=0, W=10
        /// and rect X=10 fail on 0 + 10 &gt; 10.
        /// </summary>
        public bool Intersects(Rect2D rect)
        {
            return _bounds.X < rect.X + rect.Width && _bounds.X + _bounds.Width > rect.X &&
                   _bounds.Y < rect.Y + rect.Height && _bounds.Y + _bounds.Height > rect.Y;
        }

        /// <summary>
        /// Numeric values are written as double, matching the "is double" checks in
        /// ImportProperties.
        /// </summary>
        public Dictionary<string, object?> ExportProperties()
        {
            var dict = new Dictionary<string, object?>
            {
                ["id"] = _id,
                ["type"] = _type.ToString(),
                ["bounds_x"] = _bounds.X,
                ["bounds_y"] = _bounds.Y,
                ["bounds_width"] = _bounds.Width,
                ["bounds_height"] = _bounds.Height,
                ["opacity"] = (double)_opacity,
                ["isVisible"] = _isVisible,
                ["zIndex"] = (double)_zIndex,
                ["isIncludedInCapture"] = _isIncludedInCapture,
                ["audioVolume"] = (double)_audioVolume,
                ["audioMuted"] = _audioMuted,
                ["audioRouting"] = _audioRouting.ToPropertyBag(),
                ["audioSyncOffsetSeconds"] = (double)_audioSyncOffsetSeconds
            };

            // Optional keys are written only when they differ from defaults, which keeps exported
            // bags small; showInteractiveControls and the audio keys are always written.
            if (_layerHint != 1)
                dict["layerHint"] = (double)_layerHint;
            if (_isLocked)
                dict["isLocked"] = true;
            if (_groupId is not null)
                dict["groupId"] = _groupId;
            // Lone group name is meaningless (no group → nowhere to anchor; group empty → no consumer),
            // so require both.
            if (_groupId is not null && _groupName is not null)
                dict["groupName"] = _groupName;
            if (_pivot != ElementTransformGeometry.CenterPivot)
            {
                dict["pivotX"] = _pivot.X;
                dict["pivotY"] = _pivot.Y;
            }
            if (!_clips.IsEmpty)
                dict["clips"] = _clips.CanonicalJson;
            if (_name is not null)
                dict["name"] = _name;
            // Always written, because its default depends on the element type and could not be
            // reconstructed from absence alone.
            dict["showInteractiveControls"] = _showInteractiveControls;
            if (_filters.Count > 0)
            {
                var list = new List<object?>(_filters.Count);
                foreach (var f in _filters) list.Add(f.ToDict());
                dict["filters"] = list;
            }
            if (_audioFilters.Count > 0)
            {
                var list = new List<object?>(_audioFilters.Count);
                foreach (var f in _audioFilters) list.Add(f.ToDict());
                dict["audioFilters"] = list;
            }

            return dict;
        }

        /// <summary>
        /// Assigns backing fields directly, so no notifications are raised. Id, type and bounds are
        /// not read here, and keys that are absent or of the wrong type leave the current value
        /// untouched, except pivot and clips, which fall back to defaults.
        /// </summary>
        public void ImportProperties(Dictionary<string, object?> dict)
        {
            if (dict.TryGetValue("opacity", out var op) && op is double opVal)
                _opacity = (float)Math.Clamp(opVal, 0, 1);

            if (dict.TryGetValue("isVisible", out var iv) && iv is bool ivVal)
                _isVisible = ivVal;

            if (dict.TryGetValue("zIndex", out var ziObj) && ziObj is double ziVal)
                _zIndex = (int)ziVal;

            if (dict.TryGetValue("isIncludedInCapture", out var cap) && cap is bool capVal)
                _isIncludedInCapture = capVal;

            if (dict.TryGetValue("layerHint", out var lh) && lh is double lhVal)
                _layerHint = Math.Clamp((int)lhVal, 0, 2);

            if (dict.TryGetValue("isLocked", out var locked) && locked is bool lockedVal)
                _isLocked = lockedVal;

            // A missing or empty groupId leaves any existing group in place; this method never
            // clears it.
            if (dict.TryGetValue("groupId", out var gid))
            {
                string? gidStr = gid as string;
                if (gidStr is not null && gidStr.Length > 0)
                    _groupId = gidStr;
            }
            // A missing pivot falls back to the element center (0.5).
            _pivot = ElementTransformGeometry.ValidatePivot(new Point2D(
                dict.TryGetValue("pivotX", out var px) && px is double pxVal ? pxVal : 0.5,
                dict.TryGetValue("pivotY", out var py) && py is double pyVal ? pyVal : 0.5));
            // Missing or non-string clip payloads fall back to an empty clip chain.
            _clips = dict.TryGetValue("clips", out var clipsValue) && clipsValue is string clipsJson
                ? ElementClipChain.Parse(clipsJson)
                : ElementClipChain.Empty;
            // The group name is read only after groupId, and only when the element is in a group,
            // matching the export rule.
            if (_groupId is not null && dict.TryGetValue("groupName", out var gnv) && gnv is string gnStr)
                _groupName = NormalizeName(gnStr);

            if (dict.TryGetValue("name", out var nm) && nm is string nmStr)
                _name = NormalizeName(nmStr);

            if (dict.TryGetValue("showInteractiveControls", out var sic)
                && sic is bool sicValue)
                _showInteractiveControls = sicValue;

            if (dict.TryGetValue("audioVolume", out var av) && av is double avVal)
                _audioVolume = (float)Math.Clamp(avVal, 0, 1);

            if (dict.TryGetValue("audioMuted", out var am) && am is bool amVal)
                _audioMuted = amVal;

            // A modern audioRouting entry takes precedence; the legacy keys are consulted only
            // when it is absent.
            if (dict.TryGetValue("audioRouting", out var audioRouting))
            {
                _audioRouting = CallaVia.Studio.Domain.Audio.AudioSourceRouting
                    .FromPropertyBag(audioRouting);
            }
            else
            {
                // Monitoring defaults to Off when the legacy key is missing or does not parse as
                // an AudioMonitoring name.
                AudioMonitoring monitoring = AudioMonitoring.Off;
                if (dict.TryGetValue("audioMonitoring", out var amRaw)
                    && amRaw is string amStr
                    && Enum.TryParse<AudioMonitoring>(amStr, out var monParsed))
                    monitoring = monParsed;

                // Legacy masks keep only the low six bits: 65 becomes 1. A legacy track index maps
                // to a single bit, so index 3 gives 8 and index 9 clamps to 5, giving 32.
                byte legacyMask = 1;
                if (dict.TryGetValue("audioTrackMask", out var tmRaw)
                    && tmRaw is double tmVal)
                    legacyMask = (byte)((byte)tmVal & 0b_11_1111);
                else if (dict.TryGetValue("audioTrackIndex", out var ti) && ti is double tiVal)
                    legacyMask = (byte)(1 << Math.Clamp((int)tiVal, 0, 5));

                _audioRouting = CallaVia.Studio.Domain.Audio.AudioSourceRouting
                    .FromLegacy(legacyMask, monitoring);
            }

            if (dict.TryGetValue("audioSyncOffsetSeconds", out var sync) && sync is double syncVal)
            {
                if (!double.IsFinite(syncVal)
                    || syncVal is < float.MinValue or > float.MaxValue)
                    // PropertyBag numbers are JSON double values. A finite value beyond
                    // Single range would otherwise be stored silently as infinity.
                    throw new ArgumentOutOfRangeException(nameof(dict),
                        syncVal, "Audio timeline offset must be finite and representable as Single.");
                _audioSyncOffsetSeconds = (float)syncVal;
            }

            // Filter lists are replaced only when the key holds a list; entries that are not
            // dictionaries are skipped, and the result is not cloned since it was built fresh
            // here.
            if (dict.TryGetValue("filters", out var fvAny) && fvAny is List<object?> fl)
            {
                _filters.Clear();
                foreach (var item in fl)
                {
                    if (item is Dictionary<string, object?> fDict)
                        _filters.Add(CallaVia.Studio.Domain.Filters.FilterConfig.FromDict(fDict));
                }
            }

            if (dict.TryGetValue("audioFilters", out var afvAny) && afvAny is List<object?> afl)
            {
                _audioFilters.Clear();
                foreach (var item in afl)
                {
                    if (item is Dictionary<string, object?> fDict)
                        _audioFilters.Add(CallaVia.Studio.Domain.Filters.FilterConfig.FromDict(fDict));
                }
            }
        }

        /// <summary>
        /// Each call deepens the suppression count; the returned scope must be disposed exactly
        /// once. Nested batches publish only when the outermost one ends.
        /// </summary>
        public BatchScope SuppressNotifications(string changeName = "Batch")
        {
            Interlocked.Increment(ref _suppressCount);
            return new BatchScope(this, changeName);
        }

        private void OnPropertiesChanged()
        {
            // Bounds are recomputed before the suppression check, so geometric bounds stay in step
            // with endpoints even inside a batch.
            bool boundsChanged = false;
            if (_properties is GeometricProperties gp)
            {
                Rect2D recomputed = ClampMinSize(gp.ComputeBounds(_type));
                if (_bounds != recomputed) { _bounds = recomputed; boundsChanged = true; }
            }
            if (Volatile.Read(in _suppressCount) > 0) return;
            ContentNotificationDispatch.Publish(ElementChanged, this, nameof(Properties));
            // Reuses one cached args instance, since this notification can fire often.
            PropertyChanged?.Invoke(this, PropertiesChangedArgs);
            // A separate Bounds notification follows only when the recomputed bounds differed.
            if (boundsChanged) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bounds)));
        }

        /// <summary>
        /// The property name comes from the calling member, so setters call this without arguments
        /// and their own name is reported.
        /// </summary>
        private void NotifyChanged([CallerMemberName] string? propertyName = null)
        {
            if (Volatile.Read(in _suppressCount) > 0) return;
            ContentNotificationDispatch.Publish(ElementChanged, this, propertyName);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static readonly PropertyChangedEventArgs PropertiesChangedArgs = new(nameof(Properties));

        /// <summary>
        /// True while at least one render-edit lease from <see cref="BeginRenderEdit"/>
        /// is still held.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsRenderEditActive => Volatile.Read(in _renderEditCount) != 0;

        /// <summary>
        /// Only the first lease publishes true. If that publication throws, the count is rolled
        /// back through EndRenderEdit before rethrowing, so no lease stays counted without a
        /// returned handle.
        /// </summary>
        public IDisposable BeginRenderEdit()
        {
            if (Interlocked.Increment(ref _renderEditCount) == 1)
            {
                try
                {
                    ContentNotificationDispatch.Publish(RenderEditStateChanged, this, true);
                }
                catch
                {
                    EndRenderEdit();
                    throw;
                }
            }
            return new RenderEditLease(this);
        }

        /// <summary>
        /// Publishes false when the last lease ends; an extra call would take the count below zero
        /// without publishing.
        /// </summary>
        private void EndRenderEdit()
        {
            if (Interlocked.Decrement(ref _renderEditCount) == 0)
                ContentNotificationDispatch.Publish(RenderEditStateChanged, this, false);
        }

        // Exactly one release balances each begin even when several disposals race.
        private sealed class RenderEditLease(SceneElement owner) : IDisposable
        {
            private SceneElement? _owner = owner;

            public void Dispose()
            {
                // The exchange hands the owner to only one caller, so disposing the same lease
                // twice ends the edit only once.
                SceneElement? owner = Interlocked.Exchange(ref _owner, null);
                owner?.EndRenderEdit();
            }
        }

        /// <summary>
        /// A value type, so opening a batch allocates nothing; the change name is fixed at
        /// creation.
        /// </summary>
        public readonly struct BatchScope : IDisposable
        {
            private readonly SceneElement _element;
            private readonly string _changeName;

            public BatchScope(SceneElement element, string changeName)
            {
                _element = element;
                // A blank change name falls back to "Batch".
                _changeName = string.IsNullOrWhiteSpace(changeName) ? "Batch" : changeName;
            }

            public void Dispose()
            {
                int remaining = Interlocked.Decrement(ref _element._suppressCount);
                // If more scopes are disposed than were opened, the count is reset to zero and
                // nothing is published.
                if (remaining < 0)
                {
                    Interlocked.Exchange(ref _element._suppressCount, 0);
                    return;
                }
                if (remaining == 0)
                {
                    // Only the final disposal publishes, under the batch's change name, followed
                    // by one PropertyChanged with a shared empty args instance.
                    ContentNotificationDispatch.Publish(_element.ElementChanged, _element, _changeName);
                    _element.PropertyChanged?.Invoke(_element, PropertyChangedCache.Empty);
                }
            }
        }

        /// <summary>
        /// Copies this element for one export frame with the given detached properties.
        /// The copy has no subscribers and its own filter lists; other references are
        /// shared. Throws while a notification batch is still open.
        /// </summary>
        public SceneElement CreateRenderSnapshot(IElementProperties detachedProperties)
        {
            ArgumentNullException.ThrowIfNull(detachedProperties);
            // Never freeze a temporary in-flight batch as final input.
            if (Volatile.Read(in _suppressCount) != 0)
                throw new InvalidDataException("Element render input has an uncommitted batch.");
            // MemberwiseClone copies every field, including the media source, preserved data, clip
            // chain and audio routing references.
            var snapshot = (SceneElement)MemberwiseClone();
            // The snapshot does not subscribe to the detached properties' Changed event, so their
            // later edits do not recompute the snapshot's bounds.
            snapshot._properties = detachedProperties;
            // The snapshot must not notify the live element's subscribers.
            snapshot.ElementChanged = null;
            snapshot.PropertyChanged = null;
            snapshot.RenderEditStateChanged = null;
            // Lease and batch counters are reset so the copy starts idle.
            snapshot._renderEditCount = 0;
            snapshot._suppressCount = 0;
            // The filter lists are deep-copied, so edits to the live stacks after this call do not
            // change the snapshot.
            snapshot._filters = _filters.ConvertAll(static filter => filter.Clone());
            snapshot._audioFilters = _audioFilters.ConvertAll(static filter => filter.Clone());
            return snapshot;
        }
    }
