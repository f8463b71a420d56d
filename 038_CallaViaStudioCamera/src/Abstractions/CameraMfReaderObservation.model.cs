/*
 * Value records for reader read requests and sink callbacks, each with an Id, QPC timestamps and
 * optional result or admission values.
 */
namespace CallaVia.Studio.Camera.Abstractions;

internal record struct CameraMfReaderReadRequest(
    long Id,
    long EntryQpc,
    long? ReturnQpc,
    int? HResult);

internal record struct CameraMfReaderSinkCallback(
    long Id,
    CameraMfReaderCallback RawCallback,
    long? AdmissionQpc,
    bool? Admitted,
    long? ExitQpc);
