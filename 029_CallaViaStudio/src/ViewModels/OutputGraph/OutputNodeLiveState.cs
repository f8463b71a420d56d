namespace CallaVia.Studio.ViewModels.OutputGraph;

/// <summary>
/// None means the node has no live state, unlike Idle. Available and Failed are the live
/// controller's names for Idle and Error.
/// </summary>
public enum OutputNodeLiveState { None, Idle, Active, Error, Available = Idle, Failed = Error }
