/*
 * Lists the connection states, from disconnected through connected, standby, error and idle.
 */
namespace CallaVia.Studio.Alice;

public enum AliceConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Standby,
    NotAuthenticated,
    Error,
    Idle
}
