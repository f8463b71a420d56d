namespace BelreLio.Protocol;

/// <summary>
/// Feature bits negotiated in <c>RemoteConfigure</c> and echoed in <c>RemoteSetActive</c>;
/// the numbers are fixed by the protocol.
/// </summary>
[Flags]
public enum RemoteFeature
{
    Ping = 1 << 0,
    Key = 1 << 1,
    Ime = 1 << 2,
    Power = 1 << 5,
    Volume = 1 << 6,
    AppLink = 1 << 9,

    Default = Ping | Key | Ime | Power | Volume | AppLink,
}
