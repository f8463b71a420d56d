using System.Text.Json.Serialization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.LightControl;

/// <summary>
/// A Shelly relay the studio switches. IsOn and IsBusy are live state and are never stored.
/// </summary>
public sealed class LightDevice(string name, string ipAddress) : BaseViewModel
{
    private string _name = name ?? string.Empty, _ipAddress = ipAddress ?? string.Empty;
    private StudioDeviceIcon _icon = StudioDeviceIcon.Lighting;
    private LightRole _role;
    private Guid? _groupId, _credentialId;
    private bool? _isOn;
    private bool _isBusy;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    public string IpAddress { get => _ipAddress; set => SetProperty(ref _ipAddress, value ?? string.Empty); }
    public StudioDeviceIcon Icon { get => _icon; set => SetProperty(ref _icon, value); }
    public LightRole Role { get => _role; set => SetProperty(ref _role, value); }
    public Guid? GroupId { get => _groupId; set => SetProperty(ref _groupId, value); }
    public Guid? CredentialId { get => _credentialId; set => SetProperty(ref _credentialId, value); }
    [JsonIgnore] public bool? IsOn { get => _isOn; set => SetProperty(ref _isOn, value); }
    [JsonIgnore] public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
}
