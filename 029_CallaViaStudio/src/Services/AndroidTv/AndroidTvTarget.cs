using System.Text.Json.Serialization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.AndroidTv;

/// <summary>
/// Fixed values of one TV row, taken before a call so edits during it are noticed (record equality).
/// </summary>
public sealed record AndroidTvDevice(Guid Id, string Name, string Host, string MacAddress, string ServerFingerprint);

/// <summary>
/// StatusKey is a localisation key.
/// </summary>
public sealed record AndroidTvPowerResult(bool Sent, string StatusKey);

/// <summary>
/// One TV in the settings; Status, PairingCode and IsPairing are transient and never stored.
/// </summary>
public sealed class AndroidTvTarget : BaseViewModel
{
    private string _name = string.Empty, _host = string.Empty, _macAddress = string.Empty, _serverFingerprint = string.Empty, _pairingCode = string.Empty;
    private string? _status;
    private bool _isPairing;

    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    [JsonPropertyName("host")] public string Host { get => _host; set => SetProperty(ref _host, value ?? string.Empty); }
    [JsonPropertyName("macAddress")] public string MacAddress { get => _macAddress; set => SetProperty(ref _macAddress, value ?? string.Empty); }
    [JsonPropertyName("serverFingerprint")]
    public string ServerFingerprint
    {
        get => _serverFingerprint;
        set { if (SetProperty(ref _serverFingerprint, value ?? string.Empty)) { OnPropertyChanged(nameof(IsPaired)); OnPropertyChanged(nameof(PairingStatus)); } }
    }
    [JsonIgnore] public bool IsPaired => !string.IsNullOrEmpty(ServerFingerprint);
    [JsonIgnore] public string PairingStatus => Localization.LocalizationManager.Instance.Get(IsPaired ? "Atv_Paired" : "Atv_NotPaired");
    [JsonIgnore] public string PairingCode { get => _pairingCode; set => SetProperty(ref _pairingCode, value ?? string.Empty); }
    [JsonIgnore] public bool IsPairing { get => _isPairing; set => SetProperty(ref _isPairing, value); }
    [JsonIgnore] public string? Status { get => _status; set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(StatusText)); } }
    [JsonIgnore] public string StatusText => Status ?? string.Empty;

    public AndroidTvDevice Snapshot() => new(Id, Name.Trim(), Host.Trim(), MacAddress.Trim(), ServerFingerprint);
}
