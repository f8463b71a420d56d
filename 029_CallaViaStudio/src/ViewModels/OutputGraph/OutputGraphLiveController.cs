/*
 * Tracks and drives the runtime state of sink nodes in an output graph, turning node configuration
 * into recorder, streaming, NDI, virtual camera and projection calls. ToggleAsync reads the
 * current state through GetState and dispatches by sink kind. File and stream starts build
 * settings from a baseline, the first connected encoder node and the node's own config, then
 * remember the engine's output id per node. Start errors are kept per node until the next start
 * attempt clears them, and every change reaches listeners through RaiseStateChanged on the
 * Avalonia UI thread until Dispose detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.ViewModels.OutputGraph;

using OutputGraph = CallaVia.Studio.Domain.Output.OutputGraph;

/// <summary>Live-состояние активных узлов выходного графа: синхронизирует File/Rtmp/NDI/Virtual
/// Camera/Projection с рантаймом. Один контроллер на процесс (Window-scoped): события
/// рекордера/NDI/VCam разделяются всеми окнами, и per-window экземпляр затирал бы
/// сопоставление start-id → узел друг другу.</summary>
public sealed class OutputGraphLiveController : IDisposable {
  private readonly IRecordingService _recording;
  private readonly RecordSettingsViewModel _recordSettings;
  private readonly StreamingSettingsViewModel _streamingSettings;
  private readonly VirtualCameraViewModel _vcam;
  private readonly NdiOutputViewModel _ndi;
  private readonly ProjectionManager _projection;
  /// <summary>
  /// Volatile because RaiseStateChanged reads it from background threads and again inside posted UI
  /// callbacks, while Dispose sets it on another thread.
  /// </summary>
  private volatile bool _disposed;

  public OutputGraphLiveController(
      IRecordingService recording,
      RecordSettingsViewModel recordSettings,
      StreamingSettingsViewModel streamingSettings,
      VirtualCameraViewModel vcam,
      NdiOutputViewModel ndi,
      ProjectionManager projection) {
    // All six services are required: GetState, the toggles and Dispose dereference every one of
    // them without further null checks.
    ArgumentNullException.ThrowIfNull(recording);
    ArgumentNullException.ThrowIfNull(recordSettings);
    ArgumentNullException.ThrowIfNull(streamingSettings);
    ArgumentNullException.ThrowIfNull(vcam);
    ArgumentNullException.ThrowIfNull(ndi);
    ArgumentNullException.ThrowIfNull(projection);
    _recording = recording;
    _recordSettings = recordSettings;
    _streamingSettings = streamingSettings;
    _vcam = vcam;
    _ndi = ndi;
    _projection = projection;

    // These subscriptions keep this instance reachable from the services, so Dispose must run to
    // detach them.
    _recording.OutputSessionsChanged += OnOutputSessionsChanged;
    _vcam.PropertyChanged += OnVcamPropertyChanged;
    _ndi.PropertyChanged += OnNdiPropertyChanged;
    _projection.ProjectionStateChanged += OnProjectionStateChanged;
  }

  /// <summary>
  /// Projection changes carry no payload, so any change simply triggers a redraw of every node's
  /// indicator.
  /// </summary>
  private void OnProjectionStateChanged() => RaiseStateChanged();

  /// <summary>Сигнал изменения live-состояния (redraw active-индикаторов на канвасе).</summary>
  public event Action? StateChanged;

  /// <summary>
  /// Maps a file node to the positive output id the recorder returned; an entry is added only when
  /// the start yields an id above zero and is removed when the node stops that recording.
  /// </summary>
  private readonly Dictionary<OutputNodeId, int> _fileNodeRecordingIds = new();
  /// <summary>
  /// Holds nodes whose file recording is currently being stopped, so a second click during the stop
  /// is ignored.
  /// </summary>
  private readonly HashSet<OutputNodeId> _fileNodeTransitioning = new();
  /// <summary>
  /// Tracks in-flight file starts per node so that a click during a start can cancel it instead of
  /// starting twice.
  /// </summary>
  private readonly OutputStartCancellationRegistry<OutputNodeId> _fileNodeProvisionalStarts = new();
  /// <summary>
  /// Same role as the file map, but for streaming output ids returned by StartStreamingOutputAsync.
  /// </summary>
  private readonly Dictionary<OutputNodeId, int> _rtmpNodeStreamingIds = new();
  /// <summary>
  /// Unlike the file set, this guard covers both starting and stopping a stream, so any click while
  /// either is running is ignored.
  /// </summary>
  private readonly HashSet<OutputNodeId> _rtmpNodeTransitioning = new();
  /// <summary>
  /// Last start error per node; File, Rtmp and Projection nodes show Failed while an entry exists
  /// and no output is active.
  /// </summary>
  private readonly Dictionary<OutputNodeId, OutputNodeLiveDiagnostic> _nodeStartFailures = new();

  /// <summary>
  /// Non-sink nodes or sinks without a kind report None; unlisted sink kinds report Idle. File and
  /// Rtmp are Active only when a stored id exists and the recorder still reports it active, so an
  /// output that ended on its own falls back to Failed or Available without clearing the map.
  /// </summary>
  public OutputNodeLiveState GetState(OutputNode? node) {
    if (node is not { Kind: OutputNodeKind.Sink, SinkKind: { } kind })
      return OutputNodeLiveState.None;

    return kind switch {
      Domain.Output.OutputKind.File =>
        _fileNodeRecordingIds.TryGetValue(node.Id, out var recId) && _recording.IsRecordingOutputActive(recId)
            ? OutputNodeLiveState.Active
            : _nodeStartFailures.ContainsKey(node.Id) ? OutputNodeLiveState.Failed : OutputNodeLiveState.Available,
      Domain.Output.OutputKind.Rtmp =>
        _rtmpNodeStreamingIds.TryGetValue(node.Id, out var result) && _recording.IsStreamingOutputActive(result)
            ? OutputNodeLiveState.Active
            : _nodeStartFailures.ContainsKey(node.Id) ? OutputNodeLiveState.Failed : OutputNodeLiveState.Available,
      Domain.Output.OutputKind.Ndi =>
        _ndi.IsRunning ? OutputNodeLiveState.Active : OutputNodeLiveState.Available,
      Domain.Output.OutputKind.VirtualCamera =>
        _vcam.IsRunning ? OutputNodeLiveState.Active : OutputNodeLiveState.Available,
      Domain.Output.OutputKind.Projection =>
        _projection.IsProjectingOnMonitor(ResolveMonitorId(node)) ? OutputNodeLiveState.Active
            : _nodeStartFailures.ContainsKey(node.Id) ? OutputNodeLiveState.Failed : OutputNodeLiveState.Available,
      _ => OutputNodeLiveState.Idle
    };
  }

  /// <summary>Последняя ошибка старта узла (графовый путь), если есть: сообщение для статус-LED
  /// узла и для статус-бара. null — нет зафиксированной ошибки.</summary>
  public OutputNodeLiveDiagnostic? GetDiagnostic(OutputNode? node) {
    // Only the failure map is consulted, so a node that is Active can still return a diagnostic
    // left from before if nothing cleared it.
    return node is not null && _nodeStartFailures.TryGetValue(node.Id, out var failure)
        ? failure
        : null;
  }

  /// <summary>Toggle из панели действия: запускает/останавливает сервис от имени узла графа.</summary>
  public Task ToggleAsync(OutputGraph? graph, OutputNode? node) {
    // Non-sink nodes and sinks without a kind are ignored, matching the None case in GetState.
    if (node is not { Kind: OutputNodeKind.Sink, SinkKind: { } kind })
      return Task.CompletedTask;

    // Active is sampled once here; a Failed or Available node takes the start path. Example: a
    // file node with a recorded failure gets active = false, so the click retries the start.
    bool active = GetState(node) == OutputNodeLiveState.Active;
    return kind switch {
      Domain.Output.OutputKind.File => ToggleFile(graph, node, active),
      Domain.Output.OutputKind.Rtmp => ToggleRtmp(graph, node, active),
      Domain.Output.OutputKind.Ndi => ToggleNdi(node, active),
      Domain.Output.OutputKind.VirtualCamera => ToggleVcam(node, active),
      Domain.Output.OutputKind.Projection => ToggleProjection(graph, node),
      _ => Task.CompletedTask
    };
  }

  /// <summary>
  /// Start and stop use separate guards: starts go through the cancellation registry, stops through
  /// _fileNodeTransitioning.
  /// </summary>
  private async Task ToggleFile(OutputGraph? graph, OutputNode node, bool active) {
    if (!active) {
      var startOperation = _fileNodeProvisionalStarts.TryBegin(node.Id, out var started);
      // TryBegin fails when a start is already in flight for this node; the second click then
      // cancels that start, waits for it to finish, and stops any recording it managed to publish.
      if (!startOperation) {
        var cancellation = _fileNodeProvisionalStarts.RequestCancellationAndGetCompletion(node.Id);
        if (cancellation is not null) await cancellation;
        await StopPublishedFileRecordingAsync(node.Id);
        return;
      }
      try {
        // A new attempt clears the previous error first so the node leaves the Failed state while
        // starting.
        ClearNodeStartFailure(node.Id);
        try {
          await StartFileRecordingAsync(graph, node, started.Token);
        }
        catch (OperationCanceledException) when (started.Token.IsCancellationRequested) {
        }
        catch (Exception error) {
          SetNodeStartFailure(node, error);
        }
      } finally {
        // Complete runs in every case so the registry entry is released and later clicks can start
        // again.
        _fileNodeProvisionalStarts.Complete(node.Id, started);
      }
      return;
    }
    if (!_fileNodeTransitioning.Add(node.Id)) {
      DiagnosticsLogger.Warn("OutputGraphLive", $"Выход «{node.Name}»: переключение записи уже выполняется — повторный клик игнорирован");
      return;
    }
    try {
      if (active) await StopPublishedFileRecordingAsync(node.Id);
    } finally {
      _fileNodeTransitioning.Remove(node.Id);
    }
  }

  /// <summary>
  /// Removing the id before awaiting the stop means GetState immediately stops seeing this node as
  /// Active, and a repeated stop finds nothing to remove.
  /// </summary>
  private async Task StopPublishedFileRecordingAsync(OutputNodeId nodeId) {
    if (!_fileNodeRecordingIds.Remove(nodeId, out var id)) return;
    await _recording.StopRecordingOutputAsync(id);
  }

  private async Task StartFileRecordingAsync(OutputGraph? graph, OutputNode node, CancellationToken cancellationToken) {
    // Without a connected encoder node or a baseline configuration the start is recorded as failed
    // and the recorder is never called.
    var encoder = FindEncoderConfig(graph, node);
    if (encoder is null) {
      SetNodeStartFailure(node, new InvalidOperationException($"Выход «{node.Name}» (запись) не подключён к энкодеру."));
      return;
    }
    var baseline = _recordSettings.RecorderConfiguration;
    if (baseline is null) {
      SetNodeStartFailure(node, new InvalidOperationException($"Выход «{node.Name}»: нет базового RecorderConfiguration."));
      return;
    }

    // Order matters: encoder settings are applied over the baseline, then file settings over
    // those.
    RecorderSettings settings = baseline.ToRecorderSettings();
    ApplyEncoderConfig(settings, encoder);

    // Directory stays empty and the pattern stays the node name unless the file config supplies
    // non-blank values.
    string directory = string.Empty;
    string pattern = node.Name;
    if (node.Config is FileOutputConfig file) {
      ApplyFileConfig(settings, file);
      settings.AudioOutputSelection = CreateAudioOutputSelection(file.AudioBusId);
      if (!string.IsNullOrWhiteSpace(file.Directory)) directory = file.Directory!;
      if (!string.IsNullOrWhiteSpace(file.FileNamePattern)) pattern = file.FileNamePattern!;
    }

    int id = await _recording.StartRecordingOutputAsync(settings, directory, pattern, cancellationToken);
    // An id of zero or below is treated as a failed start, so no map entry is created.
    if (id > 0) _fileNodeRecordingIds[node.Id] = id;
    else
      SetNodeStartFailure(node, new InvalidOperationException($"Запись «{node.Name}» не стартовала: движок не опубликовал output id."));
  }

  /// <summary>
  /// Custom copies CRF and encoding preset directly; other presets go through MapQuality and
  /// ApplyQualityPreset. Zero values keep the baseline: with Fps 0 and BitrateKbps 0 the baseline
  /// frame rate and bitrate stay. Resolution changes only in Custom mode with both sides positive,
  /// so Width 1920 with Height 0 keeps the baseline size.
  /// </summary>
  internal static void ApplyEncoderConfig(RecorderSettings settings, EncoderNodeConfig enc) {
    if (enc.QualityPreset == OutputQualityPreset.Custom) {
      settings.QualityPreset = RecordingQualityPreset.Custom;
      settings.VideoQuality = enc.Crf;
      if (enc.Fps > 0) settings.FrameRate = enc.Fps;
      settings.EncodingPreset = enc.EncodingPreset;
    } else {
      settings.ApplyQualityPreset(MapQuality(enc.QualityPreset));
    }

    settings.Codec = MapCodec(enc.Codec);
    var hardware = MapHardware(enc.Hardware);
    // The encoder name depends on the codec, so the codec must be set before this lookup.
    settings.HardwareEncoder = HardwareEncoderChoiceMap.ToEncoderName(settings.Codec, hardware);
    settings.AutoHardwareAcceleration = hardware == HardwareEncoderChoice.Auto;
    if (enc.BitrateKbps > 0) settings.VideoBitrate = enc.BitrateKbps;
    if (enc.ResolutionMode == OutputResolutionMode.Custom && enc.Width > 0 && enc.Height > 0) {
      settings.OutputWidth = enc.Width;
      settings.OutputHeight = enc.Height;
    }
  }

  /// <summary>
  /// Every file option is copied as is, with no zero or null fallback to the baseline.
  /// </summary>
  internal static void ApplyFileConfig(RecorderSettings settings, FileOutputConfig file) {
    settings.ContainerFormat = MapContainer(file.Container);
    settings.AutoRemux = file.AutoRemux;
    settings.DeleteSourceAfterRemux = file.DeleteSourceAfterRemux;
    settings.UseFastStart = file.UseFastStart;
    settings.AudioBitrate = file.AudioBitrate;
    settings.SaveSeparateAudioTrack = file.SaveSeparateAudioTrack;
  }

  /// <summary>
  /// Custom and any unlisted value map to Custom; ApplyEncoderConfig handles Custom before calling
  /// this.
  /// </summary>
  internal static RecordingQualityPreset MapQuality(OutputQualityPreset p) => p switch {
    OutputQualityPreset.Low => RecordingQualityPreset.Low,
    OutputQualityPreset.Medium => RecordingQualityPreset.Medium,
    OutputQualityPreset.High => RecordingQualityPreset.High,
    OutputQualityPreset.Lossless => RecordingQualityPreset.Lossless,
    _ => RecordingQualityPreset.Custom
  };

  private async Task ToggleRtmp(OutputGraph? graph, OutputNode node, bool active) {
    if (!_rtmpNodeTransitioning.Add(node.Id)) {
      DiagnosticsLogger.Warn("OutputGraphLive", $"Выход «{node.Name}»: переключение трансляции уже выполняется — повторный клик игнорирован");
      return;
    }
    try {
      if (active) {
        if (_rtmpNodeStreamingIds.TryGetValue(node.Id, out var id)) {
          // The id is removed before the stop is awaited, mirroring the file path.
          _rtmpNodeStreamingIds.Remove(node.Id);
          await _recording.StopStreamingOutputAsync(id);
        }
      } else {
        ClearNodeStartFailure(node.Id);
        try {
          await StartStreamingOutputForNodeAsync(graph, node);
        }
        catch (Exception error) {
          // This also catches exceptions thrown while building settings, such as the QP conflict
          // or changed secret material, and records them on the node.
          SetNodeStartFailure(node, error);
        }
      }
    } finally {
      _rtmpNodeTransitioning.Remove(node.Id);
    }
  }

  private async Task StartStreamingOutputForNodeAsync(OutputGraph? graph, OutputNode node) {
    var encoder = FindEncoderConfig(graph, node);
    if (encoder is null) {
      SetNodeStartFailure(node, new InvalidOperationException($"Выход «{node.Name}» (трансляция) не подключён к энкодеру."));
      return;
    }

    // Changes are made on the Clone() result, not on the settings object held by the streaming
    // view model.
    var settings = _streamingSettings.Settings.Clone();
    if (node.Config is RtmpOutputConfig r) {
      settings.Protocol = MapStreamingProtocol(r.Protocol);
      settings.RtmpUrl = r.Url;
      settings.StreamKey = r.StreamKey;
      // The live graph controller must start the exact persisted reference. An
      // unresolvable DPAPI reference remains empty and this branch rejects startup.
      if (r.HasUnresolvedSecretReference) {
        settings.StreamingSecretId = r.StreamingSecretId;
        settings.MarkSecretReferenceUnavailable();
      } else if (!settings.TryApplyPersistedSecretId(
          r.StreamingSecretId, r.Url, r.StreamKey))
        throw new InvalidOperationException(
            "Streaming node material changed while constructing runtime settings.");
    }

    // Encoder settings are applied before the secret and URL checks, so a QP conflict is reported
    // ahead of them.
    ApplyStreamingEncoderConfig(settings, encoder);
    // A blank or missing bus id yields null; nodes without an Rtmp config keep the cloned
    // selection.
    if (node.Config is RtmpOutputConfig rtmp) settings.AudioOutputSelection = CreateAudioOutputSelection(rtmp.AudioBusId);

    settings.IsEnabled = true;

    if (settings.HasUnresolvedSecretReference) {
      SetNodeStartFailure(node, new InvalidOperationException($"Трансляция «{node.Name}»: секрет недоступен для текущего пользователя Windows; введите ключ или секретные параметры адреса заново."));
      return;
    }

    // Checked last so the URL check sees the final protocol, address and key.
    if (!settings.CanBuildTransportUrl()) {
      SetNodeStartFailure(node, new InvalidOperationException($"Трансляция «{node.Name}»: конфигурация адреса или ключа не поддерживается выбранным протоколом."));
      return;
    }

    int id = await _recording.StartStreamingOutputAsync(settings);
    if (id > 0) _rtmpNodeStreamingIds[node.Id] = id;
    else
      SetNodeStartFailure(node, new InvalidOperationException($"Трансляция «{node.Name}» не стартовала: движок не опубликовал output id."));
  }

  private void SetNodeStartFailure(OutputNode node, Exception failure) {
    ArgumentNullException.ThrowIfNull(node);
    ArgumentNullException.ThrowIfNull(failure);

    // The GPU capability diagnostic is attached only when the exception is a
    // GpuOutputCapabilityException; otherwise only the message is kept. A later failure overwrites
    // the earlier one.
    _nodeStartFailures[node.Id] = new OutputNodeLiveDiagnostic(
        failure.Message,
        (failure as GpuOutputCapabilityException)?.Diagnostic);
    DiagnosticsLogger.Error("OutputGraphLive", $"Выход «{node.Name}» не стартовал: {failure}");
    RaiseStateChanged();
  }

  private void ClearNodeStartFailure(OutputNodeId nodeId) {
    // Raises only when an entry existed, avoiding redraws for nodes that had no error.
    if (_nodeStartFailures.Remove(nodeId)) RaiseStateChanged();
  }

  /// <summary>Применяет настройки кодирования/качества из графового энкодера к настройкам
  /// потокового вещания. В отличие от записи у потока нет контейнера/протокола-с-ключом —
  /// только кодек, оборудование, размер, частота и битрейт.</summary>
  internal static void ApplyStreamingEncoderConfig(StreamingSettings settings, EncoderNodeConfig enc) {
    settings.Codec = MapCodec(enc.Codec);
    var hardware = MapHardware(enc.Hardware);
    // Auto maps to an empty encoder name, and an unknown hardware mapping also falls back to
    // empty.
    string expected = hardware == HardwareEncoderChoice.Auto
        ? string.Empty
        : HardwareEncoderChoiceMap.ToEncoderName(settings.Codec, hardware) ?? string.Empty;
    // With a native QP configured, the preferred encoder must already equal the one the graph
    // selects. Example: QP set and PreferredEncoder empty, node set to Auto, expected is empty, so
    // no exception.
    if (settings.CqpQuantizer is not null && settings.PreferredEncoder != expected)
      throw new NotSupportedException("The output graph cannot reinterpret native QP for a different encoder; clear QP or select the same encoder in streaming settings.");
    settings.PreferredEncoder = expected;
    if (enc.Fps > 0) settings.StreamingFrameRate = enc.Fps;
    if (enc.BitrateKbps > 0) settings.StreamingBitrate = enc.BitrateKbps;
    if (enc.ResolutionMode == OutputResolutionMode.Custom && enc.Width > 0 && enc.Height > 0) {
      settings.StreamingWidth = enc.Width;
      settings.StreamingHeight = enc.Height;
    }
  }

  /// <summary>
  /// Blank bus ids become null rather than a selection with an empty id.
  /// </summary>
  private static AudioOutputSelection? CreateAudioOutputSelection(string? busId) =>
      string.IsNullOrWhiteSpace(busId) ? null : new AudioOutputSelection(busId!);

  private async Task ToggleNdi(OutputNode node, bool active) {
    // Включение от имени узла: наследуем имя источника и аудиошину узла
    // (каждый NDI-узел владеет своим аудио).
    if (!active && node.Config is NdiOutputConfig cfg && !string.IsNullOrWhiteSpace(cfg.SourceName))
      _ndi.SourceName = cfg.SourceName;
    // On start the node's bus id is copied even when null or blank, replacing any bus set by
    // another node.
    if (!active && node.Config is NdiOutputConfig ndiCfg)
      _ndi.AudioBusId = ndiCfg.AudioBusId;
    // Whether the output starts or stops comes from the active value sampled in ToggleAsync.
    await _ndi.SetRunningAsync(!active).ConfigureAwait(false);
  }

  private Task ToggleVcam(OutputNode node, bool active) {
    // VirtualCameraViewModel.ToggleCommand — sync RelayCommand: пропуск не имеет
    // failure-signal, поэтому честно фиксируем его в DiagnosticsLogger.
    if (_vcam.ToggleCommand.CanExecute(null))
      _vcam.ToggleCommand.Execute(null);
    else
      DiagnosticsLogger.Warn("OutputGraphLive", $"Виртуальная камера «{node.Name}»: выход не готов — toggle пропущен");
    return Task.CompletedTask;
  }

  private async Task ToggleProjection(OutputGraph? graph, OutputNode node) {
    // Both starting and stopping go through ToggleProjectionOnMonitorAsync; a missing monitor key
    // is recorded as a failure before any call.
    ClearNodeStartFailure(node.Id);
    string? id = ResolveMonitorId(node);
    if (string.IsNullOrEmpty(id)) {
      SetNodeStartFailure(node, new InvalidOperationException($"Проекция «{node.Name}»: монитор не определён. Проверьте подключение дисплея и выбранный монитор."));
      return;
    }
    using var cancellation = new CancellationTokenSource();
    // Cancels the toggle if the node's monitor key changes, the node leaves the graph, or the
    // graph holds a different instance for the same id.
    void Abort() {
      if (ResolveMonitorId(node) != id || !graph!.TryGetNode(node.Id, out var current) || !ReferenceEquals(current, node))
        cancellation.Cancel();
    }
    node.Changed += Abort;
    graph!.GraphChanged += Abort;
    try {
      await _projection.ToggleProjectionOnMonitorAsync(id, cancellation.Token);
    }
    catch (OperationCanceledException) {
    }
    catch (Exception error) {
      SetNodeStartFailure(node, error);
    } finally {
      // Handlers are removed here, before the using declaration disposes the token source at
      // method exit, so Abort cannot reach a disposed source.
      node.Changed -= Abort;
      graph.GraphChanged -= Abort;
    }
  }

  /// <summary>Ключ монитора проекции из конфигурации узла; пустая строка, если ключ
  /// не задан.</summary>
  private static string ResolveMonitorId(OutputNode node) {
    // Returns an empty string rather than null, so GetState can pass the result straight to
    // IsProjectingOnMonitor.
    if (node.Config is ProjectionOutputConfig proj && !string.IsNullOrWhiteSpace(proj.MonitorKey))
      return proj.MonitorKey!;
    return string.Empty;
  }

  /// <summary>Первый входящий EncoderNode узла в графе (ребро source Encoder → sink).</summary>
  internal static EncoderNodeConfig? FindEncoderConfig(OutputGraph? graph, OutputNode output) {
    if (graph is null) return null;
    // Edges are checked in the order EdgesInto returns them; edges from missing nodes or
    // non-encoder nodes are skipped.
    foreach (var edge in graph.EdgesInto(output.Id)) {
      if (!graph.TryGetNode(edge.Source, out var src)) continue;
      if (src?.Config is EncoderNodeConfig enc) return enc;
    }
    return null;
  }

  /// <summary>
  /// Unlisted codecs fall back to H264.
  /// </summary>
  internal static VideoCodec MapCodec(OutputVideoCodec c) => c switch {
    OutputVideoCodec.H265 => VideoCodec.H265,
    OutputVideoCodec.Av1 => VideoCodec.Av1,
    _ => VideoCodec.H264
  };

  /// <summary>
  /// Any unlisted preference becomes Auto, which clears the explicit encoder choice in both
  /// settings paths.
  /// </summary>
  internal static HardwareEncoderChoice MapHardware(OutputHardwarePreference h) => h switch {
    OutputHardwarePreference.ForceNvenc => HardwareEncoderChoice.ForceNvenc,
    OutputHardwarePreference.ForceAmf => HardwareEncoderChoice.ForceAmf,
    OutputHardwarePreference.ForceViperIntel => HardwareEncoderChoice.ForceViperIntel,
    OutputHardwarePreference.ForceVaapiIntel => HardwareEncoderChoice.ForceVaapiIntel,
    OutputHardwarePreference.ForceSoftware => HardwareEncoderChoice.ForceSoftware,
    _ => HardwareEncoderChoice.Auto
  };

  /// <summary>
  /// Unknown protocols fall back to RTMP.
  /// </summary>
  internal static StreamingProtocol MapStreamingProtocol(OutputStreamingProtocol protocol) => protocol switch {
    OutputStreamingProtocol.Srt => StreamingProtocol.Srt,
    OutputStreamingProtocol.Rist => StreamingProtocol.Rist,
    OutputStreamingProtocol.WebRtcWhip => StreamingProtocol.WebRtcWhip,
    OutputStreamingProtocol.WebRtcLocal => StreamingProtocol.WebRtcLocal,
    _ => StreamingProtocol.Rtmp
  };

  /// <summary>
  /// Unknown containers fall back to MP4.
  /// </summary>
  internal static RecordingContainerFormat MapContainer(OutputContainerFormat c) => c switch {
    OutputContainerFormat.Mov => RecordingContainerFormat.Mov,
    OutputContainerFormat.WebM => RecordingContainerFormat.WebM,
    _ => RecordingContainerFormat.Mp4
  };

  private void OnOutputSessionsChanged() => RaiseStateChanged();

  /// <summary>
  /// Only IsRunning changes matter, because GetState reads nothing else from these view models.
  /// </summary>
  private void OnVcamPropertyChanged(object? sender, PropertyChangedEventArgs e) {
    if (e.PropertyName == nameof(VirtualCameraViewModel.IsRunning)) RaiseStateChanged();
  }

  private void OnNdiPropertyChanged(object? sender, PropertyChangedEventArgs e) {
    if (e.PropertyName == nameof(NdiOutputViewModel.IsRunning)) RaiseStateChanged();
  }

  // Гарантированный постинг на UI-поток: Invoke блокировал бы фоновый поток
  // до закрытия окна.
  private void RaiseStateChanged() {
    // The flag is checked before dispatching and again when the posted callback runs, because
    // Dispose can happen in between.
    if (_disposed) return;
    if (Dispatcher.UIThread.CheckAccess()) {
      if (!_disposed) StateChanged?.Invoke();
    } else {
      // Post only queues the callback, so the raising thread never waits for the UI thread.
      Dispatcher.UIThread.Post(
          () => { if (!_disposed) StateChanged?.Invoke(); },
          default);
    }
  }

  /// <summary>
  /// Idempotent; it only detaches handlers and leaves running outputs, id maps and failures as they
  /// are.
  /// </summary>
  public void Dispose() {
    if (_disposed) return;
    _disposed = true;
    _recording.OutputSessionsChanged -= OnOutputSessionsChanged;
    _vcam.PropertyChanged -= OnVcamPropertyChanged;
    _ndi.PropertyChanged -= OnNdiPropertyChanged;
    _projection.ProjectionStateChanged -= OnProjectionStateChanged;
  }
}
