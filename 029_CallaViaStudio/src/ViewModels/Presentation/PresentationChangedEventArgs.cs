/*
 * Event data for a change of presentation, holding the presentation being replaced and the one
 * taking its place, both set once in the constructor. Either reference may be null.
 */
using System;
namespace CallaVia.Studio.ViewModels.Presentation
{
    public class PresentationChangedEventArgs : EventArgs
    {
        public CallaVia.Studio.Domain.Presentation.Presentation? OldPresentation { get; }
        public CallaVia.Studio.Domain.Presentation.Presentation? NewPresentation { get; }

        public PresentationChangedEventArgs(
            CallaVia.Studio.Domain.Presentation.Presentation? oldPresentation,
            CallaVia.Studio.Domain.Presentation.Presentation? newPresentation)
        {
            OldPresentation = oldPresentation;
            NewPresentation = newPresentation;
        }
    }
}
