/*
 * Swaps one element of the base class's Scene for a replacement and swaps it back on undo, both
 * through Scene.ReplaceElement. When the element to be swapped out is no longer found,
 * ReplaceElement returns false and the command throws InvalidOperationException instead of
 * carrying on silently.
 */
using System;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

public sealed class ReplacedElementCommand : SceneCommandBase
{
    private readonly SceneElement _current;
    private readonly SceneElement _replacement;

    /// <summary>
    /// Reports the larger of the two elements' estimates.
    /// </summary>
    public override long EstimatedRetainedBytes =>
        Math.Max(ElementMemoryEstimate.Of(_current), ElementMemoryEstimate.Of(_replacement));

    public ReplacedElementCommand(Scene scene, SceneElement current, SceneElement replacement)
        : base(scene, "Заменить содержимое")
    {
        _current = current ?? throw new ArgumentNullException(nameof(current));
        _replacement = replacement ?? throw new ArgumentNullException(nameof(replacement));
    }

    public override void Execute()
    {
        if (!Scene.ReplaceElement(_current, _replacement))
            throw new InvalidOperationException("The source element is no longer in the scene.");
    }

    public override void Undo()
    {
        if (!Scene.ReplaceElement(_replacement, _current))
            throw new InvalidOperationException("The replacement element is no longer in the scene.");
    }
}
