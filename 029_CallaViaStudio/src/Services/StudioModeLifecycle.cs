/*
 * Pure reducer for entering and leaving studio mode. Reduce takes the current state, a command and
 * a snapshot of the context. It returns the next state, an effect to carry out and, when entry is
 * refused, the reason. Toggle exits when active and otherwise enters only if nothing blocks entry,
 * while Escape only exits.
 */
namespace CallaVia.Studio.Services;

internal readonly record struct StudioModeLifecycleState(bool IsActive);

internal readonly record struct StudioModeLifecycleContext(
    bool HasOpenProject,
    bool IsModalDialogOpen,
    bool IsTextEditing,
    bool IsStudioDisplayAvailable,
    bool IsRecording);

internal readonly record struct StudioModeLifecycleDecision(
    StudioModeLifecycleState NextState,
    StudioModeLifecycleEffect Effect,
    StudioModeEntryBlockReason BlockReason);

internal static class StudioModeLifecycleReducer
{
    public static StudioModeLifecycleDecision Reduce(
        StudioModeLifecycleState state,
        StudioModeLifecycleCommand command,
        StudioModeLifecycleContext context)
    {
        if (command == StudioModeLifecycleCommand.Toggle)
        {
            // Leaving through Toggle ignores the context, so an exit is never blocked.
            if (state.IsActive)
            {
                return new(
                    new StudioModeLifecycleState(false),
                    StudioModeLifecycleEffect.Exit,
                    StudioModeEntryBlockReason.None);
            }

            // A blocked entry returns the unchanged state with effect None and the reason set.
            var blockReason = GetEntryBlockReason(context);
            return blockReason == StudioModeEntryBlockReason.None
                ? new StudioModeLifecycleDecision(
                    new StudioModeLifecycleState(true),
                    StudioModeLifecycleEffect.Enter,
                    StudioModeEntryBlockReason.None)
                : new StudioModeLifecycleDecision(
                    state,
                    StudioModeLifecycleEffect.None,
                    blockReason);
        }

        // Escape while inactive, and any command other than Toggle or Escape, returns the state
        // unchanged with no effect and no reason.
        return command == StudioModeLifecycleCommand.Escape && state.IsActive
            ? new StudioModeLifecycleDecision(
                new StudioModeLifecycleState(false),
                StudioModeLifecycleEffect.Exit,
                StudioModeEntryBlockReason.None)
            : new StudioModeLifecycleDecision(
                state,
                StudioModeLifecycleEffect.None,
                StudioModeEntryBlockReason.None);
    }

    /// <summary>
    /// The checks run in a fixed order and the first failing one wins: with no project and a modal
    /// dialog open, the reason is NoOpenProject.
    /// </summary>
    private static StudioModeEntryBlockReason GetEntryBlockReason(
        StudioModeLifecycleContext context)
    {
        if (!context.HasOpenProject)
        {
            return StudioModeEntryBlockReason.NoOpenProject;
        }

        if (context.IsModalDialogOpen)
        {
            return StudioModeEntryBlockReason.ModalDialogOpen;
        }

        if (context.IsTextEditing)
        {
            return StudioModeEntryBlockReason.TextEditing;
        }

        return context.IsStudioDisplayAvailable
            ? StudioModeEntryBlockReason.None
            : StudioModeEntryBlockReason.StudioDisplayUnavailable;
    }
}
