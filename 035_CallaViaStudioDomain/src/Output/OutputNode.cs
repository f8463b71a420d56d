/*
 * A single node of the output graph, combining identity, kind, optional sink kind, typed config
 * and a fixed port list with an editable name and canvas position. The internal constructor checks
 * that kind, sink kind and config form an allowed combination. It then subscribes to the config's
 * Changed event, so edits inside the config surface as changes of the node itself. Port lookups
 * scan the kind-specific list built by OutputNodePorts.For.
 */
namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Нода графа вывода (3D-3C, TZ 8.1). Три вида (TZ 6.4.1): сценная нода
/// (<see cref="OutputNodeKind.Scene"/>), кодер видео
/// (<see cref="OutputNodeKind.Encoder"/>) и нода настоящего вывода
/// (<see cref="OutputNodeKind.Output"/>).
/// </summary>
public sealed class OutputNode : OutputObservable
{
    /// <summary>
    /// Only name and position can change; everything else is fixed at construction.
    /// </summary>
    private string _name;
    private double _x;
    private double _y;

    /// <summary>Стабильный идентификатор ноды в рамках графа.</summary>
    public OutputNodeId Id { get; }

    /// <summary>Вид ноды.</summary>
    public OutputNodeKind Kind { get; }

    /// <summary>
    /// Тип вывода ноды настоящего вывода; для сценной ноды и для кодера — null.
    /// </summary>
    public OutputKind? SinkKind { get; }

    /// <summary>Типизированная конфигурация ноды; для сценной ноды — null.</summary>
    public OutputNodeConfig Config { get; }

    /// <summary>Порты ноды по виду (TZ 8.1.2).</summary>
    public IReadOnlyList<OutputPort> Ports { get; }

    /// <summary>Пользовательское имя ноды.</summary>
    public string Name
    {
        get => _name;
        // Null is stored as an empty string, so Name never returns null.
        set => Set(ref _name, value ?? string.Empty);
    }

    /// <summary>Логическая координата X.</summary>
    public double X
    {
        get => _x;
        set => Set(ref _x, value);
    }

    /// <summary>Логическая координата Y.</summary>
    public double Y
    {
        get => _y;
        set => Set(ref _y, value);
    }

    internal OutputNode(
        OutputNodeId id,
        OutputNodeKind kind,
        OutputKind? sinkKind,
        string name,
        OutputNodeConfig config)
    {
        // Only the three listed kinds are checked; any other kind value passes without validation.
        // Output nodes need both a sink kind and a config, but the config's type is not checked
        // here.
        switch (kind)
        {
            case OutputNodeKind.Scene:
                // A scene node must arrive with neither a sink kind nor a config.
                if (sinkKind is not null || config is not null)
                {
                    throw new ArgumentException("Scene-нода не имеет SinkKind/Config");
                }

                break;

            case OutputNodeKind.Encoder:
                // The type pattern also rejects null, so an encoder node always holds an
                // EncoderNodeConfig.
                if (config is not EncoderNodeConfig)
                {
                    throw new ArgumentException("Encoder-нода требует EncoderNodeConfig");
                }

                if (sinkKind is not null)
                {
                    throw new ArgumentException("Encoder-нода не имеет SinkKind");
                }

                break;

            case OutputNodeKind.Output:
                if (sinkKind is null)
                {
                    throw new ArgumentException("Output-нода требует SinkKind");
                }

                if (config is null)
                {
                    throw new ArgumentException("Output-нода требует Config");
                }

                break;
        }

        Id = id;
        Kind = kind;
        SinkKind = sinkKind;
        _name = name ?? string.Empty;
        Config = config;
        // Ports depend only on the kind, so nodes of the same kind get the same port layout.
        Ports = OutputNodePorts.For(kind);

        if (config is not null)
        {
            // Forwarding the config's Changed event to RaiseChanged lets observers of the node see
            // config edits. Scene nodes have no config, so they report only name and position
            // changes.
            config.Changed += RaiseChanged;
        }
    }

    /// <summary>Порт ноды по имени (<see cref="OutputNodePorts"/>); отсутствует — null.</summary>
    public OutputPort FindPort(string portName)
    {
        for (var i = 0; i < Ports.Count; i++)
        {
            // Names compare ordinally and case-sensitively, and the first match in list order
            // wins.
            if (string.Equals(Ports[i].Name, portName, StringComparison.Ordinal))
            {
                return Ports[i];
            }
        }

        return null;
    }

    /// <summary>Входной порт ноды (TZ 6.4.1); отсутствует — null.</summary>
    public OutputPort InputPort
    {
        get
        {
            for (var i = 0; i < Ports.Count; i++)
            {
                // Returns the first input port in list order, so a kind with several input ports
                // exposes only one of them here.
                if (Ports[i].Direction == OutputPortDirection.Input)
                {
                    return Ports[i];
                }
            }

            return null;
        }
    }

    /// <summary>Выходной порт ноды (TZ 6.4.1); отсутствует — null.</summary>
    public OutputPort OutgoingPort
    {
        get
        {
            for (var i = 0; i < Ports.Count; i++)
            {
                // Same scan as InputPort but for the output direction; the first output port found
                // is returned.
                if (Ports[i].Direction == OutputPortDirection.Output)
                {
                    return Ports[i];
                }
            }

            return null;
        }
    }
}
