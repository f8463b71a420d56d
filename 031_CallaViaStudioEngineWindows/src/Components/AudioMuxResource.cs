/*
 * Names three audio mux resources: external encoder, stream and packet.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

internal enum AudioMuxResource
{
    ExternalEncoder,
    Stream,
    Packet
}
