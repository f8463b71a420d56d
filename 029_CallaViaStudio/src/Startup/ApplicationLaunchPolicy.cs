namespace CallaVia.Studio.Startup;

/// <summary>
/// The resolved launch: normal or safe mode, why, the file to open and the arguments left for
/// Avalonia. Safe mode keeps the core pipeline and turns every optional runtime off.
/// </summary>
internal sealed class ApplicationLaunchPolicy
{
    private ApplicationLaunchPolicy(
        ApplicationLaunchMode mode,
        ApplicationLaunchReason reason,
        string? startupFilePath,
        IReadOnlyList<string> avaloniaArguments,
        string? recoveryDiagnostic)
    {
        Mode = mode;
        Reason = reason;
        StartupFilePath = startupFilePath;
        AvaloniaArguments = avaloniaArguments;
        RecoveryDiagnostic = recoveryDiagnostic;
    }

    internal ApplicationLaunchMode Mode { get; }

    internal ApplicationLaunchReason Reason { get; }

    internal string? StartupFilePath { get; }

    internal IReadOnlyList<string> AvaloniaArguments { get; }

    /// <summary>Set when the safe-mode prompt failed; names the failure without its message.</summary>
    internal string? RecoveryDiagnostic { get; }

    internal bool IsSafeMode => Mode == ApplicationLaunchMode.SafeMode;

    internal static ApplicationLaunchPolicy CreateNormalMode(
        ApplicationLaunchReason reason = ApplicationLaunchReason.NormalLaunch)
        => new(ApplicationLaunchMode.NormalMode, reason, null, [], null);

    internal static ApplicationLaunchPolicy Create(
        ApplicationLaunchMode mode,
        ApplicationLaunchReason reason,
        string? startupFilePath,
        IReadOnlyList<string> avaloniaArguments,
        string? recoveryDiagnostic = null)
        => new(mode, reason, startupFilePath, avaloniaArguments, recoveryDiagnostic);

    internal bool IsCapabilityAvailable(ApplicationRuntimeCapability capability)
        => Mode == ApplicationLaunchMode.NormalMode || capability == ApplicationRuntimeCapability.CoreGpuPipeline;

    internal void RequireCapability(ApplicationRuntimeCapability capability)
    {
        if (!IsCapabilityAvailable(capability))
            throw new ApplicationCapabilityUnavailableException(capability, Mode, "capability_disabled_in_safe_mode");
    }
}

internal sealed class ApplicationCapabilityUnavailableException : InvalidOperationException
{
    internal ApplicationCapabilityUnavailableException(
        ApplicationRuntimeCapability capability,
        ApplicationLaunchMode launchMode,
        string diagnosticCode)
        : base($"{capability} is not available in {launchMode}.")
    {
        Capability = capability;
        LaunchMode = launchMode;
        DiagnosticCode = diagnosticCode;
    }

    internal ApplicationRuntimeCapability Capability { get; }

    internal ApplicationLaunchMode LaunchMode { get; }

    internal string DiagnosticCode { get; }
}
