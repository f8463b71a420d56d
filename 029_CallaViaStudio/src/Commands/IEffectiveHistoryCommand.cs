/*
 * Reports, through one flag, whether an implementing history command has changes.
 */
namespace CallaVia.Studio.Commands;

interface IEffectiveHistoryCommand
{
    bool HasChanges { get; }
}
