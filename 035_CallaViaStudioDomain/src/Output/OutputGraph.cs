/*
 * Keeps an editable graph of scene, encoder and output nodes joined by port-to-port edges, and
 * converts it to and from a serialisable DTO. Nodes and edges are changed only through the add,
 * remove, connect and disconnect methods, and each of these raises GraphChanged, while a node's
 * own Changed event is forwarded as NodeChanged. CanConnect holds every connection rule; Connect
 * and FromDto both go through it. FromDto keeps the loaded DTO and records which node and edge ids
 * it understood. ToDto later merges that DTO back in, so records, extension data and enum names
 * this code cannot parse are written out again unchanged.
 */
using System.Linq;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Граф вывода. Хранит ноды и рёбра, применяет правила редактирования
/// и соединения.
/// </summary>
public sealed class OutputGraph
{
    /// <summary>
    /// Written to the DTO only for graphs built in memory; a graph from FromDto writes back the
    /// schema version it was loaded with.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    private readonly Dictionary<OutputNodeId, OutputNode> _nodes = new();
    private readonly List<OutputEdge> _edges = new();
    /// <summary>
    /// Per-node forwarding delegate created in AddNodeRaw; it is kept so RemoveNode can unsubscribe
    /// the exact same delegate from the node's Changed event.
    /// </summary>
    private readonly Dictionary<OutputNodeId, Action> _nodeChangedHandlers = new();
    /// <summary>
    /// Ids of nodes FromDto actually built; during merging, a preserved node whose id is listed
    /// here but is no longer in the graph was deleted by the user and must not be restored.
    /// </summary>
    private readonly HashSet<int> _loadedSupportedNodeIds = new();
    /// <summary>
    /// Same as the node set, for edges; holds the id each loaded edge ended up with, including
    /// renumbered duplicates.
    /// </summary>
    private readonly HashSet<int> _loadedSupportedEdgeIds = new();
    /// <summary>
    /// The DTO given to FromDto, held by reference; it stays null for graphs built in memory, and
    /// ToDto then does no merging.
    /// </summary>
    private OutputGraphDto? _preservedSerializationDto;
    /// <summary>
    /// Both counters only increase, so ids of removed nodes and edges are never handed out again.
    /// </summary>
    private int _nextNodeId = 1, _nextEdgeId = 1;

    /// <summary>
    /// Raised on adding or removing a node and on connecting or disconnecting an edge; changes to a
    /// node's own settings come through NodeChanged instead.
    /// </summary>
    public event Action? GraphChanged;

    /// <summary>Изменён параметр узла вывода (кодек, контейнер, RTMP-ключ и т.п.).</summary>
    public event Action<OutputNode>? NodeChanged;

    /// <summary>
    /// Live view over the dictionary, whose order is unspecified; ToDto sorts by id to get a stable
    /// result.
    /// </summary>
    public IReadOnlyCollection<OutputNode> Nodes => _nodes.Values;
    public IReadOnlyList<OutputEdge> Edges => _edges;
    /// <summary>
    /// When the id is unknown the method returns false and node is left at its default, null.
    /// </summary>
    public bool TryGetNode(OutputNodeId id, out OutputNode node) => _nodes.TryGetValue(id, out node!);

    public OutputNode AddScene(string name = "Сцена", double x = 0, double y = 0)
        => AddNodeRaw(NextNodeId(), OutputNodeKind.Scene, null, name, null, x, y);

    public OutputNode AddEncoder(EncoderNodeConfig config, string name = "Энкодер",
        double x = 0, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(config);
        return AddNodeRaw(NextNodeId(), OutputNodeKind.Encoder, null, name, config, x, y);
    }

