/*
 * Declares a calibration session that closes asynchronously and raises Closed.
 */
namespace CallaVia.Studio.Services.Input;

internal interface ICalibrationSession
{
    event EventHandler? Closed;
    Task CloseAsync();
}
