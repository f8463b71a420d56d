namespace CallaVia.Studio.Engine;

/// <summary>
/// The engine's outputs in registration order. Ids start at 1 (0 is the Program sentinel and the
/// "not started" value) and are never reused. The caller serializes access (the engine's pipeline lock).
/// </summary>
internal sealed class OutputRegistry
{
    private readonly List<OutputInstance> _instances = [];
    private int _lastId;

    internal int Count => _instances.Count;

    internal IReadOnlyList<OutputInstance> Values => _instances;

    /// <summary>Admits the instance in Starting state under a new id.</summary>
    internal void Add(OutputInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (_instances.Contains(instance))
            throw new InvalidOperationException($"Output {instance.Kind}#{instance.Id} is already registered.");
        instance.Id = ++_lastId;
        _instances.Add(instance);
    }

    internal bool Remove(int id, out OutputInstance instance)
    {
        var index = _instances.FindIndex(i => i.Id == id);
        if (index < 0)
        {
            instance = null!;
            return false;
        }
        instance = _instances[index];
        _instances.RemoveAt(index);
        return true;
    }

    internal OutputInstance? FindById(int id) => _instances.Find(i => i.Id == id);

    /// <summary>The earliest registered output of the kind.</summary>
    internal OutputInstance? FindPrimary(OutputKind kind) => _instances.Find(i => i.Kind == kind);

    internal bool ContainsKind(OutputKind kind) => _instances.Exists(i => i.Kind == kind);

    internal bool ContainsRunningKind(OutputKind kind) =>
        _instances.Exists(i => i.Kind == kind && i.StartState == OutputStartState.Running);

    internal List<int> SnapshotIds() => _instances.ConvertAll(i => i.Id);

    internal OutputActivitySnapshot GetRunningActivitySnapshot()
    {
        int recording = 0, streaming = 0, sharedRecording = 0, sharedStreaming = 0;
        foreach (var instance in _instances)
        {
            if (instance.StartState != OutputStartState.Running) continue;
            var shared = instance.SharedOutputLease is not null;
            if (instance.Kind == OutputKind.Recording)
            {
                recording++;
                if (shared) sharedRecording++;
            }
            else if (instance.Kind == OutputKind.Streaming)
            {
                streaming++;
                if (shared) sharedStreaming++;
            }
        }
        return new OutputActivitySnapshot(recording, streaming, sharedRecording, sharedStreaming);
    }
}
