namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Visible item materialized by the background state together with its item distance.
/// </summary>
public sealed class PreparedSceneItem
{
    /// <summary>
    /// Stored as an int so Volatile can publish readiness across threads; nonzero means ready.
    /// </summary>
    private int _ready;

    public PreparedSceneItem(SceneItem item, int distance = 1)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        // Distance is stored as given, with no range check.
        Distance = distance;
    }

    public SceneItem Item { get; }

    public int Distance { get; }

    public bool IsReady => Volatile.Read(ref _ready) != 0;

    /// <summary>
    /// Marks this item as ready.
    /// </summary>
    public void MarkReady()
    {
        // The volatile write makes the ready flag visible to readers using IsReady; marking is
        // one-way and repeating it changes nothing.
        Volatile.Write(ref _ready, 1);
    }
}
