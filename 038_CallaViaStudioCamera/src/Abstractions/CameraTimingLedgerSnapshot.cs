using CallaVia.Studio.Core;
namespace CallaVia.Studio.Camera.Abstractions;
/// <summary>Immutable bounded timing-stage snapshot for one consistent observation interval.</summary>
public readonly record struct CameraTimingLedgerSnapshot(
    CameraFrameTiming LastFrame,
    long ArrivalOnlyFrames,
    long RelativeTimedFrames,
    long HardwareTimedFrames,
    DurationSummary SourceToCallback,
    DurationSummary RelativeSampleToCallback,
    DurationSummary CallbackToPublish,
    DurationSummary ArrivalToProgram,
    DurationSummary CaptureToProgram,
    DurationSummary RelativeCaptureToProgram,
    DurationSummary ArrivalToEncoderSubmit,
    DurationSummary CaptureToEncoderSubmit,
    DurationSummary RelativeCaptureToEncoderSubmit,
    DurationSummary ProgramToProjectionPresent,
    DurationSummary NativeProjectionRenderToPresent);
