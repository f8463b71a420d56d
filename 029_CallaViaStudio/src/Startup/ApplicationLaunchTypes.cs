/*
 * Launch modes, the reasons for a launch, runtime capabilities, and the choice made at the safe
 * mode prompt.
 */
namespace CallaVia.Studio.Startup;

internal enum ApplicationLaunchMode { NormalMode, SafeMode }

internal enum ApplicationLaunchReason {
    NormalLaunch,
    ExplicitNormalMode,
    ExplicitSafeMode,
    ConfirmedUncleanShutdown,
    RecoveryPromptFailure
}

internal enum ApplicationRuntimeCapability {
    CoreGpuPipeline,
    CameraAi,
    BrowserCef,
    Ndi,
    ExternalControl
}

internal enum SafeModePromptDecision { NormalMode, SafeMode }
