using System;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels.Project;

/// <summary>
/// Carries the project being replaced and its replacement, so handlers can detach from the old one
/// and attach to the new one.
/// </summary>
public class PresentationChangedEventArgs(Domain.Project.Project? oldPresentation, Domain.Project.Project? newPresentation) : EventArgs
{
    public Domain.Project.Project? OldPresentation { get; } = oldPresentation;
    public Domain.Project.Project? NewPresentation { get; } = newPresentation;
}
