/*
 * Starts a calibration reset process from a file name and an argument list.
 */
namespace CallaVia.Studio.Services;

interface ICalibrationResetProcessFactory
{
    ICalibrationResetProcess Start(
        string fileName,
        IReadOnlyList<string> arguments);
}
