/*
 * Checkpoints within one calibration tick, declared from Entry to Exit; each After member names
 * the step it follows, most of them renderer stages inside the frame cycle.
 */
namespace CallaVia.Studio.Services;

enum CalibrationTickAllocationStage
{
    Entry,
    AfterAdmission,
    BeforeFrameCycle,
    AfterFrameCycleBegin,
    AfterRendererPollAndJournal,
    AfterRendererReadAndDrain,
    AfterRendererPrepassAndSnapshot,
    AfterRendererDeviceBeginFrame,
    AfterRendererItems,
    AfterRendererPreparation,
    AfterRendererCoreReturn,
    AfterRendererPreviewAndTrim,
    AfterRendererFlushSubmitted,
    AfterRendererCachePublish,
    AfterRenderFrame,
    AfterEndFrame,
    AfterSetFrameReady,
    AfterFrameCycleDispose,
    AfterObserveSourceStatus,
    Exit
}
