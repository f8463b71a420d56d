/*
 * Edits an ordered filter chain held by an IFilterChainHost. The constructor clones the host's
 * filters into FilterListItemViewModel items, and every add, remove, move, toggle or parameter
 * edit writes the whole list back through ReplaceFilters. The catalog of choices merges registry
 * descriptors with two virtual camera filters, which exist only when the host is also a virtual
 * camera host. Host change events, virtual camera content events and culture changes are moved
 * onto the Avalonia UI thread before the list is rebuilt, and the selection is kept by index. A
 * failed write is logged, the list is reloaded from the host and the reason is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using System.Threading;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Filters;

public sealed class FilterEditorViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// AddFilter uses these ids through IsVirtualCameraContentFilter: if one of these filters is
    /// already in the list, it selects that item instead of adding a second one.
    /// </summary>
    internal const string VirtualCameraFlipFilterId = "virtual_camera_flip_horizontal";
    internal const string VirtualCameraCropFilterId = "virtual_camera_crop";

    private readonly IFilterChainHost _host;
    private readonly FilterRegistry _registry;
    /// <summary>
    /// Rebuilt in the constructor and on culture change because their display names are read from
    /// localization when they are created. It is empty when the host is not a virtual camera host.
    /// </summary>
    private IReadOnlyList<IFilterDescriptor> _virtualCameraDescriptors;
    /// <summary>
    /// Set while RebuildFromElement refills the list, so any change callback fired then does not
    /// write a half-built chain back to the host.
    /// </summary>
    private bool _suppressCommit;
    /// <summary>
    /// True only while Commit calls ReplaceFilters, so the host's FiltersChanged echo of that write
    /// is ignored. It is accessed through Volatile because the host may raise the event on another
    /// thread.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Volatile because event handlers on other threads may check it after Dispose has run.
    /// </summary>
    private volatile bool _disposed;
    private string? _errorReason;
    private FilterListItemViewModel? _selected;

    public string? ElementName { get; }

    public bool HasFilters => Filters.Count > 0;

    public string? ErrorReason
    {
        get => _errorReason;
        private set
        {
            // HasError is derived from the same field, so its change is raised together with this
            // one.
            if (SetProperty(ref _errorReason, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorReason);

    /// <summary>
    /// Null when the host does not also implement IVirtualCameraFilterHost; HasVirtualCameraContent
    /// and both edit flags derive from it.
    /// </summary>
    private IVirtualCameraFilterHost? VirtualCameraHost => _host as IVirtualCameraFilterHost;

    public bool HasVirtualCameraContent => VirtualCameraHost != null;

    public bool CanEditVirtualCameraContent => VirtualCameraHost?.CanEditContent == true;

    /// <summary>
    /// Example: a plain element host gives true, and a virtual camera host whose CanEditContent is
    /// false gives false.
    /// </summary>
    public bool CanEditEditor => !HasVirtualCameraContent || CanEditVirtualCameraContent;

    public FilterListItemViewModel? Selected
    {
        get => _selected;
        set
        {
            // Command availability depends on the selection and its index, so it is re-queried on
            // every change.
            if (SetProperty(ref _selected, value))
            {
                RaiseCommandStates();
            }
        }
    }

    /// <summary>Присоединённые эффекты ("что присоединено"), в порядке применения.</summary>
    public ObservableCollection<FilterListItemViewModel> Filters { get; } = new();

    /// <summary>Каталог доступных фильтров — из <see cref="FilterRegistry"/>, "что доступно".</summary>
    public ObservableCollection<FilterChoice> AvailableFilters { get; } = new();

    public ICommand AddFilterCommand { get; }
    public ICommand RemoveSelectedCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    /// <summary>
    /// Wraps the element in a new SceneElementFilterHost, which this editor then owns and disposes
    /// in Dispose.
    /// </summary>
    public FilterEditorViewModel(SceneElement element, FilterRegistry registry, string? elementName = null)
        : this(new SceneElementFilterHost(element ?? throw new ArgumentNullException(nameof(element)), elementName), registry) { }

    public FilterEditorViewModel(IFilterChainHost host, FilterRegistry registry)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        ElementName = host.DisplayName;
        // This must run before RebuildAvailableFilters and RebuildFromElement, because both read
        // the virtual camera descriptors.
        _virtualCameraDescriptors = VirtualCameraHost == null
            ? System.Array.Empty<IFilterDescriptor>()
            : CreateVirtualCameraDescriptors();

        RebuildAvailableFilters();

        // The commands are created before Selected is first assigned, because the Selected setter
        // calls RaiseCommandStates on them.
        AddFilterCommand = new Command<string>(AddFilter);
        RemoveSelectedCommand = new Command(RemoveSelected, () => Selected != null);
        // MoveUp is disabled on the first item and MoveDown on the last; Move checks the bounds
        // again anyway.
        MoveUpCommand = new Command(() => Move(-1), () => Selected != null && Filters.IndexOf(Selected) > 0);
        MoveDownCommand = new Command(() => Move(+1),
            () => Selected != null && Filters.IndexOf(Selected) < Filters.Count - 1);

        RebuildFromElement();
        Selected = Filters.Count > 0 ? Filters[0] : null;

        // Handlers are subscribed only after the initial build, so the first load does not depend
        // on an event; Dispose removes all three.
        _host.FiltersChanged += OnHostFiltersChanged;
        if (VirtualCameraHost is { } virtualCameraHost)
        {
            virtualCameraHost.ContentChanged += OnVirtualCameraContentChanged;
        }
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    // Имена фильтров и заголовки параметров локализованы, а локаль могли сменить
    // после открытия редактора — пересобираем список и конфигурацию по новой локали.
    private void OnCultureChanged()
    {
        if (_disposed)
        {
            return;
        }
        // Reposts itself to the UI thread; the reposted call enters here again and checks
        // _disposed again.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(OnCultureChanged);
            return;
        }

        // The index is captured before the rebuild so that the same position is reselected among
        // the relocalized items.
        int keepIndex = _selected == null ? -1 : Filters.IndexOf(_selected);
        _virtualCameraDescriptors = VirtualCameraHost == null
            ? System.Array.Empty<IFilterDescriptor>()
            : CreateVirtualCameraDescriptors();
        RebuildAvailableFilters();
        RebuildAndRestoreSelection(keepIndex);
    }

    /// <summary>
    /// Registry filters come first, then the virtual camera filters; only color correction gets
    /// relocalized names here.
    /// </summary>
    private void RebuildAvailableFilters()
    {
        AvailableFilters.Clear();
        foreach (IFilterDescriptor descriptor in _registry.All())
        {
            IFilterDescriptor localized = LocalizeDescriptor(descriptor);
            AvailableFilters.Add(new FilterChoice(localized.Id, localized.DisplayName));
        }
        foreach (IFilterDescriptor descriptor in _virtualCameraDescriptors)
        {
            AvailableFilters.Add(new FilterChoice(descriptor.Id, descriptor.DisplayName));
        }
    }

    private void OnVirtualCameraContentChanged()
    {
        if (_disposed)
        {
            return;
        }
        // Only the editability flags are raised; the filter list itself is not touched.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    RaiseVirtualCameraContent();
                }
            });
            return;
        }
        RaiseVirtualCameraContent();
    }

    private void RaiseVirtualCameraContent()
    {
        OnPropertyChanged(nameof(CanEditVirtualCameraContent));
        OnPropertyChanged(nameof(CanEditEditor));
    }

    /// <summary>
    /// Хост обновил свои фильтры извне — перечитываем список, сохраняя выделение по индексу.
    /// Свои коммиты игнорируются (<see cref="_committing"/>): редактор сам знает, что записал.
    /// </summary>
    private void OnHostFiltersChanged()
    {
        if (_disposed)
        {
            return;
        }
        if (Volatile.Read(ref _committing))
        {
            return;
        }
        // Хост может обновлять фильтры с фонового потока — перерисовку делаем на UI-потоке.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    RebuildAndRestoreSelection();
                }
            });
            return;
        }
        RebuildAndRestoreSelection();
    }

    /// <summary>
    /// Example: with the selection at index 3 and a rebuilt list of 2 items, Math.Clamp picks index
    /// 1. With no selection (-1) it picks index 0, and an empty list gives null.
    /// </summary>
    private void RebuildAndRestoreSelection(int? restoreIndex = null)
    {
        int keepIndex = restoreIndex ?? (_selected != null ? Filters.IndexOf(_selected) : -1);
        RebuildFromElement();
        Selected = Filters.Count == 0 ? null : Filters[Math.Clamp(keepIndex < 0 ? 0 : keepIndex, 0, Filters.Count - 1)];
        RaiseCommandStates();
    }

    /// <summary>Положить в список модели все фильтры объекта. Без коммитов в объект.</summary>
    private void RebuildFromElement()
    {
        // Создаём независимые модели — редактор не держит ссылок на живые FilterConfig
        // объекта. Тип параметра определяет дескриптор фильтра.
        FilterConfig[] current = _host.Filters.Select(filter => filter.Clone()).ToArray();

        // The try/finally makes sure _suppressCommit is cleared even if building an item throws.
        _suppressCommit = true;
        try
        {
            Filters.Clear();
            foreach (FilterConfig filter in current)
            {
                // An unknown id gives a null descriptor. The item still keeps the whole cloned
                // config, so its settings go back to the host unchanged on the next commit.
                IFilterDescriptor? descriptor = ResolveDescriptor(filter.Id);
                Filters.Add(new FilterListItemViewModel(filter, descriptor, Commit));
            }
        }
        finally
        {
            _suppressCommit = false;
        }
        OnPropertyChanged(nameof(HasFilters));
    }

    private void AddFilter(string? id)
    {
        // Null or empty ids and ids with no descriptor are ignored without any error.
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        IFilterDescriptor? descriptor = ResolveDescriptor(id);
        if (descriptor == null)
        {
            return;
        }

        // Virtual camera filters are single-instance here: adding one that is already present only
        // selects it.
        if (IsVirtualCameraContentFilter(id)
            && Filters.FirstOrDefault(item => item.FilterId == id) is { } existing)
        {
            Selected = existing;
            return;
        }

        // The new filter starts enabled and carries the descriptor's display name.
        FilterConfig config = new(id, descriptor.DisplayName, true);

        // Индекс для восстановления выделения берём из текущего выделения.
        int restoreIndex = Selected == null ? -1 : Filters.IndexOf(Selected);
        FilterListItemViewModel item = new(config, descriptor, Commit);
        Filters.Add(item);
        Selected = item;
        OnPropertyChanged(nameof(HasFilters));
        // restoreIndex is the previous selection. If the host rejects the chain, the rebuilt list
        // does not contain the new item, so the user's earlier position is reselected.
        Commit(restoreIndex);
        RaiseCommandStates();
    }

    private void RemoveSelected()
    {
        if (Selected == null)
        {
            return;
        }
        int index = Filters.IndexOf(Selected);
        if (index < 0)
        {
            return;
        }
        Filters.RemoveAt(index);
        // Example: removing index 2 of 3 leaves 2 items and selects Filters[Math.Min(2, 1)], the
        // new last item.
        Selected = Filters.Count > 0 ? Filters[Math.Min(index, Filters.Count - 1)] : null;
        OnPropertyChanged(nameof(HasFilters));
        // The removed index is passed so that a failed write, which restores the host's list
        // including that item, reselects it.
        Commit(index);
        RaiseCommandStates();
    }

    private void MoveUp() => Move(-1);

    private void MoveDown() => Move(+1);

    private void Move(int delta)
    {
        if (Selected == null)
        {
            return;
        }
        int index = Filters.IndexOf(Selected);
        int target = index + delta;
        // Example: moving index 0 by -1 gives a target of -1, and nothing happens.
        if (index < 0 || target < 0 || target >= Filters.Count)
        {
            return;
        }
        Filters.Move(index, target);
        // The old index is passed because a failed write reloads the unmoved order, in which the
        // same item is at that index.
        Commit(index);
        RaiseCommandStates();
    }

    /// <summary>Записать список обратно в хост. Полная замена — жёсткое правило.</summary>
    private void Commit() => Commit(_selected == null ? -1 : Filters.IndexOf(_selected));

    /// <summary>
    /// Every item's config is cloned, so the host never holds the editor's live objects; a
    /// successful write clears any earlier error.
    /// </summary>
    private void Commit(int restoreSelectionIndex)
    {
        if (_suppressCommit)
        {
            return;
        }

        Volatile.Write(ref _committing, true);
        try
        {
            FilterConfig[] chain = Filters.Select(item => item.Config.Clone()).ToArray();
            _host.ReplaceFilters(chain);
            ErrorReason = null;
        }
        catch (Exception exception)
        {
            // Причина словом доходит до UI вместо молчаливого «не применилось».
            DiagnosticsLogger.Error(nameof(FilterEditorViewModel), exception);
            // The list is reverted to what the host actually holds before the error is shown, so
            // the UI never displays a chain that was not applied.
            RebuildAndRestoreSelection(restoreSelectionIndex);
            ErrorReason = string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
        }
        finally
        {
            Volatile.Write(ref _committing, false);
        }
    }

    private void RaiseCommandStates()
    {
        (RemoveSelectedCommand as Command)?.RaiseCanExecuteChanged();
        (MoveUpCommand as Command)?.RaiseCanExecuteChanged();
        (MoveDownCommand as Command)?.RaiseCanExecuteChanged();
    }

    /// <summary>Дескриптор по Id из каталога; неизвестный — <c>null</c>.</summary>
    private IFilterDescriptor? ResolveDescriptor(string id)
    {
        // Registry entries take precedence over virtual camera descriptors with the same id, and
        // only registry results pass through LocalizeDescriptor.
        IFilterDescriptor? registered = _registry.Get(id);
        if (registered != null)
        {
            return LocalizeDescriptor(registered);
        }

        return _virtualCameraDescriptors.FirstOrDefault(candidate => candidate.Id == id);
    }

    private static IFilterDescriptor LocalizeDescriptor(IFilterDescriptor descriptor)
    {
        // Only color_correction is relocalized; every other descriptor is returned unchanged.
        if (descriptor.Id != "color_correction")
        {
            return descriptor;
        }

        LocalizationManager localization = LocalizationManager.Instance;
        // Parameters are copied with a with-expression. Keys not listed in the switch keep their
        // DisplayName, or fall back to the key when it is null.
        FilterParameter[] parameters = descriptor.Parameters.Select(parameter => parameter with
        {
            DisplayName = parameter.Key switch
            {
                "brightness" => localization.Get("FilterBrightness"),
                "contrast" => localization.Get("FilterContrast"),
                "saturation" => localization.Get("FilterSaturation"),
                "gamma" => localization.Get("FilterGamma"),
                "hue" => localization.Get("FilterHue"),
                "wb_temperature" => localization.Get("FilterWhiteBalanceTemperature"),
                "wb_tint" => localization.Get("FilterWhiteBalanceTint"),
                _ => parameter.DisplayName ?? parameter.Key,
            },
        }).ToArray();

        return new LocalizedFilterDescriptor(descriptor, localization.Get("FilterColorCorrection"), parameters);
    }

    internal static bool IsVirtualCameraContentFilter(string id)
        => id is VirtualCameraFlipFilterId or VirtualCameraCropFilterId;

    /// <summary>
    /// The flip filter has no parameters. The crop filter has four float parameters, left, top,
    /// width and height, each with a localized display name.
    /// </summary>
    private static IReadOnlyList<IFilterDescriptor> CreateVirtualCameraDescriptors()
    {
        LocalizationManager localization = LocalizationManager.Instance;
        return
        [
            new VirtualCameraFilterDescriptor(
                VirtualCameraFlipFilterId,
                localization.Get("VirtualCameraFlip"),
                Array.Empty<FilterParameter>()),
            new VirtualCameraFilterDescriptor(
                VirtualCameraCropFilterId,
                localization.Get("VirtualCameraContentCrop"),
                [
                    new FilterParameter(
                        "left",
                        FilterParameterType.Float,
                        0d,
                        0d,
                        100d,
                        localization.Get("VirtualCameraCropLeft")),
                    new FilterParameter(
                        "top",
                        FilterParameterType.Float,
                        0d,
                        0d,
                        100d,
                        localization.Get("VirtualCameraCropTop")),
                    new FilterParameter(
                        "width",
                        FilterParameterType.Float,
                        100d,
                        0d,
                        100d,
                        localization.Get("VirtualCameraCropWidth")),
                    new FilterParameter(
                        "height",
                        FilterParameterType.Float,
                        100d,
                        0d,
                        100d,
                        localization.Get("VirtualCameraCropHeight")),
                ]),
        ];
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before anything else, so handlers already queued on the dispatcher see it and skip
        // their work; a second Dispose call returns at once.
        _disposed = true;
        _host.FiltersChanged -= OnHostFiltersChanged;
        if (VirtualCameraHost is { } virtualCameraHost)
        {
            virtualCameraHost.ContentChanged -= OnVirtualCameraContentChanged;
        }
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        // The host is disposed here too, so the editor owns any host it is given.
        _host.Dispose();
    }
}

/// <summary>
/// Wraps a descriptor to replace its display name and parameters while delegating Id, Version and
/// Capabilities. A null name or a null parameter list falls back to the source's value.
/// </summary>
internal sealed class LocalizedFilterDescriptor : IFilterDescriptor
{
    private readonly IFilterDescriptor _source;

    internal LocalizedFilterDescriptor(
        IFilterDescriptor source,
        string? displayName,
        IReadOnlyList<FilterParameter> parameters)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        DisplayName = displayName ?? source.DisplayName;
        Parameters = parameters ?? source.Parameters;
    }

    public string Id => _source.Id;

    public int Version => _source.Version;

    public string DisplayName { get; }

    public FilterCapabilities Capabilities => _source.Capabilities;

    public IReadOnlyList<FilterParameter> Parameters { get; }
}

/// <summary>
/// Describes the editor-defined virtual camera filters, which are not in FilterRegistry; the
/// version is fixed at 1 and the capabilities at Gpu.
/// </summary>
internal sealed class VirtualCameraFilterDescriptor : IFilterDescriptor
{
    public VirtualCameraFilterDescriptor(
        string id,
        string displayName,
        IReadOnlyList<FilterParameter> parameters)
    {
        Id = id;
        DisplayName = displayName;
        Parameters = parameters;
    }

    public string Id { get; }

    public int Version => 1;

    public string DisplayName { get; }

    public FilterCapabilities Capabilities => FilterCapabilities.Gpu;

    public IReadOnlyList<FilterParameter> Parameters { get; }
}
