/*
 * Lists the conflict choices: slot one, slot two, or the cloud head.
 */
namespace CallaVia.Studio.Services.ProjectSync.Runtime;

internal enum ProjectSyncConflictSlotChoice { SlotOne, SlotTwo, CloudHead }
