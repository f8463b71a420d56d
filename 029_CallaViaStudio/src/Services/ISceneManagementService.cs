namespace CallaVia.Studio.Services;

/// <summary>
/// The scene-management domain service under one name: scene operations, the scene clipboard and
/// slide backgrounds, which the registration hands out as one instance.
/// </summary>
public interface ISceneManagementService : ISceneOperations, ISceneClipboard, ISceneBackgroundService;
