/*
 * Exposes the current sync runtime projection and a changed event.
 */
using System.Collections.Concurrent;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

public interface IProjectSyncRuntimeProjectionSource
{
    ProjectSyncRuntimeProjection Projection { get; }
    event EventHandler<ProjectSyncRuntimeProjectionChangedEventArgs> ProjectionChanged;
}
