/*
 * A bindable, JSON-persisted Wake-on-LAN entry that keeps an automatically resolved MAC tied to
 * the IP it was resolved for.
 */
using System.Text.Json.Serialization;
using CallaVia.Studio.ViewModels;
namespace CallaVia.Studio.Services.WakeOnLan;
public sealed class WakeOnLanTarget:BaseViewModel
{
    private string _ipAddress=string.Empty,_macAddress=string.Empty;private string? _resolvedForIp;private string? _status;
    /// <summary>
    /// Changing the IP clears a MAC that was resolved for a different IP, while a typed MAC
    /// (ResolvedForIp null) stays. Any real change resets Status.
    /// </summary>
    [JsonPropertyName("ipAddress")]public string IpAddress{get=>_ipAddress;set{if(!SetProperty(ref _ipAddress,value??string.Empty))return;if(_resolvedForIp!=null&&_resolvedForIp!=_ipAddress)MacAddress=string.Empty;Status=null;}}
    /// <summary>
    /// Setting the MAC, including the clearing above, drops ResolvedForIp. Code that records a
    /// resolved MAC must therefore set ResolvedForIp after MacAddress.
    /// </summary>
    [JsonPropertyName("macAddress")]public string MacAddress{get=>_macAddress;set{if(SetProperty(ref _macAddress,value??string.Empty)){ResolvedForIp=null;Status=null;}}}
    [JsonPropertyName("resolvedForIp")]public string? ResolvedForIp{get=>_resolvedForIp;set=>SetProperty(ref _resolvedForIp,value);}
    [JsonIgnore]public string? Status{get=>_status;set=>SetProperty(ref _status,value);}
}