    public OutputNode AddOutput(OutputKind kind, OutputNodeConfig config,
        string name = "Выход", double x = 0, double y = 0)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The check is exact type equality, so a subclass of the expected config type is rejected;
        // a kind not in the switch expects the base OutputNodeConfig.
        var expected = ExpectedConfigType(kind);
        if (config.GetType() != expected)
            throw new ArgumentException(
                $"Output kind {kind} требует config {expected.Name}, передан {config.GetType().Name}",
                nameof(config));
        return AddNodeRaw(NextNodeId(), OutputNodeKind.Output, kind, name, config, x, y);
    }

    private OutputNode AddNodeRaw(OutputNodeId id, OutputNodeKind kind, OutputKind? sinkKind,
        string name, OutputNodeConfig? config, double x, double y)
    {
        // An existing entry with the same id is overwritten without unsubscribing its handler;
        // FromDto skips duplicate ids before reaching here.
        var node = new OutputNode(id, kind, sinkKind, name, config) { X = x, Y = y };
        _nodes[id] = node;
        // The closure captures this node, so NodeChanged always reports the node that raised
        // Changed.
        Action changed = () => NodeChanged?.Invoke(node);
        node.Changed += changed;
        _nodeChangedHandlers[id] = changed;
        GraphChanged?.Invoke();
        return node;
    }

    /// <summary>
    /// Post-increment: with the counter at 3, the new node gets id 3 and the counter becomes 4.
    /// </summary>
    private OutputNodeId NextNodeId() => new(_nextNodeId++);

    private static Type ExpectedConfigType(OutputKind kind) => kind switch
    {
        OutputKind.File => typeof(FileOutputConfig),
        OutputKind.Rtmp => typeof(RtmpOutputConfig),
        OutputKind.Ndi => typeof(NdiOutputConfig),
        OutputKind.VirtualCamera => typeof(VCamOutputConfig),
        OutputKind.Projection => typeof(ProjectionOutputConfig),
        _ => typeof(OutputNodeConfig),
    };

    public bool RemoveNode(OutputNodeId id)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return false;
        // Unsubscribing first stops a removed node that is still referenced elsewhere from raising
        // NodeChanged on this graph.
        if (_nodeChangedHandlers.Remove(id, out var changed)) node.Changed -= changed;
        _nodes.Remove(id);
        // Edges touching the node on either side go with it, so no edge is left pointing at a
        // missing endpoint.
        _edges.RemoveAll(e => e.Source == id || e.Target == id);
        GraphChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the result: unknown node, same
    /// node, unknown port, wrong direction, incompatible kinds, exact duplicate, cycle, and finally
    /// whether the target port is already taken.
    /// </summary>
    public OutputConnectionResult CanConnect(
        OutputNodeId srcId, string srcPort, OutputNodeId dstId, string dstPort)
    {
        if (!_nodes.TryGetValue(srcId, out var src) || !_nodes.TryGetValue(dstId, out var dst))
            return OutputConnectionResult.RejectedUnknownEndpoint;
        if (srcId == dstId)
            return OutputConnectionResult.RejectedSameNode;

        var srcOut = src.FindPort(srcPort); // out-порт источника
        var dstIn = dst.FindPort(dstPort);  // in-порт назначения
        if (srcOut is null || dstIn is null)
            return OutputConnectionResult.RejectedUnknownEndpoint;
        // Any other combination, such as output to output or input to input, is reported as
        // RejectedSameDirection.
        if (srcOut.Direction != OutputPortDirection.Output ||
            dstIn.Direction != OutputPortDirection.In)
            return OutputConnectionResult.RejectedSameDirection;
        if (!OutputConnectionRules.KindCompatible(src, dst))
            return OutputConnectionResult.RejectedKindIncompatible;

        // A duplicate has to match all four fields; a second edge between the same two nodes on
        // different ports is still allowed.
        for (var i = 0; i < _edges.Count; i++)
        {
            var e = _edges[i];
            if (e.Source == srcId &&
                string.Equals(e.SourcePort, srcPort, StringComparison.Ordinal) &&
                e.Target == dstId &&
                string.Equals(e.TargetPort, dstPort, StringComparison.Ordinal))
                return OutputConnectionResult.RejectedDuplicate;
        }
        if (WouldCycle(srcId, dstId))
            return OutputConnectionResult.RejectedCycle;
        // Only the target port is checked here; a single-edge source port that is already in use
        // still yields Allowed, and Connect replaces its old edge anyway.
        if (!dstIn.AcceptsMultipleEdges && HasEdgeInto(dstId, dstPort))
            return OutputConnectionResult.AllowedWithReplacement;
        return OutputConnectionResult.Allowed;
    }

    /// <summary>
    /// Returns null whenever CanConnect rejects; otherwise it first clears the edges that would
    /// break single-edge ports and then appends the new edge, raising GraphChanged once.
    /// </summary>
    public OutputEdge? Connect(OutputNodeId srcId, string srcPort,
        OutputNodeId dstId, string dstPort)
    {
        var result = CanConnect(srcId, srcPort, dstId, dstPort);
        if (result is not (OutputConnectionResult.Allowed or
                           OutputConnectionResult.AllowedWithReplacement))
            return null;

        // Indexing is safe because CanConnect already confirmed that both nodes exist.
        var dst = _nodes[dstId];
        // Порт, не принимающий несколько рёбер, теряет прежнее ребро (replace-behavior).
        if (dst.FindPort(dstPort)?.AcceptsMultipleEdges == false)
            _edges.RemoveAll(e =>
                e.Target == dstId &&
                string.Equals(e.TargetPort, dstPort, StringComparison.Ordinal));
        var src = _nodes[srcId];
        if (src.FindPort(srcPort)?.AcceptsMultipleEdges == false)
            _edges.RemoveAll(e =>
                e.Source == srcId &&
                string.Equals(e.SourcePort, srcPort, StringComparison.Ordinal));
        // Edge ids come from their own counter and never repeat, even after the replacements
        // above.
        var edge = new OutputEdge(_nextEdgeId++, srcId, srcPort, dstId, dstPort);
        _edges.Add(edge);
        GraphChanged?.Invoke();
        return edge;
    }

    public bool Disconnect(int edgeId)
    {
        // RemoveAll returns the number removed; zero means no such edge, and then no event is
        // raised.
        if (_edges.RemoveAll(e => e.Id == edgeId) == 0)
            return false;
        GraphChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Lazy iterator over the live list; connecting or disconnecting while it is being enumerated
    /// makes the List enumerator throw.
    /// </summary>
    public IEnumerable<OutputEdge> EdgesFrom(OutputNodeId node)
    {
        foreach (var e in _edges)
            if (e.Source == node)
                yield return e;
    }

    public IEnumerable<OutputEdge> EdgesInto(OutputNodeId node)
    {
        foreach (var e in _edges)
            if (e.Target == node)
                yield return e;
    }

    /// <summary>
    /// Looks at one specific port, unlike IsDangling, which accepts an incoming edge on any port.
    /// </summary>
    private bool HasEdgeInto(OutputNodeId node, string port)
    {
        foreach (var e in _edges)
            if (e.Target == node &&
                string.Equals(e.TargetPort, port, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>Узел (кроме сцены) без входящего кабеля — не подключён.</summary>
    public bool IsDangling(OutputNode node)
    {
        // Scenes are sources and have no inputs, so they never count as dangling.
        if (node.Kind == OutputNodeKind.Scene)
            return false;
        foreach (var e in _edges)
            if (e.Target == node.Id)
                return false;
        return true;
    }

    /// <summary>
    /// Depth-first search from the destination along outgoing edges; reaching the source means the
    /// new edge would close a loop. Example: with A→B and B→C, connecting C→A starts at A, pushes
    /// B, then C, which equals the source, so the result is true.
    /// </summary>
    private bool WouldCycle(OutputNodeId srcId, OutputNodeId dstId)
    {
        if (srcId == dstId)
            return true;
        var seen = new HashSet<OutputNodeId>();
        var stack = new Stack<OutputNodeId>();
        stack.Push(dstId);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            if (cur == srcId)
                return true;
            // The seen set stops endless revisiting through diamonds or loops already in the
            // graph; a node can be pushed more than once but is expanded only once.
            if (!seen.Add(cur))
                continue;
            foreach (var e in _edges)
                if (e.Source == cur)
                    stack.Push(e.Target);
        }
        return false;
    }

    /// <summary>Снимок графа вывода в детерминированном DTO.</summary>
    public OutputGraphDto ToDto()
    {
        var nodes = new List<OutputNodeDto>();
        // Sorting by id makes the output independent of dictionary order, so saving the same graph
        // twice gives the same DTO.
        foreach (var node in _nodes.Values.OrderBy(n => n.Id.Value))
            nodes.Add(ToNodeDto(node));

        var edges = new List<OutputEdgeDto>();
        foreach (var e in _edges.OrderBy(e => e.Id))
            edges.Add(new OutputEdgeDto
            {
                Id = e.Id,
                Source = e.Source.Value,
                SourcePort = e.SourcePort,
                Target = e.Target.Value,
                TargetPort = e.TargetPort,
            });

        var dto = new OutputGraphDto
        {
            SchemaVersion = CurrentSchemaVersion,
            Nodes = nodes,
            Edges = edges,
            NextNodeId = _nextNodeId,
            NextEdgeId = _nextEdgeId,
        };

        // For a graph loaded by FromDto this merges back whatever the loader did not understand;
        // otherwise the DTO is returned as built.
        return ApplyPreservedSerializationData(dto);
    }

    private OutputGraphDto ApplyPreservedSerializationData(OutputGraphDto current)
    {
        var preserved = _preservedSerializationDto;
        if (preserved is null)
            return current;

        // If the loaded DTO had duplicate ids, the first record for each id wins, matching
        // FromDto, which also keeps the first node and skips later ones.
        var preservedNodes = (preserved.Nodes ?? new List<OutputNodeDto>())
            .GroupBy(node => node.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var nodes = (current.Nodes ?? new List<OutputNodeDto>())
            .Select(node => preservedNodes.TryGetValue(node.Id, out var preservedNode)
                ? ApplyPreservedNodeData(node, preservedNode)
                : node)
            .ToList();
        // Preserved nodes that were never loaded, because of an unknown kind or a duplicate id,
        // are written back verbatim. Loaded nodes that are now gone were deleted by the user and
        // stay out.
        foreach (var preservedNode in preserved.Nodes ?? new List<OutputNodeDto>())
        {
            if (_loadedSupportedNodeIds.Contains(preservedNode.Id) ||
                nodes.Any(node => node.Id == preservedNode.Id))
            {
                continue;
            }

            nodes.Add(preservedNode);
        }
        // Appending preserved records breaks the id order, so the list is sorted again.
        nodes.Sort((left, right) => left.Id.CompareTo(right.Id));

        var preservedEdges = (preserved.Edges ?? new List<OutputEdgeDto>())
            .GroupBy(edge => edge.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Edges that were loaded and are still present get their original extension data back;
        // their other fields come from the live graph.
        var edges = (current.Edges ?? new List<OutputEdgeDto>())
            .Select(edge => preservedEdges.TryGetValue(edge.Id, out var preservedEdge)
                ? edge with { ExtensionData = OpaqueSerializationData.CloneExtensionData(preservedEdge.ExtensionData) }
                : edge)
            .ToList();
        // Edges rejected at load time, for example because an endpoint node was unsupported, are
        // carried through unchanged.
        foreach (var preservedEdge in preserved.Edges ?? new List<OutputEdgeDto>())
        {
            if (_loadedSupportedEdgeIds.Contains(preservedEdge.Id) ||
                edges.Any(edge => edge.Id == preservedEdge.Id))
            {
                continue;
            }

            edges.Add(preservedEdge);
        }
        edges.Sort((left, right) => left.Id.CompareTo(right.Id));

        // Schema version and top-level extension data come from the loaded DTO, so re-saving does
        // not restamp a file written by another schema.
        return current with
        {
            SchemaVersion = preserved.SchemaVersion,
            Nodes = nodes,
            Edges = edges,
            ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.ExtensionData),
        };
    }

    /// <summary>
    /// Restores extension data on the node and on each config section the current node still has.
    /// Enum and preset fields are passed through the preserve helpers, so values that loading
    /// collapsed to a fallback come back as their original text.
    /// </summary>
    private static OutputNodeDto ApplyPreservedNodeData(OutputNodeDto current, OutputNodeDto preserved)
    {
        var result = current with
        {
            ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.ExtensionData),
            Encoder = current.Encoder is null ? null : current.Encoder with
            {
                Codec = PreserveUnsupportedEnum<OutputVideoCodec>(
                    preserved.Encoder?.Codec,
                    current.Encoder.Codec,
                    nameof(OutputVideoCodec.H264)),
                Hardware = PreserveUnsupportedEnum<OutputHardwarePreference>(
                    preserved.Encoder?.Hardware,
                    current.Encoder.Hardware,
                    nameof(OutputHardwarePreference.Auto)),
                ResolutionMode = PreserveUnsupportedEnum<OutputResolutionMode>(
                    preserved.Encoder?.ResolutionMode,
                    current.Encoder.ResolutionMode,
                    nameof(OutputResolutionMode.InheritCanvas)),
                QualityPreset = PreserveUnsupportedEnum<OutputQualityPreset>(
                    preserved.Encoder?.QualityPreset,
                    current.Encoder.QualityPreset,
                    nameof(OutputQualityPreset.Balanced)),
                EncodingPreset = PreserveUnsupportedEncodingPreset(
                    preserved.Encoder?.EncodingPreset,
                    current.Encoder.EncodingPreset,
                    "medium"),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.Encoder?.ExtensionData),
            },
            File = current.File is null ? null : current.File with
            {
                Container = PreserveUnsupportedEnum<OutputContainerFormat>(
                    preserved.File?.Container,
                    current.File.Container,
                    nameof(OutputContainerFormat.Mp4)),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.File?.ExtensionData),
            },
            Rtmp = current.Rtmp is null ? null : current.Rtmp with
            {
                Protocol = PreserveUnsupportedEnum<OutputStreamingProtocol>(
                    preserved.Rtmp?.Protocol,
                    current.Rtmp.Protocol,
                    nameof(OutputStreamingProtocol.Auto)),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.Rtmp?.ExtensionData),
            },
            Ndi = current.Ndi is null ? null : current.Ndi with
            {
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.Ndi?.ExtensionData),
            },
            VCam = current.VCam is null ? null : current.VCam with
            {
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.VCam?.ExtensionData),
            },
            Projection = current.Projection is null ? null : current.Projection with
            {
                ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.Projection?.ExtensionData),
            },
        };

        return result;
    }

    /// <summary>
    /// Returns the original text only when it was not a known member of TEnum and the current value
    /// still equals the fallback it was parsed to, which is read as unchanged. Example: loaded
    /// Codec text that is not an OutputVideoCodec member became H264; current is "H264", so the
    /// original text is written back. If the user picked another codec, current wins.
    /// </summary>
    private static string PreserveUnsupportedEnum<TEnum>(
        string? preserved,
        string current,
        string fallback) where TEnum : struct, Enum
    {
        if (IsKnownEnumValue<TEnum>(preserved) ||
            !string.Equals(current, fallback, StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        return preserved ?? current;
    }

    private static string PreserveUnsupportedEncodingPreset(
        string? preserved,
        string current,
        string fallback)
    {
        // Same rule for the preset, but the comparison is ordinal, matching the case-sensitive
        // preset list; for instance "Medium" is not a valid preset and was loaded as "medium".
        if (IsValidEncodingPreset(preserved) ||
            !string.Equals(current, fallback, StringComparison.Ordinal))
        {
            return current;
        }

        return preserved ?? current;
    }

    /// <summary>
    /// Enum values are stored by name through ToString, which is what ParseEnum and the preserve
    /// helpers later read and compare.
    /// </summary>
    private static OutputNodeDto ToNodeDto(OutputNode n)
    {
        var dto = new OutputNodeDto
        {
            Id = n.Id.Value,
            Kind = n.Kind.ToString(),
            SinkKind = n.SinkKind?.ToString(),
            Name = n.Name,
            X = n.X,
            Y = n.Y,
        };
        // Each type pattern that matches fills its own section; the other sections stay null, and
        // ApplyPreservedNodeData then skips them.
        if (n.Config is EncoderNodeConfig enc)
            dto.Encoder = new EncoderConfigDto
            {
                Codec = enc.Codec.ToString(),
                Hardware = enc.Hardware.ToString(),
                ResolutionMode = enc.ResolutionMode.ToString(),
                Width = enc.Width,
                Height = enc.Height,
                Fps = enc.Fps,
                BitrateKbps = enc.BitrateKbps,
                QualityPreset = enc.QualityPreset.ToString(),
                Crf = enc.Crf,
                EncodingPreset = enc.EncodingPreset,
            };
        if (n.Config is FileOutputConfig file)
            dto.File = new FileConfigDto
            {
                Directory = file.Directory,
                Container = file.Container.ToString(),
                AutoRemux = file.AutoRemux,
                DeleteSourceAfterRemux = file.DeleteSourceAfterRemux,
                UseFastStart = file.UseFastStart,
                FileNamePattern = file.FileNamePattern,
                AudioBitrate = file.AudioBitrate,
                SaveSeparateAudioTrack = file.SaveSeparateAudioTrack,
                AudioBusId = file.AudioBusId,
            };
        if (n.Config is RtmpOutputConfig rtmp)
            dto.Rtmp = new RtmpConfigDto
            {
                Protocol = rtmp.Protocol.ToString(),
                Url = rtmp.Url,
                StreamKey = rtmp.StreamKey,
                StreamingSecretId = rtmp.StreamingSecretId,
                HasUnresolvedSecretReference = rtmp.HasUnresolvedSecretReference,
                AudioBusId = rtmp.AudioBusId,
            };
        if (n.Config is NdiOutputConfig ndi)
            dto.Ndi = new NdiConfigDto
            {
                SourceName = ndi.SourceName,
                AudioBusId = ndi.AudioBusId,
            };
        if (n.Config is VCamOutputConfig vcam)
            dto.VCam = new VCamConfigDto { DeviceName = vcam.DeviceName };
        if (n.Config is ProjectionOutputConfig projection)
            dto.Projection = new ProjectionConfigDto
                { MonitorKey = projection.MonitorKey };
        return dto;
    }

    /// <summary>
    /// Builds a graph from a DTO, dropping what it cannot represent while keeping the whole DTO for
    /// ToDto. Nodes go through AddNodeRaw so their change forwarding is wired; edges bypass Connect
    /// so their ids are kept and no replacement happens.
    /// </summary>
    public static OutputGraph FromDto(OutputGraphDto dto)
    {
        var graph = new OutputGraph();
        // A null DTO yields an empty graph with nothing preserved.
        if (dto is null)
            return graph;
        graph._preservedSerializationDto = dto;

        _ = dto.SchemaVersion;
        foreach (var nd in dto.Nodes ?? new List<OutputNodeDto>())
        {
            var nodeId = new OutputNodeId(nd.Id);
            // A repeated id keeps the first node. Enum.TryParse also accepts numeric strings such
            // as "7", so IsDefined is needed to reject numbers that name no member.
            if (graph._nodes.ContainsKey(nodeId) ||
                !Enum.TryParse(nd.Kind, ignoreCase: true, out OutputNodeKind kind) ||
                !Enum.IsDefined(kind))
            {
                continue;
            }

            OutputKind? sink = null;
            // An output node without a valid sink kind cannot be built, so it is skipped and later
            // written back verbatim from the preserved DTO.
            if (kind == OutputNodeKind.Output)
            {
                if (!Enum.TryParse(nd.SinkKind, ignoreCase: true, out OutputKind parsedSink) ||
                    !Enum.IsDefined(parsedSink))
                {
                    continue;
                }

                sink = parsedSink;
            }

            var config = BuildConfig(kind, sink, nd);
            graph.AddNodeRaw(nodeId, kind, sink, nd.Name, config, nd.X, nd.Y);
            // Recorded so that ToDto can tell a node the user deleted from one that was never
            // loaded.
            graph._loadedSupportedNodeIds.Add(nd.Id);
        }

        // Renumbering for duplicate edge ids starts just past the largest id in the DTO.
        var nextEdgeId = MaxEdgeId(dto) + 1;
        var seenEdgeIds = new HashSet<int>();
        foreach (var ed in dto.Edges ?? new List<OutputEdgeDto>())
        {
            var source = new OutputNodeId(ed.Source);
            var target = new OutputNodeId(ed.Target);
            // Only a plain Allowed is accepted, so the first edge into a single-edge port wins and
            // later ones are dropped rather than replacing it; edges to skipped nodes fail as
            // unknown endpoints.
            if (graph.CanConnect(source, ed.SourcePort, target, ed.TargetPort) !=
                OutputConnectionResult.Allowed)
            {
                continue;
            }

            // The first edge with a given id keeps it; a repeat gets a fresh id. Example: ids 3, 3
            // with a maximum of 3 become 3 and 4.
            var edgeId = seenEdgeIds.Add(ed.Id) ? ed.Id : nextEdgeId++;
            seenEdgeIds.Add(edgeId);
            graph._edges.Add(new OutputEdge(
                edgeId,
                source,
                ed.SourcePort,
                target,
                ed.TargetPort));
            graph._loadedSupportedEdgeIds.Add(edgeId);
        }

        // Stored counters are raised to at least one past the largest id in the DTO. Example: a
        // stored NextNodeId of 2 with node ids up to 5 gives 6.
        graph._nextNodeId = Math.Max(dto.NextNodeId, MaxNodeId(dto) + 1);
        graph._nextEdgeId = Math.Max(dto.NextEdgeId, MaxEdgeId(dto) + 1);
        return graph;
    }

    /// <summary>
    /// A missing config section yields a default config, and each unparsable enum falls back to a
    /// fixed member. Scenes and unmatched sink kinds get no config at all.
    /// </summary>
    private static OutputNodeConfig? BuildConfig(
        OutputNodeKind kind, OutputKind? sinkKind, OutputNodeDto nd) => kind switch
    {
        OutputNodeKind.Encoder => nd.Encoder is { } enc
            ? new EncoderNodeConfig
            {
                Codec = ParseEnum(enc.Codec, OutputVideoCodec.H264),
                Hardware = ParseEnum(enc.Hardware, OutputHardwarePreference.Auto),
                ResolutionMode = ParseEnum(
                    enc.ResolutionMode, OutputResolutionMode.InheritCanvas),
                Width = enc.Width, Height = enc.Height, Fps = enc.Fps,
                BitrateKbps = enc.BitrateKbps,
                QualityPreset = ParseEnum(enc.QualityPreset, OutputQualityPreset.Balanced),
                Crf = enc.Crf,
                EncodingPreset = ValidEncodingPreset(enc.EncodingPreset),
            }
            : new EncoderNodeConfig(),
        OutputNodeKind.Output => sinkKind switch
        {
            OutputKind.File => nd.File is { } file
                ? new FileOutputConfig
                {
                    Directory = file.Directory,
                    Container = ParseEnum(file.Container, OutputContainerFormat.Mp4),
                    AutoRemux = file.AutoRemux,
                    DeleteSourceAfterRemux = file.DeleteSourceAfterRemux,
                    UseFastStart = file.UseFastStart,
                    FileNamePattern = file.FileNamePattern,
                    AudioBitrate = file.AudioBitrate,
                    SaveSeparateAudioTrack = file.SaveSeparateAudioTrack,
                    AudioBusId = file.AudioBusId,
                }
                : new FileOutputConfig(),
            OutputKind.Rtmp => nd.Rtmp is { } rtmp
                ? CreateRtmpOutputConfig(rtmp)
                : new RtmpOutputConfig(),
            OutputKind.Ndi => nd.Ndi is { } ndi
                ? new NdiOutputConfig { SourceName = ndi.SourceName, AudioBusId = ndi.AudioBusId }
                : new NdiOutputConfig(),
            OutputKind.VirtualCamera => nd.VCam is { } vcam
                ? new VCamOutputConfig { DeviceName = vcam.DeviceName }
                : new VCamOutputConfig(),
            OutputKind.Projection => nd.Projection is { } projection
                ? new ProjectionOutputConfig { MonitorKey = projection.MonitorKey }
                : new ProjectionOutputConfig(),
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// IsDefined rejects numeric strings that TryParse would accept but that name no member.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
        => Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed)
            ? parsed
            : fallback;

    private static bool IsKnownEnumValue<TEnum>(string? value) where TEnum : struct, Enum =>
        Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed);

    /// <summary>
    /// Compared with Array.IndexOf, which uses ordinal string equality, so matching is
    /// case-sensitive.
    /// </summary>
    private static readonly string[] _validEncodingPresets =
    [
        "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"
    ];

    /// <summary>
    /// Anything not in the list, including null, becomes "medium".
    /// </summary>
    private static string ValidEncodingPreset(string? value) =>
        IsValidEncodingPreset(value) ? value! : "medium";

    private static bool IsValidEncodingPreset(string? value) =>
        value is not null && Array.IndexOf(_validEncodingPresets, value) >= 0;

    private static RtmpOutputConfig CreateRtmpOutputConfig(RtmpConfigDto dto)
    {
        var rtmp = new RtmpOutputConfig
        {
            Protocol = ParseEnum(dto.Protocol, OutputStreamingProtocol.Auto),
            Url = dto.Url,
            StreamKey = dto.StreamKey,
            StreamingSecretId = dto.StreamingSecretId,
            AudioBusId = dto.AudioBusId,
        };
        // The unresolved-secret flag is restored through a method call rather than the
        // initializer.
        if (dto.HasUnresolvedSecretReference)
            rtmp.MarkSecretReferenceUnavailable();
        return rtmp;
    }

    /// <summary>
    /// Returns 0 when there are no edges or no positive ids, so id assignment then starts at 1.
    /// </summary>
    private static int MaxEdgeId(OutputGraphDto dto)
    {
        var maxId = 0;
        foreach (var e in dto.Edges ?? new List<OutputEdgeDto>())
            if (e.Id > maxId) maxId = e.Id;
        return maxId;
    }

    /// <summary>
    /// Same rule as MaxEdgeId, for node ids.
    /// </summary>
    private static int MaxNodeId(OutputGraphDto dto)
    {
        var maxId = 0;
        foreach (var n in dto.Nodes ?? new List<OutputNodeDto>())
            if (n.Id > maxId) maxId = n.Id;
        return maxId;
    }
}
