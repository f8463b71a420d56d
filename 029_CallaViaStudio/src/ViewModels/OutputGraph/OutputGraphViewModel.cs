/*
 * Builds and edits the view model behind the output graph editor: a static preset helper lays out
 * a scene node, optional encoders and output nodes in a grid and wires them with edges. The view
 * model holds the current graph, the selection and an optional live controller. It exposes
 * commands that add outputs, remove the selected node, reset to the standard layout and start or
 * stop outputs. Graph and live-state events feed back into CanReset and the selection-dependent
 * properties. A counter of in-flight live toggles blocks reset while any toggle is pending.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.OutputGraph;

using OutputGraph = CallaVia.Studio.Domain.Output.OutputGraph;

internal static class OutputGraphPresets
{
    /// <summary>
    /// Column and row coordinates for generated nodes. Readback outputs share the encoder column,
    /// because they connect to the scene directly with no encoder between.
    /// </summary>
    private const double SceneX = 40, EncoderX = 340, OutputEncodedX = 640, OutputReadbackX = 340;
    private const double RowY0 = 60, RowStep = 120, SceneY = 280;

    /// <summary>
    /// On an empty graph the first add creates the scene through EnsureScene, and the five outputs
    /// land on rows 60, 180, 300, 420 and 540 in call order.
    /// </summary>
    internal static void PopulateStandardGraph(CallaVia.Studio.Domain.Output.OutputGraph graph)
    {
        // Инвариант: только пустой граф, нельзя трогать произвольный
        // (пользовательский) на ошибочном вызове — он потерял бы сцену.
        if (graph.Nodes.Count != 0)
            throw new InvalidOperationException("Expected an empty output graph.");

        AddRecording(graph);
        AddStreaming(graph);
        AddNdi(graph);
        AddVirtualCamera(graph);
        AddProjection(graph);
    }

    public static OutputGraph NewDefaultGraph()
    {
        var graph = new OutputGraph();
        graph.AddScene(name: "Сцена", x: SceneX, y: SceneY);
        return graph;
    }

    /// <summary>
    /// Reuses the first scene node if one exists, so repeated adds all hang off a single scene
    /// instead of creating new ones.
    /// </summary>
    public static OutputNode EnsureScene(OutputGraph graph)
    {
        var scene = graph.Nodes.FirstOrDefault(n => n.Kind == OutputNodeKind.Scene);
        if (scene != null)
            return scene;

        return graph.AddScene(name: "Сцена", x: SceneX, y: SceneY);
    }

    public static OutputNode AddRecording(OutputGraph graph) =>
        AddEncodedOutput(graph, OutputKind.File, "Запись", new FileOutputConfig());

    public static OutputNode AddStreaming(OutputGraph graph) =>
        AddEncodedOutput(graph, OutputKind.Rtmp, "Трансляция", new RtmpOutputConfig());

    public static OutputNode AddNdi(OutputGraph graph) =>
        AddReadbackOutput(graph, OutputKind.Ndi, "NDI", new NdiOutputConfig());

    public static OutputNode AddVirtualCamera(OutputGraph graph) =>
        AddReadbackOutput(graph, OutputKind.VCam, "Виртуальная камера", new VCamOutputConfig());

    public static OutputNode AddProjection(OutputGraph graph) =>
        AddReadbackOutput(graph, OutputKind.Projection, "Проекция", new ProjectionOutputConfig());

    /// <summary>
    /// Adds a scene → encoder → output chain on a new row and returns the output node so the caller
    /// can select it.
    /// </summary>
    private static OutputNode AddEncodedOutput(OutputGraph graph, OutputKind kind, string baseName,
        OutputNodeConfig config)
    {
        var scene = EnsureScene(graph);
        // The row is computed before the output is added, so it counts only existing outputs and
        // the new node takes the next free row.
        double rowY = NextRowY(graph);

        string encoderName = Suffixed(graph, "Энкодер", n => n.Kind == OutputNodeKind.Encoder);
        var encoder = graph.AddEncoder(new EncoderNodeConfig(), encoderName, EncoderX, rowY);

        string name = Suffixed(graph, baseName, n => n.SinkKind == kind);
        var output = graph.AddOutput(kind, config, name, OutputEncodedX, rowY);

        var toEncoder = graph.Connect(scene.Id, "out",
            encoder.Id, "in");
        // The second connection is skipped when the first fails, so a half-wired chain is never
        // left behind.
        var toOutput = toEncoder is null ? null : graph.Connect(encoder.Id, "out",
            output.Id, "in");

        if (toEncoder is null || toOutput is null)
        {
            // Rollback removes only the nodes created here. A scene that EnsureScene created for
            // this call stays in the graph.
            graph.RemoveNode(output.Id);
            graph.RemoveNode(encoder.Id);
            throw new InvalidOperationException(
                $"OutputGraphPresets: Connect отказал для {kind} (регресс OutputConnectionRules?)");
        }

        return output;
    }

    /// <summary>
    /// Adds an output wired straight from the scene, with no encoder, using the same row and naming
    /// rules as encoded outputs.
    /// </summary>
    private static OutputNode AddReadbackOutput(OutputGraph graph, OutputKind kind, string baseName, OutputNodeConfig config)
    {
        var scene = EnsureScene(graph);
        double rowY = NextRowY(graph);

        string name = Suffixed(graph, baseName, n => n.SinkKind == kind);
        var output = graph.AddOutput(kind, config, name, OutputReadbackX, rowY);

        var edge = graph.Connect(scene.Id, "out", output.Id, "in");
        if (edge is null)
        {
            graph.RemoveNode(output.Id);
            throw new InvalidOperationException(
                $"OutputGraphPresets: Connect отказал для {kind} (регресс OutputConnectionRules?)");
        }

        return output;
    }

    /// <summary>
    /// Each output node takes one row of 120 units starting at 60. With two outputs already present
    /// the next row is 60 + 2 × 120 = 300.
    /// </summary>
    private static double NextRowY(OutputGraph graph)
    {
        int outputCount = graph.Nodes.Count(n => n.Kind == OutputNodeKind.Output);
        return RowY0 + outputCount * RowStep;
    }

    /// <summary>
    /// The count is taken before the new node is added. The first instance keeps the bare name, and
    /// with one match already present the new one gets the suffix " 2".
    /// </summary>
    private static string Suffixed(OutputGraph graph, string baseName, Func<OutputNode, bool> predicate)
    {
        int count = graph.Nodes.Count(predicate);
        return count == 0 ? baseName : $"{baseName} {count + 1}";
    }
}

public sealed class OutputGraphViewModel : BaseViewModel, IDisposable
{
    private OutputNode? _selectedNode;
    private bool _disposed;
    /// <summary>
    /// Number of live toggles started but not yet finished. Reset is blocked while it is above
    /// zero.
    /// </summary>
    private int _liveOperations;
    private Command _reset;

    private OutputGraph _graph;

    /// <summary>
    /// Reset is allowed only while not disposed, with no pending toggle and no node reported Active
    /// by the live controller.
    /// </summary>
    public bool CanReset => !_disposed && _liveOperations == 0 &&
        !Graph.Nodes.Any(node => GetLiveState(node) == OutputNodeLiveState.Active);

    public ICommand ResetCommand => _reset ??= new Command(Reset, () => CanReset);

    private void Reset()
    {
        // Rechecked because the command can be invoked after its availability was last evaluated.
        if (!CanReset) return;
        SelectedNode = null;
        // Iterates a copied array because RemoveNode changes the node collection being enumerated.
        // The graph must be empty before PopulateStandardGraph, which throws otherwise.
        foreach (var node in Graph.Nodes.ToArray())
            Graph.RemoveNode(node.Id);
        OutputGraphPresets.PopulateStandardGraph(Graph);
    }

    /// <summary>Availability must never trail Graph replacement / live runtime by a frame.</summary>
    private void RefreshResetAvailability()
    {
        // Notifies both the property binding and the command, so buttons and any CanReset bindings
        // update together.
        OnPropertyChanged(nameof(CanReset));
        _reset?.RaiseCanExecuteChanged();
    }

    public OutputGraph Graph
    {
        get => _graph;
        private set => SetProperty(ref _graph, value);
    }

    public OutputGraphLiveController? Live { get; }

    public OutputGraphViewModel() : this(new OutputGraph(), live: null) { }

    public OutputGraphViewModel(OutputGraph graph) : this(graph, live: null) { }

    public ObservableCollection<AudioOutputBusOption> AudioBusOptions { get; } = new();

    /// <summary>
    /// Live is assigned before BindGraph because BindGraph evaluates CanReset, which reads live
    /// states through Live.
    /// </summary>
    public OutputGraphViewModel(OutputGraph graph, OutputGraphLiveController? live,
        AudioRoutingConfiguration? routing = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        Live = live;
        SetAudioRouting(routing);

        BindGraph(graph);

        // Отдельный handler, чтобы его можно было отписать строго в Dispose и не удерживать VM живой.
        if (live is not null) live.StateChanged += OnLiveStateChanged;
    }

    /// <summary>Снимок buses текущего проекта для выбора назначения аудиовыхода.</summary>
    public void SetAudioRouting(AudioRoutingConfiguration? routing)
    {
        AudioBusOptions.Clear();
        // The first entry has a null id and a localized label and stands for the default bus.
        AudioBusOptions.Add(new AudioOutputBusOption(null,
            LocalizationManager.Instance.Get("OutputGraph_DefaultAudioBus")));
        // Without a routing configuration, the buses of a freshly created default configuration
        // are offered instead.
        foreach (var bus in routing?.Buses ?? AudioRoutingConfiguration.CreateDefault().Buses)
            if (bus.Role != AudioBusRole.Monitor) // прослушивание не выход трансляции
                AudioBusOptions.Add(new AudioOutputBusOption(bus.Id, bus.Name));
    }

    /// <summary>
    /// Подменяет граф без пересборки ViewModel.
    /// </summary>
    public void RebindGraph(OutputGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        if (_disposed) return;
        // Rebinding the same instance is a no-op, which also prevents subscribing OnGraphChanged
        // twice.
        if (ReferenceEquals(_graph, graph)) return;

        if (_graph is not null)
            _graph.GraphChanged -= OnGraphChanged;

        // Выбранной ноды предыдущего графа в новом нет.
        SelectedNode = null;
        BindGraph(graph);
    }

    /// <summary>
    /// An empty incoming graph is filled with the standard preset before it is exposed, so the
    /// editor never shows a blank graph. Non-empty graphs are left untouched.
    /// </summary>
    private void BindGraph(OutputGraph graph)
    {
        if (graph.Nodes.Count == 0)
            OutputGraphPresets.PopulateStandardGraph(graph);

        Graph = graph;
        _graph.GraphChanged += OnGraphChanged;
        RefreshResetAvailability();
    }

    public OutputNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // The dependent properties are raised only when the selection actually changed.
            if (SetProperty(ref _selectedNode, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectedIsOutput));
                OnPropertyChanged(nameof(SelectedLiveState));
                OnPropertyChanged(nameof(SelectedLiveDiagnostic));
                OnPropertyChanged(nameof(HasSelectedLiveDiagnostic));
            }
        }
    }

    public bool HasSelection => _selectedNode is not null;
    public bool SelectedIsOutput => _selectedNode?.Kind == OutputNodeKind.Output;

    public OutputNodeLiveState SelectedLiveState => GetLiveState(_selectedNode);

    public OutputNodeLiveDiagnostic? SelectedLiveDiagnostic => Live?.GetDiagnostic(_selectedNode);

    public bool HasSelectedLiveDiagnostic => SelectedLiveDiagnostic is not null;

    /// <summary>
    /// Without a node or a live controller the state is None, so CanReset treats such nodes as
    /// inactive.
    /// </summary>
    public OutputNodeLiveState GetLiveState(OutputNode? node) =>
        node is null || Live is null ? OutputNodeLiveState.None : Live.GetState(node);

    public void ToggleLive(OutputNode node)
    {
        if (Live is null || node is null) return;
        // Fire-and-forget: ToggleLiveCoreAsync catches and logs its own exceptions, so the
        // discarded task does not fault unobserved.
        _ = ToggleLiveCoreAsync(node);
    }

    private async System.Threading.Tasks.Task ToggleLiveCoreAsync(OutputNode node)
    {
        // Incremented before the await and decremented in finally, so reset stays blocked for the
        // whole toggle, including when it throws.
        _liveOperations++;
        RefreshResetAvailability();
        try
        {
            await Live!.ToggleAsync(Graph, node);
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("OutputGraph", ex);
        }
        finally
        {
            _liveOperations--;
            RefreshResetAvailability();
        }
    }

    /// <summary>
    /// With no selection the null reaches ToggleLive, which returns early on a null node.
    /// </summary>
    public ICommand ToggleSelectedLiveCommand => _toggleSelectedLive ??=
        new Command(() => ToggleLive(_selectedNode!));
    public ICommand StartAllCommand => _startAll ??= new Command(() => ToggleAllOutputs(start: true));
    public ICommand StopAllCommand => _stopAll ??= new Command(() => ToggleAllOutputs(start: false));

    /// <summary>Вокруг каждой ноды — свой try/catch в ToggleLive, один упавший выход не глушит остальные.</summary>
    private void ToggleAllOutputs(bool start)
    {
        if (Live is null) return;
        foreach (var node in Graph.Nodes)
        {
            if (node.Kind != OutputNodeKind.Output) continue;
            // Any state other than Active counts as stopped. Start toggles every such output, and
            // stop toggles only the Active ones.
            bool active = Live.GetState(node) == OutputNodeLiveState.Active;
            if (start != active)
                ToggleLive(node);
        }
    }

    /// <summary>
    /// Live state affects both CanReset and the selected node's state and diagnostic, so all of
    /// them are refreshed together.
    /// </summary>
    private void OnLiveStateChanged()
    {
        RefreshResetAvailability();
        OnPropertyChanged(nameof(SelectedLiveState));
        OnPropertyChanged(nameof(SelectedLiveDiagnostic));
        OnPropertyChanged(nameof(HasSelectedLiveDiagnostic));
    }

    private ICommand? _toggleSelectedLive;
    private ICommand? _startAll;
    private ICommand? _stopAll;
    private ICommand? _addRecording;
    private ICommand? _addStreaming;
    private ICommand? _addNdi;
    private ICommand? _addVCam;
    private ICommand? _addProjection;
    private ICommand? _removeSelected;

    public ICommand AddRecordingCommand => _addRecording ??= new Command(() => SelectedNode = OutputGraphPresets.AddRecording(Graph));
    public ICommand AddStreamingCommand => _addStreaming ??= new Command(() => SelectedNode = OutputGraphPresets.AddStreaming(Graph));
    public ICommand AddNdiCommand => _addNdi ??= new Command(() => SelectedNode = OutputGraphPresets.AddNdi(Graph));
    public ICommand AddVirtualCameraCommand => _addVCam ??= new Command(() => SelectedNode = OutputGraphPresets.AddVirtualCamera(Graph));
    public ICommand AddProjectionCommand => _addProjection ??= new Command(() => SelectedNode = OutputGraphPresets.AddProjection(Graph));

    public ICommand RemoveSelectedCommand => _removeSelected ??= new Command(RemoveSelected);

    /// <summary>
    /// The selection is not cleared here. OnGraphChanged drops it once the node can no longer be
    /// found in the graph.
    /// </summary>
    private void RemoveSelected()
    {
        var node = _selectedNode;
        if (node is null) return;
        Graph.RemoveNode(node.Id);
    }

    /// <summary>
    /// Fires for every graph edit, so adds, removals and resets all recheck reset availability.
    /// </summary>
    private void OnGraphChanged()
    {
        RefreshResetAvailability();
        // После удаления не оставляем "висячий" выбор.
        if (_selectedNode is not null && !Graph.TryGetNode(_selectedNode.Id, out _))
            SelectedNode = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Setting the flag first also makes CanReset false and turns
        // RebindGraph into a no-op.
        if (_disposed) return;
        _disposed = true;
        Graph.GraphChanged -= OnGraphChanged;
        if (Live is not null) Live.StateChanged -= OnLiveStateChanged;
    }
}
