/*
 * Tests how ApplicationLaunchPolicyResolver.Resolve splits the command line and chooses between
 * normal and safe mode. Prompt delegates that throw show that a test expects no prompt at all.
 * Other tests count the prompt calls, or make the prompt fail, to check the fallback.
 */
using CallaVia.Studio.Startup;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class ApplicationLaunchPolicyResolverTests
{
    [Fact]
    public void FileArgumentBecomesTheStartupFileAndIsNotPassedToAvalonia()
    {
        var file = Path.Combine(Path.GetTempPath(), "lecture.vlsp");

        // With safe mode unavailable the prompt must not run; the throwing delegate would surface
        // that as an exception.
        var policy = ApplicationLaunchPolicyResolver.Resolve(
            [file, "--fps"], safeModeAvailable: false, promptSafeMode: () => throw new InvalidOperationException("not offered"));

        Assert.Equal(ApplicationLaunchMode.NormalMode, policy.Mode);
        Assert.Equal(ApplicationLaunchReason.NormalLaunch, policy.Reason);
        // The file argument comes back as a full path and is taken out of the arguments passed to
        // Avalonia, which keep only "--fps".
        Assert.Equal(Path.GetFullPath(file), policy.StartupFilePath);
        Assert.Equal(["--fps"], policy.AvaloniaArguments);
    }

    [Fact]
    public void AcceptedSafeModeTurnsOptionalRuntimesOff()
    {
        var policy = ApplicationLaunchPolicyResolver.Resolve(
            [], safeModeAvailable: true, promptSafeMode: () => SafeModePromptDecision.SafeMode);

        Assert.Equal(ApplicationLaunchMode.SafeMode, policy.Mode);
        Assert.Equal(ApplicationLaunchReason.ConfirmedUncleanShutdown, policy.Reason);
        // Safe mode keeps the core GPU pipeline but refuses NDI, and the exception names both the
        // capability and the mode.
        Assert.True(policy.IsCapabilityAvailable(ApplicationRuntimeCapability.CoreGpuPipeline));
        var refused = Assert.Throws<ApplicationCapabilityUnavailableException>(
            () => policy.RequireCapability(ApplicationRuntimeCapability.Ndi));
        Assert.Equal(ApplicationRuntimeCapability.Ndi, refused.Capability);
        Assert.Equal(ApplicationLaunchMode.SafeMode, refused.LaunchMode);
    }

    [Fact]
    public void DeclinedSafeModeStartsNormally()
    {
        var prompted = 0;

        var policy = ApplicationLaunchPolicyResolver.Resolve(
            [], safeModeAvailable: true, promptSafeMode: () => { prompted++; return SafeModePromptDecision.NormalMode; });

        Assert.Equal(1, prompted);
        Assert.Equal(ApplicationLaunchMode.NormalMode, policy.Mode);
        // In normal mode the camera AI capability is available, so RequireCapability returns
        // without throwing.
        policy.RequireCapability(ApplicationRuntimeCapability.CameraAi);
    }

    [Fact]
    public void FailedPromptFallsBackToSafeModeWithADiagnostic()
    {
        var policy = ApplicationLaunchPolicyResolver.Resolve(
            [], safeModeAvailable: true, promptSafeMode: () => throw new TimeoutException());

        Assert.Equal(ApplicationLaunchMode.SafeMode, policy.Mode);
        Assert.Equal(ApplicationLaunchReason.RecoveryPromptFailure, policy.Reason);
        // A throwing prompt resolves to safe mode, with a diagnostic made from a fixed prefix and
        // the exception's type name.
        Assert.Equal("safe_mode_prompt_failed:TimeoutException", policy.RecoveryDiagnostic);
    }

    [Fact]
    public void ExplicitNormalModeIsNotPromptedEvenWhenSafeModeIsOffered()
    {
        var policy = ApplicationLaunchPolicyResolver.Resolve(
            ["--normal-mode"], safeModeAvailable: true, promptSafeMode: () => throw new InvalidOperationException("prompted"));

        Assert.Equal(ApplicationLaunchReason.ExplicitNormalMode, policy.Reason);
        // The "--normal-mode" switch is consumed by the resolver, so Avalonia receives no
        // arguments.
        Assert.Empty(policy.AvaloniaArguments);
    }
}
