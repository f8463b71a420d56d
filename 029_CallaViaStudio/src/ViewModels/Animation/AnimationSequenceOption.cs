/*
 * Pairs a sequence id with a label and a PickSource flag that defaults to false. DisplayName
 * returns the label.
 */
namespace CallaVia.Studio.ViewModels.Animation;

public sealed record AnimationSequenceOption(string Id, string Label, bool PickSource = false)
{
    public string DisplayName => Label;
}
