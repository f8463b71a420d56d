using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.LightControl;

/// <summary>
/// A named set of devices. Groups migrated from the fixed roles keep that role in LegacyRole.
/// </summary>
public sealed record LightDeviceGroup
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public StudioDeviceIcon Icon { get; init; } = StudioDeviceIcon.Lighting;
    public LightRole LegacyRole { get; init; }
    [JsonIgnore] public string DisplayName => Name;
}

/// <summary>
/// Moves devices that only carry a fixed role into one group per role.
/// </summary>
internal static class LightDeviceGroupMigration
{
    internal static LightDeviceGroup CreateLegacyGroup(LightRole role) =>
        new() { Name = role.ToString(), LegacyRole = role, Icon = StudioDeviceIcon.Lighting };

    internal static void Apply(AppSettings settings)
    {
        var groups = settings.LightDeviceGroups.Where(group => group is not null).ToList();
        bool changed = groups.Count != settings.LightDeviceGroups.Count;
        foreach (var device in settings.LightDevices)
        {
            if (device is null || device.Role == LightRole.None || device.GroupId is not null) continue;
            var group = groups.FirstOrDefault(item => item.LegacyRole == device.Role);
            if (group is null) groups.Add(group = CreateLegacyGroup(device.Role));
            device.GroupId = group.Id;
            changed = true;
        }
        if (changed) settings.LightDeviceGroups = groups;
    }
}
