/*
 * Signals a project whose animations need a newer Studio version, with a fixed user-facing
 * message.
 */
namespace CallaVia.Studio.Domain.Serialization;

public sealed class AnimationCompatibilityException : NotSupportedException
{
    public AnimationCompatibilityException()
        : base("This project contains animations from a newer version. Update CallaVia Studio to open it.")
    {
    }
}
