/*
 * Exposes the current sync actor, an actor generation number, and an identity-changed event.
 */
namespace CallaVia.Studio.Services.ProjectSync;

public interface IProjectSyncActorIdentityProvider
{
    ProjectSyncActorIdentity CurrentActor { get; }
    long ActorGeneration { get; }
    event Action? ActorIdentityChanged;
}
