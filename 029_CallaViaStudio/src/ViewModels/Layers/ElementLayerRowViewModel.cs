/*
 * Presents one scene element as a row in the layers list, with a display name resolved from the
 * element and its type ordinal, a search match flag, and pin and group presentation pushed in by
 * the owner. The row listens to the element's change events and, for text or camera properties, to
 * their content changes too. Name-related changes re-resolve the display name, which re-runs the
 * search. Z-order and group changes go to the owner through a callback. Dispose must be called to
 * detach these handlers, and after it the display name is no longer refreshed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Layers;

/// <summary>
/// 1 行 = 1 エレメント。意味のある名前を保持する。
/// </summary>
public sealed class ElementLayerRowViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Owner callback that receives this row when the element's ZIndex or GroupId changes.
    /// </summary>
    private readonly Action<ElementLayerRowViewModel> _zIndexChanged;
    /// <summary>
    /// Optional owner callback raised when the match result flips, or when the element's group
    /// name, visibility or lock state changes.
    /// </summary>
    private readonly Action? _matchChanged;
    /// <summary>
    /// Kept so that Dispose detaches from the same object the constructor attached to; it is null
    /// unless the properties are text or camera properties.
    /// </summary>
    private readonly INotifyPropertyChanged? _contentSource;
    private bool _disposed;

    public string GroupLabel { get; private set; } = string.Empty;
    public bool IsGroupExpanded { get; private set; } = true;
    private string displayName = string.Empty;
    private int _typeOrdinal = 1;
    /// <summary>
    /// An empty search text makes every row match.
    /// </summary>
    private string _searchText = string.Empty;

    public ElementLayerRowViewModel(
        SceneElement element,
        Scene scene,
        int typeOrdinal,
        Action<ElementLayerRowViewModel> zIndexChanged,
        Action? matchChanged = null)
    {
        Element = element ?? throw new ArgumentNullException(nameof(element));
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _zIndexChanged = zIndexChanged ?? throw new ArgumentNullException(nameof(zIndexChanged));
        _matchChanged = matchChanged;
        _typeOrdinal = typeOrdinal;
        DisplayName = ElementDisplayNames.Resolve(element, typeOrdinal);
        element.PropertyChanged += OnElementPropertyChanged;
        // Only these two property kinds are watched; their content changes trigger a display name
        // refresh.
        _contentSource = element.Properties switch
        {
            TextProperties text => text,
            CameraProperties camera => camera,
            _ => null
        };
        if (_contentSource is not null)
        {
            _contentSource.PropertyChanged += OnContentPropertyChanged;
        }
    }

    public SceneElement Element { get; }

    public Scene Scene { get; }

    public bool IsPinned { get; private set; }

    /// <summary>
    /// This and IsUnlockedUnpinned are never both true, and both are false while the row is pinned.
    /// </summary>
    public bool IsLockedUnpinned => !IsPinned && Element.IsLocked;

    public bool IsUnlockedUnpinned => !IsPinned && !Element.IsLocked;

    public string LockHint => LocalizationManager.Instance.Get(IsPinned
        ? "LayersPinnedUnpin"
        : "LayersLockHint");

    /// <summary>
    /// The lock-related members are computed from IsPinned, so each of them gets its own change
    /// notification here.
    /// </summary>
    internal void SetPinned(bool pinned)
    {
        if (IsPinned == pinned)
        {
            return;
        }

        IsPinned = pinned;
        Notify(nameof(IsPinned));
        Notify(nameof(IsLockedUnpinned));
        Notify(nameof(IsUnlockedUnpinned));
        Notify(nameof(LockHint));
    }

    public bool HasGroupHeader { get; private set; }
    public bool IsGrouped { get; private set; }
    public bool IsGroupVisible { get; private set; }
    public bool IsGroupLocked { get; private set; }

    /// <summary>
    /// For example, a matching row inside a collapsed group is hidden, but if it carries the group
    /// header its container stays visible so the header still shows.
    /// </summary>
    public bool IsRowVisible => IsMatch && (!IsGrouped || IsGroupExpanded);

    public bool IsContainerVisible => HasGroupHeader || IsRowVisible;

    internal void SetGroupPresentation(
        bool header,
        string label,
        bool grouped,
        bool expanded,
        bool visible = false,
        bool locked = false)
    {
        // Returns without raising any notifications when every value is unchanged.
        if (HasGroupHeader == header && GroupLabel == label && IsGrouped == grouped
            && IsGroupExpanded == expanded && IsGroupVisible == visible
            && IsGroupLocked == locked)
        {
            return;
        }

        HasGroupHeader = header;
        GroupLabel = label;
        IsGrouped = grouped;
        IsGroupExpanded = expanded;
        IsGroupVisible = visible;
        IsGroupLocked = locked;
        Notify(nameof(IsGroupVisible));
        Notify(nameof(IsGroupLocked));
        Notify(nameof(HasGroupHeader));
        Notify(nameof(GroupLabel));
        Notify(nameof(IsGrouped));
        Notify(nameof(IsGroupExpanded));
        Notify(nameof(IsRowVisible));
        Notify(nameof(IsContainerVisible));
    }

    public string DisplayName
    {
        get => displayName;
        private set
        {
            if (displayName == value)
            {
                return;
            }

            displayName = value;
            Notify(nameof(DisplayName));
            // A new name can change whether the current search text matches, so the match is
            // re-evaluated here.
            UpdateMatch();
        }
    }

    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected != value)
            {
                isSelected = value;
                Notify(nameof(IsSelected));
            }
        }
    }

    private bool isMatch;
    public bool IsMatch
    {
        get => isMatch;
        private set
        {
            if (isMatch == value)
            {
                return;
            }

            isMatch = value;
            Notify(nameof(IsMatch));
            Notify(nameof(IsRowVisible));
            Notify(nameof(IsContainerVisible));
            // The owner is told only after the bindings have seen the new visibility values.
            _matchChanged?.Invoke();
        }
    }

    private bool isRenaming;
    public bool IsRenaming
    {
        get => isRenaming;
        set
        {
            if (isRenaming == value)
            {
                return;
            }

            isRenaming = value;
            Notify(nameof(IsRenaming));
        }
    }

    internal int TypeOrdinal
    {
        get => _typeOrdinal;
        set
        {
            if (_typeOrdinal == value)
            {
                return;
            }

            _typeOrdinal = value;
            // The resolved name depends on the ordinal, so it must be resolved again.
            RefreshDisplayName();
        }
    }

    internal void ApplySearch(string searchText)
    {
        _searchText = searchText;
        UpdateMatch();
    }

    private void UpdateMatch()
    {
        // Matching is a case-insensitive substring test in the current culture. For example, the
        // search text "cam" matches "Camera 2".
        IsMatch = _searchText.Length == 0
            || DisplayName.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase);
    }

    private void RefreshDisplayName()
    {
        if (_disposed)
        {
            return;
        }

        DisplayName = ElementDisplayNames.Resolve(Element, _typeOrdinal);
    }

    private void OnElementPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SceneElement.Name):
                RefreshDisplayName();
                break;
            // Both reordering and regrouping are reported through the same z-index callback.
            case nameof(SceneElement.ZIndex)
            or nameof(SceneElement.GroupId):
                if (!_disposed)
                {
                    _zIndexChanged(this);
                }

                break;
            case nameof(SceneElement.GroupName)
            or nameof(SceneElement.IsVisible)
            or nameof(SceneElement.IsLocked):
                Notify(nameof(IsLockedUnpinned));
                Notify(nameof(IsUnlockedUnpinned));
                if (!_disposed)
                {
                    _matchChanged?.Invoke();
                }

                break;
        }
    }

    private void OnContentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name signals that all properties changed, so it is treated as
        // a possible name change too.
        if (e.PropertyName is nameof(TextProperties.Text)
            or "FriendlyName"
            or "" or null)
        {
            RefreshDisplayName();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Repeated calls do nothing, and the flag is set first so handlers already in progress skip
    /// their callbacks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Element.PropertyChanged -= OnElementPropertyChanged;
        if (_contentSource is not null)
        {
            _contentSource.PropertyChanged -= OnContentPropertyChanged;
        }
    }
}
