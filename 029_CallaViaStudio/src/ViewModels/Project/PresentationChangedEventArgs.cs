/*
 * Holds the project being replaced and the project replacing it as read-only properties of an
 * event argument, both set at construction.
 */
using System;

using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels.Project;

public class PresentationChangedEventArgs(CallaVia.Studio.Domain.Project.Project oldPresentation, CallaVia.Studio.Domain.Project.Project newPresentation) : EventArgs
{
    public CallaVia.Studio.Domain.Project.Project OldPresentation { get; } = oldPresentation;
    public CallaVia.Studio.Domain.Project.Project NewPresentation { get; } = newPresentation;
}
