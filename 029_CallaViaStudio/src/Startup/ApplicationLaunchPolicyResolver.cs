namespace CallaVia.Studio.Startup;

/// <summary>
/// Turns the command line into a launch policy. An explicit --safe-mode or --normal-mode wins;
/// otherwise safe mode is offered only when the crash sentinel made it available.
/// </summary>
internal static class ApplicationLaunchPolicyResolver
{
    internal const string SafeModeArgument = "--safe-mode";
    internal const string NormalModeArgument = "--normal-mode";

    internal static ApplicationLaunchPolicy Resolve(
        string[] args,
        bool safeModeAvailable,
        Func<SafeModePromptDecision> promptSafeMode)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(promptSafeMode);

        var explicitSafe = false;
        var explicitNormal = false;
        string? startupFile = null;
        var avaloniaArguments = new List<string>();
        foreach (var argument in args)
        {
            if (string.Equals(argument, SafeModeArgument, StringComparison.OrdinalIgnoreCase))
                explicitSafe = true;
            else if (string.Equals(argument, NormalModeArgument, StringComparison.OrdinalIgnoreCase))
                explicitNormal = true;
            // The first argument that is not an option is the document to open.
            else if (startupFile is null && !string.IsNullOrWhiteSpace(argument) && !argument.StartsWith('-'))
                startupFile = Path.GetFullPath(argument);
            else
                avaloniaArguments.Add(argument);
        }

        if (explicitSafe)
            return ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.SafeMode, ApplicationLaunchReason.ExplicitSafeMode, startupFile, avaloniaArguments);
        if (explicitNormal)
            return ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.NormalMode, ApplicationLaunchReason.ExplicitNormalMode, startupFile, avaloniaArguments);
        if (!safeModeAvailable)
            return ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.NormalMode, ApplicationLaunchReason.NormalLaunch, startupFile, avaloniaArguments);

        SafeModePromptDecision decision;
        try
        {
            decision = promptSafeMode();
        }
        catch (Exception exception)
        {
            // A prompt that cannot be shown after an unclean shutdown starts the safer mode.
            return ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.SafeMode,
                ApplicationLaunchReason.RecoveryPromptFailure,
                startupFile,
                avaloniaArguments,
                "safe_mode_prompt_failed:" + exception.GetType().Name);
        }

        return decision == SafeModePromptDecision.SafeMode
            ? ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.SafeMode, ApplicationLaunchReason.ConfirmedUncleanShutdown, startupFile, avaloniaArguments)
            : ApplicationLaunchPolicy.Create(
                ApplicationLaunchMode.NormalMode, ApplicationLaunchReason.NormalLaunch, startupFile, avaloniaArguments);
    }
}
