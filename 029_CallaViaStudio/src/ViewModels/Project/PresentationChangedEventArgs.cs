using System;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels.Project;

/// <summary>
/// Carries the project being replaced and its replacement, so handlers can detach from the old one
/// and attach to the new one.
/// </summary>
public class PresentationChangedEventArgs(Project oldPresentation, Project newPresentation) : EventArgs
{
    public Project OldPresentation { get; } = oldPresentation;
    public Project NewPresentation { get; } = newPresentation;
}
