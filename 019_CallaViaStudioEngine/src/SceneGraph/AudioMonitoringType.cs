/*
 * Whether a source's audio is off, monitored only, or monitored and output.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public enum AudioMonitoringType
{
    Off,
    MonitorOnly,
    MonitorAndOutput
}
