/*
 * Backs a light-control screen. It keeps a live list of lights and their groups, sends on, off and
 * state-read calls through ILightControlService, and stores device passwords in a credential vault
 * under a Guid. Group, role and device edits all follow one pattern: build replacement arrays,
 * hand them to PersistGroups, and change the bound observable collections only once the durable
 * save succeeds. Each device's IsBusy is set around every service call. Collection and property
 * change handlers then re-raise the CanExecute of the device commands and group rows, so buttons
 * track busy and on/off state.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.LightControl;

using RelayCommand = CallaVia.Studio.Domain.Presentation.RelayCommand;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Devices and DeviceGroups are the in-memory copy of what _appSettings stores. After each
/// successful save the settings lists are pointed back at the live device instances.
/// </summary>
public class LightControlViewModel : BaseViewModel
{
    /// <summary>
    /// One entry in the group picker used by the device editor. A null Id is the "no group" entry,
    /// which RebuildAvailableGroups always places at index 0.
    /// </summary>
    public sealed class DeviceGroupItem : BaseViewModel
    {
        private string _displayName;

        public DeviceGroupItem(Guid? id, string displayName)
        {
            Id = id;
            _displayName = displayName;
        }

        public Guid? Id { get; }

        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        /// <summary>
        /// Lets RebuildAvailableGroups relabel an entry in place after a rename or culture change,
        /// so a bound selection keeps the same instance.
        /// </summary>
        internal void UpdateLabel(string value) => DisplayName = value;

        /// <summary>
        /// Returns the label, so a control that displays items through ToString shows the group
        /// name.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Null while a new group is being created; otherwise the group being renamed. SaveGroup uses
    /// this to choose between append and replace.
    /// </summary>
    private LightDeviceGroup? _editingGroup;
    private DeviceGroupItem? _newDeviceGroup;
    private bool _isEditingGroup;
    /// <summary>
    /// Selected group in the device editor. SaveDeviceAsync copies its Id into the new device's
    /// GroupId.
    /// </summary>
    public DeviceGroupItem? NewDeviceGroup { get => _newDeviceGroup; set => SetProperty(ref _newDeviceGroup, value); }
    /// <summary>
    /// Null is stored as empty, so the Trim in SaveGroupCommand's predicate never meets null. Each
    /// change re-evaluates that predicate.
    /// </summary>
    public string GroupName { get => _groupName; set { if (SetProperty(ref _groupName, value ?? string.Empty)) ((Command)SaveGroupCommand).RaiseCanExecuteChanged(); } }
    public bool IsEditingGroup { get => _isEditingGroup; private set => SetProperty(ref _isEditingGroup, value); }
    /// <summary>
    /// Holds the localized message of the last failed save, duplicate or credential operation;
    /// empty means no error. HasConfigurationError is raised with it because it is computed from
    /// this value.
    /// </summary>
    public string ConfigurationError { get => _configurationError; private set { if (SetProperty(ref _configurationError, value)) OnPropertyChanged(nameof(HasConfigurationError)); } }
    public bool HasConfigurationError => ConfigurationError.Length > 0;
    /// <summary>
    /// This command and the four group commands below are assigned in InitializeDeviceCatalog,
    /// which the constructor calls. They are null until then.
    /// </summary>
    public ICommand NewGroupCommand { get; private set; } = null!;

    public ICommand EditGroupCommand { get; private set; } = null!;

    public ICommand DeleteGroupCommand { get; private set; } = null!;

    public ICommand SaveGroupCommand { get; private set; } = null!;

    public ICommand CancelGroupCommand { get; private set; } = null!;

    /// <summary>
    /// The migration runs on the settings before the groups are copied, so DeviceGroups starts from
    /// the migrated list. SaveGroupCommand accepts 1 to 128 characters after trimming, the same
    /// bound SaveGroup checks again.
    /// </summary>
    private void InitializeDeviceCatalog()
    {
        LightDeviceGroupMigration.Apply(_appSettings);
        foreach (var group in _appSettings.LightDeviceGroups) DeviceGroups.Add(group);
        NewGroupCommand = new Command(() => BeginGroupEdit(null));
        EditGroupCommand = new Command<LightDeviceGroup>(BeginGroupEdit);
        DeleteGroupCommand = new Command<LightDeviceGroup>(DeleteGroup);
        SaveGroupCommand = new Command(SaveGroup, () => GroupName.Trim() is { Length: > 0 and <= 128 });
        CancelGroupCommand = new Command(() => IsEditingGroup = false);
    }

    /// <summary>
    /// Reconciles AvailableDeviceGroups with the "none" entry followed by DeviceGroups. Matching
    /// items are moved and relabelled rather than recreated. Example: the picker holds [None, B]
    /// and the desired list is [None, A, B]. At index 1, A is missing and is inserted, giving
    /// [None, A, B]. At index 2, B is already in place. Any trailing leftovers are then removed.
    /// </summary>
    private void RebuildAvailableGroups()
    {
        // The selection is remembered by Id, because the items may be moved or removed below.
        var selected = NewDeviceGroup?.Id;
        var desired = DeviceGroups
            .Select<LightDeviceGroup, (Guid? Id, string Label)>(group => (group.Id, group.DisplayName))
            .Prepend((Id: default(Guid?), Label: RoleDisplayName(LightRole.None)))
            .ToArray();
        for (var index = 0; index < desired.Length; index++)
        {
            // The search covers the whole list, so an item found after index is moved forward.
            // Items before index are already final.
            var item = AvailableDeviceGroups.FirstOrDefault(group => group.Id == desired[index].Id);
            if (item is null) AvailableDeviceGroups.Insert(index, new(desired[index].Id, desired[index].Label));
            else
            {
                item.UpdateLabel(desired[index].Label);
                var current = AvailableDeviceGroups.IndexOf(item);
                if (current != index) AvailableDeviceGroups.Move(current, index);
            }
        }
        while (AvailableDeviceGroups.Count > desired.Length) AvailableDeviceGroups.RemoveAt(AvailableDeviceGroups.Count - 1);
        // Restores the previous selection. If that group is gone, it falls back to index 0, the
        // "none" entry.
        NewDeviceGroup = AvailableDeviceGroups.FirstOrDefault(group => group.Id == selected) ?? AvailableDeviceGroups[0];
    }
    /// <summary>
    /// A null group starts creation of a new group. Otherwise the name field is prefilled for
    /// renaming. Any earlier error is cleared.
    /// </summary>
    private void BeginGroupEdit(LightDeviceGroup? group)
    {
        _editingGroup = group;
        GroupName = group?.DisplayName ?? "";
        ConfigurationError = "";
        IsEditingGroup = true;
    }
    /// <summary>
    /// Swaps in the new lists and saves. If the save fails, it puts the old list references back
    /// and shows SaveFailed. Example: when deleting a group, the settings briefly hold the
    /// shortened group list. If SaveDurably does not report success, both lists revert, false is
    /// returned, and the caller leaves its observable collections untouched.
    /// </summary>
    private bool PersistGroups(LightDeviceGroup[] groups, LightDevice[] devices)
    {
        // Keeps the previous list references so that a failed save can restore exactly what was
        // there before.
        var original = (_appSettings.LightDeviceGroups, _appSettings.LightDevices);
        // ToList creates new lists, so the settings never hold the arrays the callers built.
        _appSettings.LightDeviceGroups = groups.ToList();
        _appSettings.LightDevices = devices.ToList();
        if (_appSettings.SaveDurably().Succeeded)
        {
            ConfigurationError = "";
            return true;
        }
        _appSettings.LightDeviceGroups = original.LightDeviceGroups;
        _appSettings.LightDevices = original.LightDevices;
        ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_SaveFailed");
        return false;
    }
#pragma warning restore CA1031
    private void SaveGroup()
    {
        // Refuses while a device save or credential read is running, or when no group editor is
        // open.
        if (IsDeviceEditorBusy || !IsEditingGroup)
            return;
        // The group being renamed was deleted while the editor was open. The editor closes without
        // saving anything.
        if (_editingGroup is not null && !DeviceGroups.Any(group => group.Id == _editingGroup.Id))
        {
            IsEditingGroup = false;
            _editingGroup = null;
            return;
        }
        var name = GroupName.Trim();
        // Repeats the command's bound check, because SaveGroup can also be reached without going
        // through CanExecute.
        if (name.Length is 0 or > 128)
            return;
        // Names are compared case-insensitively, skipping the group being renamed. Renaming
        // "Stage" to "stage" therefore passes, while creating a second "stage" sets
        // DuplicateGroup.
        if (DeviceGroups.Any(group => group.Id != _editingGroup?.Id && string.Equals(group.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_DuplicateGroup");
            return;
        }
        // A new group gets the Socket icon. A rename uses a record copy, so the group keeps its
        // Id, icon and LegacyRole.
        var edited = (_editingGroup is null
            ? new LightDeviceGroup { Name = name, Icon = StudioDeviceIcon.Socket }
            : _editingGroup with { Name = name });
        var groups = _editingGroup is null
            ? DeviceGroups.Append(edited).ToArray()
            : DeviceGroups.Select(group => group.Id == edited.Id ? edited : group).ToArray();
        // If the save fails, the visible state stays as it was and the editor stays open with the
        // error shown.
        if (!PersistGroups(groups, Devices.ToArray())) return;
        var original = _editingGroup;
        // The Id was confirmed present at the top of this method, and nothing has awaited since,
        // so First finds the entry.
        var index = original is null ? -1 : DeviceGroups.IndexOf(DeviceGroups.First(group => group.Id == original.Id));
        if (index < 0)
            DeviceGroups.Add(edited);
        else
            DeviceGroups[index] = edited;
        IsEditingGroup = false;
        // Rebuilds the rows and the picker so the new or renamed group appears everywhere.
        RebuildRoleItems();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deletes a group and moves its devices to no group and role None. The deletion and the device
    /// changes are saved together in one save.
    /// </summary>
    private void DeleteGroup(LightDeviceGroup? group)
    {
        if (IsDeviceEditorBusy)
            return;
        if (group is null || !DeviceGroups.Contains(group))
            return;
        // Members are the devices whose GroupId matches, plus, for a group migrated from a role,
        // the devices that carry that role. Example: deleting the group with LegacyRole Main also
        // takes in a Main device whose GroupId is null.
        var affected = Devices.Where(device => device.GroupId == group.Id || (group.LegacyRole != LightRole.None && device.Role == group.LegacyRole)).ToArray();
        // Nothing changes while any member has a command or state read running.
        if (affected.Any(device => device.IsBusy))
            return;
        var members = new HashSet<LightDevice>(affected);
        // Builds cleared copies for the save, so the live device objects stay untouched if
        // persisting fails.
        var replacements = Devices.Select(device => members.Contains(device)
            ? new LightDevice(device.Name, device.IpAddress) { Id = device.Id, Icon = device.Icon, Role = LightRole.None, GroupId = null, CredentialId = device.CredentialId }
            : device).ToArray();
        if (!PersistGroups(DeviceGroups.Where(item => item.Id != group.Id).ToArray(), replacements)) return;
        // The save succeeded, so the live objects now get the same cleared values.
        foreach (var device in affected)
        {
            device.Role = LightRole.None;
            device.GroupId = null;
        }
        DeviceGroups.Remove(group);
        if (_editingGroup?.Id == group.Id) { _editingGroup = null; IsEditingGroup = false; }
        // PersistGroups stored the copies. This points the settings back at the live instances,
        // which now carry the same values.
        _appSettings.LightDevices = Devices.ToList();
        RebuildRoleItems();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when the device already has this group or the change was saved. It returns
    /// false for an unknown device or group, a busy device or editor, or a failed save. The
    /// device's role follows the group's LegacyRole, or None when groupId is null.
    /// </summary>
    public bool SetDeviceGroup(LightDevice device, Guid? groupId)
    {
        if (IsDeviceEditorBusy || !Devices.Contains(device)) return false;
        var group = DeviceGroups.FirstOrDefault(item => item.Id == groupId);
        if (groupId is not null && group is null) return false;
        // Already in place, so nothing is saved.
        if (device.GroupId == groupId && device.Role == (group?.LegacyRole ?? LightRole.None)) return true;
        if (device.IsBusy) return false;
        // The copy carries the new group and role, so the live device changes only after the save
        // succeeds.
        var candidate = new LightDevice(device.Name, device.IpAddress) { Id = device.Id, Icon = device.Icon, GroupId = groupId, Role = group?.LegacyRole ?? LightRole.None, CredentialId = device.CredentialId };
        if (!PersistGroups(DeviceGroups.ToArray(), [.. Devices.Select(item => ReferenceEquals(item, device) ? candidate : item)])) return false;
        device.Role = candidate.Role;
        device.GroupId = candidate.GroupId;
        _appSettings.LightDevices = Devices.ToList();
        RaiseGroupCanExecuteChanged();
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Live list of groups. Its order defines the order of the picker entries after the "none"
    /// entry.
    /// </summary>
    public ObservableCollection<LightDeviceGroup> DeviceGroups { get; } = new();

    /// <summary>
    /// Picker entries built by RebuildAvailableGroups. Index 0 is always the "none" entry, which
    /// ResetDeviceEditor and BeginDeviceEditAsync rely on.
    /// </summary>
    public ObservableCollection<DeviceGroupItem> AvailableDeviceGroups { get; } = new();
    private string _groupName = "", _configurationError = "";
    public ObservableCollection<LightDevice> Devices { get; }
    public event EventHandler? StateChanged;

    public LightDevice? SelectedDevice
    {
        get => _selectedDevice;
        set => SetProperty(ref _selectedDevice, value);
    }

    /// <summary>
    /// Null is stored as empty. Any change re-evaluates AddDeviceCommand.
    /// </summary>
    public string NewDeviceName
    {
        get => _newDeviceName;
        set
        {
            if (SetProperty(ref _newDeviceName, value ?? string.Empty))
                ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged();
        }
    }

    public string NewDeviceIpAddress
    {
        get => _newDeviceIpAddress;
        set
        {
            if (SetProperty(ref _newDeviceIpAddress, value ?? string.Empty))
                ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// True while the add or edit form is shown. ShowAddDeviceForm and BeginDeviceEditAsync set it;
    /// a successful save or cancel clears it.
    /// </summary>
    public bool IsAddingDevice
    {
        get => _isAddingDevice;
        set => SetProperty(ref _isAddingDevice, value);
    }

    /// <summary>
    /// Rebuilt with AvailableRoles on every RebuildRoleItems, keeping the same role selected.
    /// </summary>
    public LightRoleItem? NewDeviceRole { get => _newDeviceRole; set => SetProperty(ref _newDeviceRole, value); }

    public ObservableCollection<LightRoleItem> AvailableRoles { get; } = new();
    public ObservableCollection<LightGroupRow> GroupRows { get; } = new();

    public ICommand AddDeviceCommand { get; }
    public ICommand RemoveDeviceCommand { get; }
    public ICommand TurnOnCommand { get; }
    public ICommand TurnOffCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand TurnOnAllCommand { get; }
    public ICommand TurnOffAllCommand { get; }
    public ICommand ShowAddDeviceFormCommand { get; }
    public ICommand CancelAddDeviceCommand { get; }
    public ShellyDiscoveryViewModel Discovery { get; }
    public ICommand UseDiscoveredDeviceCommand { get; }

#pragma warning disable CA1031
    /// <summary>
    /// Uses the shared credential vault and the discovery model supplied by the caller.
    /// </summary>
    public LightControlViewModel(AppSettings appSettings, ILightControlService lightService, ShellyDiscoveryViewModel discovery) : this(appSettings, lightService, ShellyCredentialVault.Shared, discovery) { }

    /// <summary>
    /// A lightService left at its default is replaced by a LightControlService in the internal
    /// constructor. commandTime supplies the timestamps for the command cooldown.
    /// </summary>
    public LightControlViewModel(AppSettings appSettings, ILightControlService lightService = null!, TimeProvider? commandTime = null) : this(appSettings, lightService, ShellyCredentialVault.Shared, null, commandTime) { }

    /// <summary>
    /// The order matters. InitializeDeviceEditor must run before any device is added, because the
    /// collection handler casts EditDeviceCommand. RebuildRoleItems needs DeviceGroups and fills
    /// the picker that the editor reset reads. The CollectionChanged handler is attached before
    /// LoadDevices so that loaded devices get PropertyChanged subscriptions.
    /// </summary>
    internal LightControlViewModel(AppSettings appSettings, ILightControlService? lightService, ShellyCredentialVault credentialVault, ShellyDiscoveryViewModel? discovery = null, TimeProvider? commandTime = null)
    {
        _credentialVault = credentialVault ?? throw new ArgumentNullException(nameof(credentialVault));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        Discovery = discovery ?? new(new ShellyDiscoveryService());
        UseDiscoveredDeviceCommand = new Command<ShellyDiscoveryCandidate>(UseDiscoveredDevice);
        _lightService = lightService ?? new LightControlService();
        _commandTime = commandTime ?? TimeProvider.System;
        Devices = new ObservableCollection<LightDevice>();
        AddDeviceCommand = new AsyncCommand(SaveDeviceAsync, CanAddDevice);
        RemoveDeviceCommand = new AsyncCommand<LightDevice>(RemoveDeviceAsync, CanRemoveDevice);
        // Turning on is allowed when the device is idle and its state is off or unknown (null).
        // Turning off is the mirror case.
        TurnOnCommand = new AsyncCommand<LightDevice>(TurnOnAsync, d => d is { IsBusy: false, IsOn: not true });
        TurnOffCommand = new AsyncCommand<LightDevice>(TurnOffAsync, d => d is { IsBusy: false, IsOn: not false });
        ToggleCommand = new AsyncCommand<LightDevice>(ToggleAsync, d => d is { IsBusy: false });
        TurnOnAllCommand = new AsyncCommand(TurnOnAllAsync);
        TurnOffAllCommand = new AsyncCommand(TurnOffAllAsync);
        ShowAddDeviceFormCommand = new Command(ShowAddDeviceForm, () => !IsDeviceEditorBusy);
        CancelAddDeviceCommand = new Command(CancelAddDevice, () => !IsDeviceEditorBusy);
        InitializeDeviceCatalog();
        InitializeDeviceEditor();
        RebuildRoleItems();
        // Localized labels for roles, icons, groups and discovery are rebuilt whenever the culture
        // changes.
        LocalizationManager.Instance.CultureChanged += RebuildRoleItems;
        Devices.CollectionChanged += OnDevicesCollectionChanged;
        LoadDevices();
        // The initial state read is started and not awaited.
        _ = RefreshDeviceStatesAsync();
    }
#pragma warning restore CA1031

    /// <summary>
    /// Any role outside the three named ones maps to the "none" label.
    /// </summary>
    private static string RoleDisplayName(LightRole role) => LocalizationManager.Instance.Get(role switch
    {
        LightRole.Main => "LightRoleMain",
        LightRole.Background => "LightRoleBackground",
        LightRole.Rim => "LightRoleRim",
        _ => "LightRoleNone"
    });

    /// <summary>
    /// Runs at startup, on culture change and after group saves and deletes. Role and icon
    /// selections are kept by value across the rebuild.
    /// </summary>
    private void RebuildRoleItems()
    {
        Discovery.RefreshLocalization();
        RebuildDeviceIcons();
        var selected = _newDeviceRole?.Role ?? LightRole.None;
        AvailableRoles.Clear();
        foreach (var role in new[] { LightRole.None, LightRole.Main, LightRole.Background, LightRole.Rim })
            AvailableRoles.Add(new LightRoleItem(role, RoleDisplayName(role)));
        NewDeviceRole = AvailableRoles.First(r => r.Role == selected);
        GroupRows.Clear();
        // Three fixed rows for the legacy roles come first, each labelled with its migrated
        // group's name if one exists. They are followed by one row per group that has no legacy
        // role.
        foreach (var role in new[] { LightRole.Main, LightRole.Background, LightRole.Rim })
            GroupRows.Add(new LightGroupRow(role, DeviceGroups.FirstOrDefault(group => group.LegacyRole == role)?.DisplayName ?? RoleDisplayName(role), this));
        foreach (var group in DeviceGroups.Where(group => group.LegacyRole == LightRole.None))
            GroupRows.Add(new LightGroupRow(group, this));
        RebuildAvailableGroups();
        RaiseGroupCanExecuteChanged();
    }

    private void RaiseGroupCanExecuteChanged()
    {
        foreach (var row in GroupRows)
            row.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Moves PropertyChanged subscriptions along with the list, so removed devices stop driving the
    /// commands. A replace event lists the item in both OldItems and NewItems.
    /// </summary>
    private void OnDevicesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (LightDevice d in e.OldItems) d.PropertyChanged -= OnDevicePropertyChanged;
        if (e.NewItems is not null)
            foreach (LightDevice d in e.NewItems) d.PropertyChanged += OnDevicePropertyChanged;
        RaiseGroupCanExecuteChanged();
        RaiseDeviceCanExecuteChanged();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnDevicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties affect command availability and row state.
        if (e.PropertyName is nameof(LightDevice.IsOn) or nameof(LightDevice.IsBusy) or nameof(LightDevice.GroupId))
        {
            RaiseDeviceCanExecuteChanged();
            RaiseGroupCanExecuteChanged();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The casts rely on these commands being constructed as the AsyncCommand types used here.
    /// </summary>
    private void RaiseDeviceCanExecuteChanged()
    {
        ((AsyncCommand<LightDevice>)TurnOnCommand).RaiseCanExecuteChanged();
        ((AsyncCommand<LightDevice>)TurnOffCommand).RaiseCanExecuteChanged();
        ((AsyncCommand<LightDevice>)ToggleCommand).RaiseCanExecuteChanged();
        ((AsyncCommand<LightDevice>)EditDeviceCommand).RaiseCanExecuteChanged();
        ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged();
        ((AsyncCommand<LightDevice>)RemoveDeviceCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Used by the legacy role rows. The matching devices are switched in parallel; a device that
    /// is busy or refused simply stays as it is.
    /// </summary>
    internal async Task TurnRoleAsync(LightRole role, bool on)
    {
        await Task.WhenAll(Devices.Where(d => d.Role == role).ToList()
            .Select(d => on ? TurnOnAsync(d) : TurnOffAsync(d)));
    }

    /// <summary>
    /// A null role targets every device. The result counts targets and successes. Example: three
    /// targets with one busy gives (3, 2). With no targets it returns (0, 0) without calling the
    /// service.
    /// </summary>
    internal async Task<LightControlResult> SetGroupStateAsync(LightRole? role, bool on, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targets = Devices.Where(device => role is null || device.Role == role.Value).ToArray();
        if (targets.Length is 0) return new(0, 0);
        var results = await Task.WhenAll(targets.Select(device => SetDeviceStateAsync(device, on, cancellationToken)));
        return new(targets.Length, results.Count(success => success));
    }

    /// <summary>
    /// A group Id not present in DeviceGroups yields no targets, even if devices still reference
    /// it.
    /// </summary>
    internal LightDevice[] ResolveDeviceTargets(Guid id, bool isGroup)
    {
        if (isGroup && !DeviceGroups.Any(group => group.Id == id)) return [];
        return Devices.Where(device => isGroup ? device.GroupId == id : device.Id == id).ToArray();
    }

    /// <summary>
    /// If any target is busy, nothing is sent and the result is (count, 0). Otherwise all targets
    /// are turned off when every one reports on, and on in any other case. Example: states on, off
    /// and unknown lead to turning all three on.
    /// </summary>
    internal async Task<LightControlResult> ToggleTargetStateAsync(Guid id, bool isGroup, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targets = ResolveDeviceTargets(id, isGroup);
        if (targets.Length is 0 || targets.Any(device => device.IsBusy))
            return new(targets.Length, 0);
        var on = !targets.All(device => device.IsOn == true);
        var results = await Task.WhenAll(targets.Select(device => SetDeviceStateAsync(device, on, cancellationToken)));
        return new(targets.Length, results.Count(success => success));
    }

    /// <summary>
    /// Assigning a role also assigns the group holding that LegacyRole. If no such group exists
    /// yet, one is created through LightDeviceGroupMigration and saved together with the device
    /// change. Role None clears the group.
    /// </summary>
    public void SetDeviceRole(LightDevice device, LightRole role)
    {
        if (IsDeviceEditorBusy || device.Role == role || device.IsBusy || !Devices.Contains(device) || !Enum.IsDefined(role)) return;
        var group = role == LightRole.None ? null : DeviceGroups.FirstOrDefault(item => item.LegacyRole == role) ?? LightDeviceGroupMigration.CreateLegacyGroup(role);
        var groups = group is not null && !DeviceGroups.Contains(group) ? DeviceGroups.Append(group).ToArray() : DeviceGroups.ToArray();
        var candidate = new LightDevice(device.Name, device.IpAddress) { Id = device.Id, Icon = device.Icon, Role = role, GroupId = group?.Id, CredentialId = device.CredentialId };
        if (!PersistGroups(groups, Devices.Select(item => ReferenceEquals(item, device) ? candidate : item).ToArray())) return;
        // The newly created group becomes visible only after the save succeeds.
        if (group is not null && !DeviceGroups.Contains(group)) DeviceGroups.Add(group);
        device.Role = role; device.GroupId = group?.Id;
        _appSettings.LightDevices = Devices.ToList();
        RebuildAvailableGroups(); RaiseGroupCanExecuteChanged(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears any edit in progress, so the form opens blank in add mode.
    /// </summary>
    private void ShowAddDeviceForm()
    {
        if (IsDeviceEditorBusy) return;
        ResetDeviceEditor();
        IsAddingDevice = true;
    }

    /// <summary>
    /// Accepts only a candidate still listed by discovery whose address is an IPv4 literal that
    /// also parses as an endpoint.
    /// </summary>
    private void UseDiscoveredDevice(ShellyDiscoveryCandidate candidate)
    {
        if (IsDeviceEditorBusy || candidate is null || !Discovery.Candidates.Contains(candidate)
            || !IPAddress.TryParse(candidate.Address, out var address) || address.AddressFamily != AddressFamily.InterNetwork
            || !ShellyEndpoint.TryParse(candidate.Address, out var endpoint))
            return;
        // Compares parsed endpoints with ==, so the duplicate check does not depend on how each
        // address string is written.
        if (Devices.Any(device => ShellyEndpoint.TryParse(device.IpAddress, out var existing) && existing == endpoint))
        {
            ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_DiscoveryDuplicate");
            return;
        }
        // Resetting the form first, then filling it, leaves a fresh add form prefilled from the
        // candidate.
        ShowAddDeviceForm();
        NewDeviceName = candidate.Name;
        NewDeviceIpAddress = candidate.Address;
        NewDeviceRequiresAuthentication = candidate.RequiresAuthentication;
    }

    private void CancelAddDevice()
    {
        if (IsDeviceEditorBusy) return;
        IsAddingDevice = false;
        ResetDeviceEditor();
    }
    /// <summary>
    /// The name must be 1 to 128 characters after trimming, the address must parse, and the
    /// credentials must pass CanSaveAuthentication. When editing, the target must still be listed
    /// and idle.
    /// </summary>
    private bool CanAddDevice() => !IsDeviceEditorBusy
        && NewDeviceName.Trim() is { Length: > 0 and <= 128 }
        && ShellyEndpoint.TryParse(NewDeviceIpAddress, out _)
        && CanSaveAuthentication()
        && (_editingDevice is null || (!_editingDevice.IsBusy && Devices.Contains(_editingDevice)));

    private async Task SaveDeviceAsync()
    {
        var originalDevice = _editingDevice;
        // Re-checked here because the command can run without going through CanExecute.
        if (!CanAddDevice()
            || (originalDevice is not null && (!Devices.Contains(originalDevice) || originalDevice.IsBusy)))
            return;
        // The edited device is saved as a new instance that replaces the old one in Devices.
        var device = new LightDevice(NewDeviceName.Trim(), NewDeviceIpAddress.Trim())
        {
            GroupId = NewDeviceGroup?.Id,
            Role = originalDevice is not null && originalDevice.GroupId == NewDeviceGroup?.Id
                ? originalDevice.Role
                : DeviceGroups.FirstOrDefault(group => group.Id == NewDeviceGroup?.Id)?.LegacyRole ?? LightRole.None,
            Icon = NewDeviceIcon?.Icon ?? StudioDeviceIcon.Socket,
            CredentialId = NewDeviceRequiresAuthentication ? _editingDevice?.CredentialId : null
        };
        // Keeps the Id so the edit replaces the device rather than adding a second one.
        if (originalDevice is not null) device.Id = originalDevice.Id;
        var userName = NewDeviceUserName;
        var password = NewDevicePassword;
        // Tracks a credential that was just stored but is not yet referenced by a saved device.
        // The finally block deletes it if it is still set.
        Guid? replacementCredentialId = null;
        // Disables the editor commands for the whole async save.
        IsDeviceEditorBusy = true;
        try
        {
            try
            {
                // A new credential is stored only when a password was typed. An empty password
                // while editing keeps the existing CredentialId, which CanSaveAuthentication
                // permits only if the user name and endpoint are unchanged.
                if (NewDeviceRequiresAuthentication && password.Length > 0)
                {
                    ShellyEndpoint.TryParse(device.IpAddress, out var endpoint);
                    // The vault call is limited to 5 seconds. Expiry raises
                    // OperationCanceledException, which the catch below turns into
                    // AuthenticationSaveFailed.
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var credentialId = await _credentialVault.PutAsync(new(endpoint!.AbsoluteUri, userName, password), deadline.Token);
                    replacementCredentialId = credentialId;
                    device.CredentialId = replacementCredentialId;
                }
                // Checks again after the await, because the device may have been removed, become
                // busy, or lost its group in the meantime.
                var index = originalDevice is null ? -1 : Devices.IndexOf(originalDevice);
                if (originalDevice is not null && (index < 0 || originalDevice.IsBusy)
                    || device.GroupId is Guid groupId && !DeviceGroups.Any(group => group.Id == groupId))
                {
                    ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_SaveFailed");
                }
                else
                {
                    // Appends a new device, or swaps the edited one by reference.
                    var devices = index < 0 ? [.. Devices, device]
                        : Devices.Select(item => ReferenceEquals(item, originalDevice) ? device : item).ToArray();
                    if (!PersistGroups(DeviceGroups.ToArray(), devices))
                    {
                        // Persistence has already been rolled back; do not publish an in-memory-only device.
                    }
                    else
                    {
                        // The new credential now belongs to a saved device, so the finally block
                        // must keep it.
                        replacementCredentialId = null;
                        if (index < 0) Devices.Add(device);
                        else Devices[index] = device;
                        _ = RefreshDeviceStateAsync(device);
                        IsAddingDevice = false;
                        ResetDeviceEditor();
                        // The old credential is deleted only if it was replaced, and even then
                        // only when no other device uses it.
                        if (originalDevice?.CredentialId is Guid oldCredentialId && oldCredentialId != device.CredentialId)
                            await DeleteUnreferencedCredentialAsync(oldCredentialId);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
                or OperationCanceledException or InvalidOperationException or ArgumentException)
            {
                // Only the exception type name is logged. Exception types outside this filter
                // propagate, after the finally block has run.
                DiagnosticsLogger.Warn("Shelly", "Credential save failed: " + exception.GetType().Name);
                ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_AuthenticationSaveFailed");
            }
        }
        finally
        {
            // Removes a credential stored during a save that was then abandoned or failed.
            if (replacementCredentialId is { } orphanedCredential)
                await DeleteUnreferencedCredentialAsync(orphanedCredential);
            IsDeviceEditorBusy = false;
        }
    }

    private bool CanRemoveDevice(LightDevice? device) => !IsDeviceEditorBusy && device is not null && !device.IsBusy && Devices.Contains(device);

    /// <summary>
    /// Saves first, then removes the device from the live list; the collection handler then
    /// detaches its events. It closes the editor if that device was open and deletes its credential
    /// when no other device refers to it.
    /// </summary>
    private async Task RemoveDeviceAsync(LightDevice device)
    {
        if (device is null) return;
        if (IsDeviceEditorBusy || device.IsBusy || !Devices.Contains(device))
            return;
        if (!PersistGroups(DeviceGroups.ToArray(), Devices.Where(item => !ReferenceEquals(item, device)).ToArray()))
            return;
        Devices.Remove(device);
        if (ReferenceEquals(_editingDevice, device)) { IsAddingDevice = false; ResetDeviceEditor(); }
        if (device.CredentialId is { } id)
        {
            await DeleteUnreferencedCredentialAsync(id);
        }
    }

    private async Task TurnOnAsync(LightDevice device)
    {
        if (device is null) return;
        await SetDeviceStateAsync(device, true);
    }

    private async Task TurnOffAsync(LightDevice device)
    {
        if (device is null) return;
        await SetDeviceStateAsync(device, false);
    }

    private async Task ToggleAsync(LightDevice device)
    {
        if (device is null) return;
        // An unknown state (null) counts as off, so toggling it turns the device on.
        await SetDeviceStateAsync(device, device.IsOn != true);
    }

    /// <summary>
    /// Returns false without any call when the device is busy, its address does not parse, or the
    /// cooldown refuses the endpoint. On completion, IsOn becomes the requested state on success
    /// and null on failure. If the caller's token is cancelled, IsOn is set to null and the
    /// exception is rethrown. IsBusy is always cleared.
    /// </summary>
    private async Task<bool> SetDeviceStateAsync(LightDevice device, bool on, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (device.IsBusy) return false;
        if (!ShellyEndpoint.TryParse(device.IpAddress, out var endpoint)
            || !_commandCooldown.TryAcquire(endpoint.AbsoluteUri, _commandTime.GetElapsedTime(0)))
            return false;
        device.IsBusy = true;
        bool success;
        try
        {
            success = on ? await _lightService.TurnOnAsync(device, cancellationToken)
                         : await _lightService.TurnOffAsync(device, cancellationToken);
            device.IsOn = success ? on : null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            device.IsOn = null;
            throw;
        }
        finally
        {
            device.IsBusy = false;
        }
        if (!success)
            DiagnosticsLogger.Warn("Light", $"не удалось {(on ? "включить" : "выключить")} устройство {device.Id}");
        return success;
    }

    /// <summary>
    /// The flag makes a call that overlaps a running refresh return at once. A snapshot is read in
    /// parallel, and devices already busy are skipped.
    /// </summary>
    public async Task RefreshDeviceStatesAsync()
    {
        if (Interlocked.Exchange(ref _stateRefreshActive, 1) != 0) return;
        try { await Task.WhenAll(Devices.ToArray().Select(RefreshDeviceStateAsync)); }
        finally { Volatile.Write(ref _stateRefreshActive, 0); }
    }

    /// <summary>Reads the selected device's state again; a device with a command in flight is left alone.</summary>
    public void SyncExpressFromEngine_Selected(LightDevice device) => _ = RefreshDeviceStateAsync(device);

    /// <summary>
    /// Marks the device busy during the read, so commands stay disabled. Any exception propagates
    /// after IsBusy is cleared.
    /// </summary>
    private async Task RefreshDeviceStateAsync(LightDevice device)
    {
        if (device.IsBusy) return;
        device.IsBusy = true;
        try
        {
            device.IsOn = await _lightService.GetStateAsync(device);
        }
        finally
        {
            device.IsBusy = false;
        }
    }

    /// <summary>
    /// Switches one device after another, unlike the group rows, which run in parallel.
    /// </summary>
    private async Task TurnOnAllAsync()
    {
        foreach (var device in Devices.ToArray())
            await TurnOnAsync(device);
    }

    private async Task TurnOffAllAsync()
    {
        foreach (var device in Devices.ToArray())
            await TurnOffAsync(device);
    }

    /// <summary>
    /// Copies the stored devices into the live list only when settings hold at least one. The live
    /// list then holds the same instances as the settings list.
    /// </summary>
    private void LoadDevices()
    {
        try
        {
            var settings = _appSettings;
            if (settings.LightDevices is { Count: > 0 })
            {
                Devices.Clear();
                foreach (var device in settings.LightDevices)
                    Devices.Add(device);
            }
        }
        catch (Exception)
        {
        }
    }

    public ICommand EditDeviceCommand { get; private set; } = null!;
    public DeviceIconItem? NewDeviceIcon { get => _newDeviceIcon; set => SetProperty(ref _newDeviceIcon, value); }
    public ObservableCollection<DeviceIconItem> AvailableDeviceIcons { get; } = new();
    /// <summary>
    /// Computed from _editingDevice, so it is raised by hand wherever that field changes.
    /// </summary>
    public bool IsEditingDevice => _editingDevice is not null;

    /// <summary>
    /// True during the credential await in a save or edit. Each change refreshes the device
    /// commands and the form commands.
    /// </summary>
    public bool IsDeviceEditorBusy
    {
        get => _isDeviceEditorBusy;
        private set
        {
            if (!SetProperty(ref _isDeviceEditorBusy, value)) return;
            RaiseDeviceCanExecuteChanged();
            ((Command)ShowAddDeviceFormCommand).RaiseCanExecuteChanged();
            ((Command)CancelAddDeviceCommand).RaiseCanExecuteChanged();
        }
    }

    public bool NewDeviceRequiresAuthentication
    {
        get => _newDeviceRequiresAuthentication;
        set
        {
            if (!SetProperty(ref _newDeviceRequiresAuthentication, value)) return;
            // Turning authentication off also clears any typed password.
            if (!value) NewDevicePassword = "";
            ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged();
        }
    }

    public string NewDeviceUserName
    {
        get => _newDeviceUserName;
        set { if (SetProperty(ref _newDeviceUserName, value ?? "")) ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged(); }
    }

    public string NewDevicePassword
    {
        get => _newDevicePassword;
        set { if (SetProperty(ref _newDevicePassword, value ?? "")) ((AsyncCommand)AddDeviceCommand).RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// With authentication on, the user name must be 1 to 256 characters with no colon or control
    /// character, and the password at most 4096 characters. An empty password passes only when the
    /// edited device already has a credential, the user name equals the loaded one, and both
    /// addresses parse to equal endpoints. Example: editing a device stored as "admin" with an
    /// empty password passes until the address changes.
    /// </summary>
    private bool CanSaveAuthentication()
    {
        if (!NewDeviceRequiresAuthentication) return true;
        if (NewDeviceUserName.Length is 0 or > 256 || NewDeviceUserName.Contains(':', StringComparison.Ordinal)
            || NewDeviceUserName.Any(char.IsControl) || NewDevicePassword.Length > 4096)
            return false;
        return NewDevicePassword.Length > 0 || _editingDevice?.CredentialId is not null
            && NewDeviceUserName == _originalDeviceUserName
            && ShellyEndpoint.TryParse(_editingDevice.IpAddress, out var original)
            && ShellyEndpoint.TryParse(NewDeviceIpAddress, out var candidate)
            && original == candidate;
    }

    /// <summary>
    /// Does nothing while any device still references the id. A cleanup failure shows its message
    /// only if no other error is already displayed.
    /// </summary>
    private async Task DeleteUnreferencedCredentialAsync(Guid id)
    {
        if (Devices.Any(device => device.CredentialId == id)) return;
        try { using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await _credentialVault.DeleteAsync(id, deadline.Token); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException or InvalidOperationException)
        {
            DiagnosticsLogger.Warn("Shelly", "Credential cleanup failed: " + exception.GetType().Name);
            if (!HasConfigurationError)
                ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_AuthenticationCleanupFailed");
        }
    }

    private void InitializeDeviceEditor()
    {
        // Editing is allowed only for a listed, idle device while the editor is not busy.
        EditDeviceCommand = new AsyncCommand<LightDevice>(BeginDeviceEditAsync, device => !IsDeviceEditorBusy && device is not null && !device.IsBusy && Devices.Contains(device));
    }

    /// <summary>
    /// One item per enum value, labelled with the key "SmartDevices_Icon_" followed by the value's
    /// name.
    /// </summary>
    private void RebuildDeviceIcons()
    {
        var selected = NewDeviceIcon?.Icon ?? StudioDeviceIcon.Socket;
        AvailableDeviceIcons.Clear();
        foreach (var icon in Enum.GetValues<StudioDeviceIcon>())
            AvailableDeviceIcons.Add(new DeviceIconItem(icon, LocalizationManager.Instance.Get("SmartDevices_Icon_" + icon)));
        NewDeviceIcon = AvailableDeviceIcons.First(item => item.Icon == selected);
    }

    /// <summary>
    /// Fills the form from the device synchronously. If the device has a credential, it then loads
    /// it with a 5-second limit while the editor is marked busy.
    /// </summary>
    internal async Task BeginDeviceEditAsync(LightDevice device)
    {
        if (IsDeviceEditorBusy || device is null || device.IsBusy || !Devices.Contains(device)) return;
        _editingDevice = device;
        OnPropertyChanged(nameof(IsEditingDevice));
        NewDeviceName = device.Name;
        NewDeviceIpAddress = device.IpAddress;
        NewDeviceGroup = AvailableDeviceGroups.FirstOrDefault(item => item.Id == device.GroupId) ?? AvailableDeviceGroups[0];
        NewDeviceIcon = AvailableDeviceIcons.First(item => item.Icon == device.Icon);
        NewDeviceRequiresAuthentication = device.CredentialId is not null;
        NewDevicePassword = "";
        ConfigurationError = "";
        IsAddingDevice = true;
        if (device.CredentialId is not Guid id) return;
        IsDeviceEditorBusy = true;
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var credential = await _credentialVault.GetAsync(id, deadline.Token);
            // Discards the loaded credential if the editor moved to another device or was reset
            // during the await.
            if (ReferenceEquals(_editingDevice, device))
            {
                // The loaded user name is kept as the reference that lets CanSaveAuthentication
                // accept an unchanged credential.
                NewDeviceUserName = _originalDeviceUserName = credential.UserName;
                NewDevicePassword = credential.Password;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or OperationCanceledException or InvalidOperationException)
        {
            DiagnosticsLogger.Warn("Shelly", "Credential read failed: " + exception.GetType().Name);
            ConfigurationError = LocalizationManager.Instance.Get("SmartDevices_AuthenticationReadFailed");
        }
        finally { IsDeviceEditorBusy = false; }
    }

    /// <summary>
    /// Restores the add-mode defaults: the "none" group, the Socket icon, no authentication, and
    /// "admin" as both the current and the reference user name.
    /// </summary>
    private void ResetDeviceEditor()
    {
        _editingDevice = null;
        OnPropertyChanged(nameof(IsEditingDevice));
        NewDeviceName = "";
        NewDeviceIpAddress = "";
        NewDeviceGroup = AvailableDeviceGroups[0];
        NewDeviceIcon = AvailableDeviceIcons.First(item => item.Icon == StudioDeviceIcon.Socket);
        NewDeviceRequiresAuthentication = false;
        NewDevicePassword = "";
        NewDeviceUserName = _originalDeviceUserName = "admin";
        ConfigurationError = "";
    }

    public sealed record LightRoleItem(LightRole Role, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Number of devices targeted and number that reported success; (0, 0) means nothing matched.
    /// </summary>
    internal readonly record struct LightControlResult(int TargetCount, int SuccessCount);

    public sealed record DeviceIconItem(StudioDeviceIcon Icon, string DisplayName);

    /// <summary>
    /// One row on the group panel. A row built from a role (no group Id) collects devices by Role
    /// and switches them through TurnRoleAsync. A row built from a group collects devices by
    /// GroupId. Members is recomputed from the owner's Devices on every access.
    /// </summary>
    public sealed class LightGroupRow : BaseViewModel
    {
        private readonly LightControlViewModel _owner;
        private readonly Guid? _groupId;

        public LightRole Role { get; }
        public string DisplayName { get; }
        public ICommand TurnOnCommand { get; }
        public ICommand TurnOffCommand { get; }
        public ICommand ToggleCommand { get; }
        public bool HasDevices => Members.Any();

        private bool CanChangeState => HasDevices && !Members.Any(device => device.IsBusy);

        private IEnumerable<LightDevice> Members =>
            _owner.Devices.Where(device => (_groupId is { } id) ? device.GroupId == id : device.Role == Role);

        /// <summary>
        /// True only when the row has members and every one reports on; unknown counts as not on.
        /// IsOffState is its negation, so a row without devices reads as off.
        /// </summary>
        public bool IsOnState => HasDevices && Members.All(device => device.IsOn == true);
        public bool IsOffState => !IsOnState;

        internal LightGroupRow(LightRole role, string displayName, LightControlViewModel owner)
        {
            _owner = owner;
            Role = role;
            DisplayName = displayName;
            TurnOnCommand = new AsyncCommand(() => owner.TurnRoleAsync(role, true), () => CanChangeState);
            TurnOffCommand = new AsyncCommand(() => owner.TurnRoleAsync(role, false), () => CanChangeState);
            // IsOnState is read when the command executes, so the toggle acts on the state at
            // click time.
            ToggleCommand = new AsyncCommand(() => owner.TurnRoleAsync(role, !IsOnState), () => CanChangeState);
        }

        internal LightGroupRow(LightDeviceGroup group, LightControlViewModel owner)
        {
            _owner = owner;
            _groupId = group.Id;
            // These rows are built only for groups whose LegacyRole is None. Membership goes by
            // _groupId regardless.
            Role = group.LegacyRole;
            DisplayName = group.DisplayName;
            TurnOnCommand = new AsyncCommand(() => SetStateAsync(true), () => CanChangeState);
            TurnOffCommand = new AsyncCommand(() => SetStateAsync(false), () => CanChangeState);
            ToggleCommand = new AsyncCommand(() => SetStateAsync(!IsOnState), () => CanChangeState);
        }

        /// <summary>
        /// Switches all current members in parallel.
        /// </summary>
        private async Task SetStateAsync(bool on)
        {
            var targets = Members.ToArray();
            await Task.WhenAll(targets.Select(device => _owner.SetDeviceStateAsync(device, on)));
        }

        internal void RaiseCanExecuteChanged()
        {
            ((AsyncCommand)TurnOnCommand).RaiseCanExecuteChanged();
            ((AsyncCommand)TurnOffCommand).RaiseCanExecuteChanged();
            ((AsyncCommand)ToggleCommand).RaiseCanExecuteChanged();
            // The state properties are computed, so they are raised by hand along with the
            // commands.
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(IsOnState));
            OnPropertyChanged(nameof(IsOffState));
        }
    }

    private readonly ILightControlService _lightService;
    private LightDevice? _selectedDevice;
    private bool _isAddingDevice;
    /// <summary>
    /// 1 while RefreshDeviceStatesAsync runs and 0 otherwise, changed through Interlocked and
    /// Volatile.
    /// </summary>
    private int _stateRefreshActive;
    private readonly TimeProvider _commandTime;
    private LightRoleItem? _newDeviceRole;
    private readonly AppSettings _appSettings;
    private string _newDeviceName = string.Empty;
    private string _newDeviceIpAddress = string.Empty;
    private LightDevice? _editingDevice;
    private readonly ShellyCredentialVault _credentialVault;
    private readonly LightCommandCooldown _commandCooldown = new();
    private DeviceIconItem? _newDeviceIcon;
    private bool _isDeviceEditorBusy;
    private bool _newDeviceRequiresAuthentication;
    /// <summary>
    /// The user name loaded from the vault for the device being edited. CanSaveAuthentication
    /// compares against it.
    /// </summary>
    private string _originalDeviceUserName = "admin";
    private string _newDeviceUserName = "admin", _newDevicePassword = "";
}
