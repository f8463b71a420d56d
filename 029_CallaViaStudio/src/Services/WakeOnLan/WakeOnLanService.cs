/*
 * Sends Wake-on-LAN packets to up to 64 targets, eight at a time. When a target has no MAC, it is
 * filled in from the target's IP through a resolver. Each target ends with a result carrying a
 * status key instead of an exception, except when the caller cancels. By default a packet goes
 * over UDP port 9 to the target address plus the broadcast address of every up local IPv4
 * interface on its subnet. The internal constructor lets both resolving and sending be replaced.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace CallaVia.Studio.Services.WakeOnLan;
public sealed class WakeOnLanService : IWakeOnLanService
{
    private readonly Func<string,CancellationToken,Task<string?>> _resolve; private readonly Func<IPAddress?,byte[],CancellationToken,Task> _send;
    public WakeOnLanService():this(WakeOnLanMacResolver.ResolveAsync,(ip,packet,token)=>SendPacketAsync(ip,packet,9,token)){}
    internal WakeOnLanService(Func<string,CancellationToken,Task<string?>> resolve,Func<IPAddress?,byte[],CancellationToken,Task> send){_resolve=resolve;_send=send;}
    /// <summary>
    /// IP text that is invalid or not an accepted IPv4 unicast address yields a null MAC without
    /// calling the resolver.
    /// </summary>
    public Task<string?> ResolveAsync(string ipAddress,CancellationToken cancellationToken)=>TryParseIp(ipAddress,out _)?_resolve(ipAddress.Trim(),cancellationToken):Task.FromResult<string?>(null);
    public async Task<IReadOnlyList<WakeOnLanResult>> SendAsync(IReadOnlyList<WakeOnLanRequest> targets,CancellationToken cancellationToken)
    {
        if(targets.Count>64)throw new ArgumentOutOfRangeException(nameof(targets));
        // Each slot is written by exactly one parallel iteration, so the array needs no locking.
        // Each target's ten-second deadline bounds its resolving and sending only; the loop itself
        // stops only on the caller's token.
        var results=new WakeOnLanResult[targets.Count];
        await Parallel.ForEachAsync(Enumerable.Range(0,targets.Count),new ParallelOptions{MaxDegreeOfParallelism=8,CancellationToken=cancellationToken},async(index,token)=>
        {
            var target=targets[index];string? resolvedMac=null;
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                IPAddress? address=null;
                // An empty IP is allowed and leaves address null, so the packet goes out by
                // broadcast only. A non-empty IP that fails TryParseIp fails just this target.
                if(!string.IsNullOrWhiteSpace(target.IpAddress)&&!TryParseIp(target.IpAddress,out address))
                {results[index]=new WakeOnLanResult(null,false,"Wol_InvalidIp");return;}
                var mac=target.MacAddress;
                if(string.IsNullOrWhiteSpace(mac)&&address!=null)
                    mac=await _resolve(address.ToString(),deadline.Token).ConfigureAwait(false);
                if(!WakeOnLanPacket.TryParseMac(mac,out var physical))
                {results[index]=new WakeOnLanResult(null,false,string.IsNullOrWhiteSpace(target.MacAddress)?"Wol_MacNotFound":"Wol_InvalidMac");return;}
                resolvedMac=WakeOnLanPacket.Format(physical);
                await _send(address,WakeOnLanPacket.Create(physical),deadline.Token).ConfigureAwait(false);
                results[index]=new WakeOnLanResult(resolvedMac,true);
            }catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
            catch(Exception e){Engine.Diagnostics.DiagnosticsLogger.Error("WakeOnLan",e);results[index]=new WakeOnLanResult(resolvedMac,false,"Wol_SendFailed");}
        }).ConfigureAwait(false);
        return results;
    }
    internal static bool TryParseIp(string text,out IPAddress? address) => IPAddress.TryParse(text.Trim(),out address)
        && address.AddressFamily==AddressFamily.InterNetwork && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast) && address.GetAddressBytes()[0]<224;
    internal static async Task SendPacketAsync(IPAddress? target,byte[] packet,int port,CancellationToken cancellationToken)
    {
        // One broadcast-enabled socket serves every destination. A destination that fails is
        // logged and skipped, and the method throws only if no datagram went out, carrying the
        // last socket error.
        using var udp=new UdpClient(AddressFamily.InterNetwork){EnableBroadcast=true};Exception? failure=null;bool sent=false;
        foreach(var destination in GetDestinations(target))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try{await udp.SendAsync(packet.AsMemory(),new IPEndPoint(destination,port),cancellationToken).ConfigureAwait(false);sent=true;}
            catch(SocketException e){failure=e;Engine.Diagnostics.DiagnosticsLogger.Error("WakeOnLan",e);}
        }
        if(!sent)throw new InvalidOperationException("No WOL datagram was sent.",failure);
    }
    internal static IReadOnlyCollection<IPAddress> GetDestinations(IPAddress? target)
    {
        var result=new HashSet<IPAddress>();if(target!=null)result.Add(target);
        // A loopback target gets no broadcast addresses at all.
        if(target!=null&&IPAddress.IsLoopback(target))return result;
        foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(nic.OperationalStatus!=OperationalStatus.Up||nic.NetworkInterfaceType==NetworkInterfaceType.Loopback)continue;
            foreach(var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if(unicast.Address.AddressFamily!=AddressFamily.InterNetwork||unicast.IPv4Mask==null)continue;
                var local=unicast.Address.GetAddressBytes();var mask=unicast.IPv4Mask!.GetAddressBytes();var remote=target?.GetAddressBytes();
                if(remote!=null&&Enumerable.Range(0,4).Any(index=>(local[index]&mask[index])!=(remote[index]&mask[index])))continue;
                var broadcast=new byte[4];for(int i=0;i<4;i++)broadcast[i]=(byte)(local[i]|~mask[i]);
                result.Add(new IPAddress(broadcast));
            }
        }
        // The limited broadcast is added when there is no target, or when no interface shared the
        // target's subnet so the set holds only the target.
        if(target==null||result.Count==1)result.Add(IPAddress.Broadcast);return result;
    }
}
