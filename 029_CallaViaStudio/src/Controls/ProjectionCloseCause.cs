/*
 * Why a projection window closed; Unattributed is the zero default, and the other members name
 * key, monitor, manager, calibration, portable, GPU or failure causes.
 */
namespace CallaVia.Studio.Controls;

enum ProjectionCloseCause
{
    Unattributed,
    EscapeKey,
    MonitorDisconnected,
    WindowScreenIdentityMissing,
    WindowScreenPositionOutside,
    ManagerMonitorRefresh,
    ManagerSingle,
    ManagerAll,
    ManagerShutdown,
    OpeningFailed,
    CalibrationFinished,
    PortableFailure,
    PortableReleased,
    GpuReleased,
    ForceWithoutGpu
}
