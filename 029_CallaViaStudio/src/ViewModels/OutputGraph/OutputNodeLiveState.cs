namespace CallaVia.Studio.ViewModels.OutputGraph;

/// <summary>
/// None means the node has no live state, unlike Idle.
/// </summary>
public enum OutputNodeLiveState { None, Idle, Active, Error }
