/*
 * Connects to an OBS WebSocket server, keeps the connection alive, and drives a virtual-camera
 * input and recording inside OBS. ConnectAsync walks a ranked list of candidate URLs, and each
 * attempt waits up to 2 seconds for the library's Connected or Disconnected event. The permanent
 * event handlers keep the connection and recording state and raise this class's own events. Two
 * timers run beside them: a one-shot reconnect timer that backs off after each failed retry, and a
 * one-second progress timer that polls the recording status. Dispose sets the disposed flag and
 * unhooks the handlers before disconnecting, so no reconnect is attempted after disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using OBSWebsocketDotNet;
using OBSWebsocketDotNet.Communication;
using OBSWebsocketDotNet.Types;
using OBSWebsocketDotNet.Types.Events;
using Newtonsoft.Json.Linq;
using CallaVia.Studio.Recording;
using AppSettings = CallaVia.Studio.Services.AppSettings;
using RecordingStatus = CallaVia.Studio.Recording.RecordingStatus;

namespace CallaVia.Studio.Services;

/// <summary>
/// Сервис для интеграции с OBS Studio через WebSocket.
/// </summary>
public class OBSIntegrationService : IDisposable
{
    /// <summary>
    /// One client instance is used for the whole lifetime of the service, so every handler, connect
    /// attempt and request shares it.
    /// </summary>
    private readonly OBSWebsocket _obs;
    private readonly AppSettings _settings;
    /// <summary>
    /// Set only by OnConnected and OnDisconnected, never by ConnectAsync itself, so it always
    /// reflects the last event the library raised.
    /// </summary>
    private bool _isConnected;
    private bool _isDisposed;
    /// <summary>
    /// Guards ConnectAsync against overlapping runs, such as a reconnect timer firing while a
    /// manual connect is still cycling through URLs.
    /// </summary>
    private bool _isConnecting;
    private System.Timers.Timer? _progressTimer;
    private System.Timers.Timer? _reconnectTimer;
    /// <summary>
    /// Tried first by GetUrlsToTry, so a reconnect goes straight back to the address that worked
    /// last time.
    /// </summary>
    private string? _lastSuccessfulUrl;
    /// <summary>
    /// Indexes ReconnectIntervals through GetReconnectInterval. It is reset to 0 on any successful
    /// connection.
    /// </summary>
    private int _reconnectAttempts;
    /// <summary>
    /// Set by Disconnect before the socket closes, so OnDisconnected can tell a requested
    /// disconnect from a dropped one and skip auto-reconnect. ConnectAsync clears it again.
    /// </summary>
    private bool _userDisconnected;
    
    // Интервалы переподключения: 5, 10, 30, 60 секунд
    private static readonly int[] ReconnectIntervals = { 5000, 10000, 30000, 60000 };
    
    // Имя источника CallaVia в OBS
    private const string CallaViaSourceName = "CallaVia Virtual Camera";
    
    // Имя виртуальной камеры CallaVia
    private const string CallaViaCameraDeviceName = "CallaVia Virtual Camera 1";
    
    // Тип источника для виртуальной камеры (dshow_input)
    private const string DShowInputKind = "dshow_input";

    /// <summary>
    /// Событие изменения состояния подключения.
    /// </summary>
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>
    /// Событие изменения статуса записи.
    /// </summary>
    public event Action<RecordingStatus>? RecordingStatusChanged;

    /// <summary>
    /// Событие обновления прогресса записи.
    /// </summary>
    public event Action<RecordingProgress>? RecordingProgressUpdated;

    /// <summary>
    /// Событие завершения записи.
    /// </summary>
    public event Action<string>? RecordingCompleted;

    /// <summary>
    /// Событие ошибки.
    /// </summary>
    public event Action<Exception>? Error;

    /// <summary>
    /// Событие обновления уровня аудио.
    /// </summary>
    public event Action<double>? AudioLevelUpdated;

    /// <summary>
    /// Both flags must agree: the internal flag follows this class's handlers, and the library's
    /// own flag catches a socket that has dropped before the Disconnected event has been handled.
    /// </summary>
    public bool IsConnected => _isConnected && _obs.IsConnected;
    public bool IsRecording { get; private set; }

    /// <summary>
    /// The permanent handlers are subscribed here, before any temporary handler that
    /// TryConnectToUrlAsync adds. Multicast delegates run in subscription order, so OnConnected has
    /// already set the state by the time a temporary handler completes its result.
    /// </summary>
    public OBSIntegrationService(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _obs = new OBSWebsocket();

        // Подключаем события OBS
        _obs.Connected += OnConnected;
        _obs.Disconnected += OnDisconnected;
        _obs.RecordStateChanged += OnRecordStateChanged;
        _obs.InputVolumeMeters += OnInputVolumeMeters;
    }

    /// <summary>
    /// Подключается к OBS WebSocket серверу.
    /// Пробует подключиться к нескольким URL для надежности.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // Returning true for an existing connection makes repeated calls harmless. A call made
        // while another is in flight returns false, which OnReconnectTimerElapsed counts as a
        // failed attempt.
        if (_isConnected)
            return true;
            
        // Предотвращаем параллельные попытки подключения
        if (_isConnecting)
            return false;

        _isConnecting = true;
        _userDisconnected = false;

        try
        {
            string password = _settings.OBSWebSocketPassword;
            
            // Получаем список URL для попытки подключения
            var urlsToTry = GetUrlsToTry();
            
            // URLs are tried strictly in order, one at a time, so the worst case costs roughly 2
            // seconds per candidate.
            foreach (var url in urlsToTry)
            {
                // Checked before each attempt, so Dispose stops the loop at the next URL instead
                // of running through the whole list.
                if (_isDisposed)
                    return false;
                    
                if (await TryConnectToUrlAsync(url, password))
                {
                    _lastSuccessfulUrl = url;
                    _reconnectAttempts = 0;
                    
                    // Сохраняем успешный URL в настройках
                    if (_settings.OBSWebSocketUrl != url)
                    {
                        // Only a changed URL is written back and saved, so a reconnect to the same
                        // address does not save the settings again.
                        _settings.OBSWebSocketUrl = url;
                        _settings.Save();
                    }
                    
                    return true;
                }
            }
            
            return false;
        }
        finally
        {
            _isConnecting = false;
        }
    }

    /// <summary>
    /// Пробует подключиться к конкретному URL с таймаутом.
    /// </summary>
    private async Task<bool> TryConnectToUrlAsync(string url, string password)
    {
        try
        {
            // Turns the library's event-based outcome into an awaitable result: Connected resolves
            // true, Disconnected resolves false. TrySetResult keeps a late second event from
            // throwing.
            var tcs = new TaskCompletionSource<bool>();
            
            // Временные обработчики для проверки подключения
            void OnTempConnected(object? sender, EventArgs e)
            {
                _obs.Connected -= OnTempConnected;
                tcs.TrySetResult(true);
            }
            
            // A rejected or failed attempt also reaches the permanent OnDisconnected handler. That
            // handler raises ConnectionStateChanged(false) and, with auto-connect on, arms the
            // reconnect timer.
            void OnTempDisconnected(object? sender, ObsDisconnectionInfo e)
            {
                _obs.Disconnected -= OnTempDisconnected;
                tcs.TrySetResult(false);
            }
            
            _obs.Connected += OnTempConnected;
            _obs.Disconnected += OnTempDisconnected;
            
            // Запускаем подключение
            await Task.Run(() => _obs.ConnectAsync(url, password));
            
            // Ждем результат с таймаутом 2 секунды
            var timeoutTask = Task.Delay(2000);
            // A 2000 ms timeout bounds each URL, so an address that never answers does not stall
            // the candidate list.
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask);
            
            // On timeout both temporary handlers are removed here, because otherwise they would
            // stay attached and fire on a later, unrelated connect or disconnect.
            if (completedTask == timeoutTask)
            {
                // Таймаут - отписываемся от временных обработчиков
                _obs.Connected -= OnTempConnected;
                _obs.Disconnected -= OnTempDisconnected;
                return false;
            }
            
            return await tcs.Task;
        }
        catch (Exception)
        {
            // Any exception from the connect call counts as a failed URL, so ConnectAsync simply
            // moves on to the next candidate.
            return false;
        }
    }

    /// <summary>
    /// Возвращает список URL для попытки подключения.
    /// Пробует как localhost, так и IP-адреса для надежности.
    /// </summary>
    private List<string> GetUrlsToTry()
    {
        // Duplicates are filtered at every step, so each URL is tried at most once per
        // ConnectAsync call.
        var urls = new List<string>();
        
        // Извлекаем порт из настроек
        int port = ExtractPort(_settings.OBSWebSocketUrl);
        
        // Приоритет 1: последний успешный URL
        if (!string.IsNullOrEmpty(_lastSuccessfulUrl))
        {
            urls.Add(_lastSuccessfulUrl);
        }
        
        // Приоритет 2: URL из настроек
        if (!string.IsNullOrEmpty(_settings.OBSWebSocketUrl) && !urls.Contains(_settings.OBSWebSocketUrl))
        {
            urls.Add(_settings.OBSWebSocketUrl);
        }
        
        // Приоритет 3: стандартные localhost варианты
        var defaultUrls = new[]
        {
            $"ws://127.0.0.1:{port}",
            $"ws://localhost:{port}",
            $"ws://[::1]:{port}"
        };
        
        foreach (var url in defaultUrls)
        {
            if (!urls.Contains(url))
            {
                urls.Add(url);
            }
        }
        
        // Приоритет 4: локальные IP-адреса (для сетевых подключений)
        try
        {
            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                if (networkInterface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                    
                foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                        
                    var url = $"ws://{address.Address}:{port}";
                    if (!urls.Contains(url))
                    {
                        urls.Add(url);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки при определении IP
        }
        
        return urls;
    }

    /// <summary>
    /// Извлекает порт из URL WebSocket.
    /// </summary>
    private static int ExtractPort(string? url)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return uri.Port > 0 ? uri.Port : 4455;
            }
        }
        catch { }
        return 4455;
    }

    /// <summary>
    /// Отключается от OBS WebSocket сервера.
    /// </summary>
    public void Disconnect()
    {
        // Does nothing when not connected. Otherwise the flag is set before the socket is closed,
        // so the resulting Disconnected event does not schedule a reconnect.
        if (!_isConnected)
            return;

        try
        {
            _userDisconnected = true;
            StopReconnectTimer();
            _obs.Disconnect();
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex);
        }
    }

    /// <summary>
    /// Создает или обновляет источник CallaVia в OBS.
    /// Автоматически подключает виртуальную камеру к источнику
    /// и растягивает его на экранное пространство OBS.
    /// </summary>
    public async Task<bool> SetupCallaViaSourceAsync()
    {
        // Returns false rather than throwing when there is no connection, and any failure inside
        // the setup is also reported only as false.
        if (!IsConnected)
            return false;

        try
        {
            return await Task.Run(() =>
            {
                // Work runs on Task.Run because the library calls here are blocking and
                // SetupCallaViaSourceAsync also sleeps.
                var inputList = _obs.GetInputList(null);
                if (inputList == null)
                    return false;

                // An existing input is matched by exact name across all inputs, whatever scene it
                // sits in. A match is reconfigured, and otherwise a new input is created.
                var existingSource = inputList.FirstOrDefault(i => i.InputName == CallaViaSourceName);

                if (existingSource != null)
                {
                    // Источник уже существует - обновляем настройки устройства
                    return UpdateCallaViaSourceSettings();
                }
                else
                {
                    // Создаем новый источник с виртуальной камерой
                    return CreateCallaViaSource();
                }
            });
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Создает новый источник CallaVia с привязкой к виртуальной камере.
    /// </summary>
    private bool CreateCallaViaSource()
    {
        try
        {
            // The new input is added to the current program scene, so without one the method stops
            // and returns false.
            var currentScine = _obs.GetCurrentProgramScene();
            if (string.IsNullOrEmpty(currentScine))
                return false;

            // Создаем источник типа dshow_input (виртуальная камера) с базовыми настройками
            var inputSettings = new JObject
            {
                ["res_type"] = 0,
                ["deactivate_when_not_showing"] = false,
                ["buffering"] = 0
            };

            // The input is created without a device id first, because the device list is read from
            // the properties of an existing input. The final argument adds the scene item as
            // enabled.
            _obs.CreateInput(currentScine, CallaViaSourceName, DShowInputKind, inputSettings, true);

            // Небольшая задержка чтобы OBS успел создать источник
            System.Threading.Thread.Sleep(500);

            // Теперь пытаемся найти ID нашего устройства через GetInputPropertiesListPropertyItems
            string? deviceId = FindCallaViaDeviceIdFromSource(CallaViaSourceName);
            // If no matching device is found, the input stays as created and the method still
            // returns true after fitting it to the canvas.
            if (!string.IsNullOrEmpty(deviceId))
            {
                // Устанавливаем правильное устройство
                var correctSettings = new JObject
                {
                    ["video_device_id"] = deviceId,
                    ["res_type"] = 0,
                    ["deactivate_when_not_showing"] = false,
                    ["buffering"] = 0
                };
                // Overlay is false here, so the input's settings are replaced rather than merged,
                // which is why the base settings are repeated next to the device id.
                _obs.SetInputSettings(CallaViaSourceName, correctSettings, false);
                System.Threading.Thread.Sleep(200);
            }

            // Растягиваем источник на всё экранное пространство
            FitSourceToCanvas(currentScine, CallaViaSourceName);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Находит device ID виртуальной камеры CallaVia.
    /// </summary>
    private string? FindCallaViaDeviceIdFromSource(string sourceName)
    {
        try
        {
            var properties = new JObject
            {
                ["inputName"] = sourceName,
                ["propertyName"] = "video_device_id"
            };
            
            // A raw request is sent and the response JSON is read directly for the propertyItems
            // array. A null response, an empty array or any exception yields null.
            var response = _obs.SendRequest("GetInputPropertiesListPropertyItems", properties);
            if (response == null) return null;

            var propertyItems = response["propertyItems"] as JArray;
            if (propertyItems == null || propertyItems.Count == 0) return null;

            foreach (var item in propertyItems)
            {
                var itemName = item["itemName"]?.ToString();
                var itemValue = item["itemValue"]?.ToString();
                
                // The first item whose display name contains the camera name, ignoring case, wins,
                // and its value is returned as the device id.
                if (itemName != null && itemName.Contains(CallaViaCameraDeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return itemValue;
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Обновляет настройки существующего источника CallaVia.
    /// </summary>
    private bool UpdateCallaViaSourceSettings()
    {
        try
        {
            // Same device lookup and replace-style write as in CreateCallaViaSource. Without a
            // found device, only the canvas fit runs.
            string? deviceId = FindCallaViaDeviceIdFromSource(CallaViaSourceName);
            
            if (!string.IsNullOrEmpty(deviceId))
            {
                var cameraSettings = new JObject
                {
                    ["video_device_id"] = deviceId,
                    ["res_type"] = 0,
                    ["deactivate_when_not_showing"] = false,
                    ["buffering"] = 0
                };
                _obs.SetInputSettings(CallaViaSourceName, cameraSettings, false);
                System.Threading.Thread.Sleep(200);
            }
            
            // Подгоняем источник под размер канваса
            var sceneName = _obs.GetCurrentProgramScene();
            if (!string.IsNullOrEmpty(sceneName))
            {
                FitSourceToCanvas(sceneName, CallaViaSourceName);
            }
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Растягивает источник на всё экранное пространство.
    /// </summary>
    private void FitSourceToCanvas(string sceneName, string sourceName)
    {
        try
        {
            // Uses the base (canvas) resolution, not the output resolution. With a 1920x1080 base,
            // the item is placed at 0,0 and stretched into 1920x1080 bounds, whatever the camera's
            // own size.
            var videoSettings = _obs.GetVideoSettings();
            int canvasWidth = videoSettings.BaseWidth;
            int canvasHeight = videoSettings.BaseHeight;

            var sceneItems = _obs.GetSceneItemList(sceneName);
            if (sceneItems == null) return;

            var item = sceneItems.FirstOrDefault(s => s.SourceName == sourceName);
            
            // The transform is sent only for a found item with a positive id. Any failure along
            // the way is swallowed, so the caller's result does not depend on the fit.
            if (item.ItemId > 0)
            {
                var transform = new JObject
                {
                    ["positionX"] = 0,
                    ["positionY"] = 0,
                    ["boundsType"] = "OBS_BOUNDS_STRETCH",
                    ["boundsWidth"] = canvasWidth,
                    ["boundsHeight"] = canvasHeight,
                    ["boundsAlignment"] = 0
                };
                
                _obs.SetSceneItemTransform(sceneName, item.ItemId, transform);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Обновляет источник CallaVia в OBS (переподключает виртуальную камеру).
    /// </summary>
    public async Task RefreshCallaViaSourceAsync()
    {
        if (!IsConnected)
            return;

        try
        {
            await Task.Run(() =>
            {
                // Деактивируем и снова активируем источник для форсирования переподключения
                var hideSettings = new JObject
                {
                    ["active"] = false
                };
                // Overlay is true for both writes, so only these keys are merged into the input's
                // existing settings. The 100 ms pause separates the inactive write from the active
                // one.
                _obs.SetInputSettings(CallaViaSourceName, hideSettings, true);
                
                System.Threading.Thread.Sleep(100);
                
                var showSettings = new JObject
                {
                    ["active"] = true
                };
                
                // Находим актуальный deviceId
                string? deviceId = FindCallaViaDeviceIdFromSource(CallaViaSourceName);
                // The device id is looked up again before reactivating, so a camera whose id has
                // changed is picked up. If none is found, only active is written back.
                if (!string.IsNullOrEmpty(deviceId))
                {
                    showSettings["video_device_id"] = deviceId;
                }
                
                // All errors in the refresh are swallowed, so StartRecordingAsync goes on to start
                // recording even if the refresh failed.
                _obs.SetInputSettings(CallaViaSourceName, showSettings, true);
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Запускает запись в OBS.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        if (!IsConnected)
            throw new InvalidOperationException("Не подключен к OBS");

        try
        {
            // Сначала обновляем источник CallaVia чтобы убедиться что он подключен
            await RefreshCallaViaSourceAsync();
            
            // IsRecording is not set here. It changes only when OBS reports the new state through
            // OnRecordStateChanged.
            await Task.Run(() => _obs.StartRecord());
        }
        catch (Exception ex)
        {
            // Failures go to subscribers through Error and are also rethrown to the awaiting
            // caller.
            Error?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// Останавливает запись в OBS.
    /// </summary>
    public async Task StopRecordingAsync()
    {
        if (!IsConnected)
            throw new InvalidOperationException("Не подключен к OBS");

        try
        {
            await Task.Run(() => _obs.StopRecord());
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex);
            throw;
        }
    }

    /// <summary>
    /// Переключает состояние записи.
    /// </summary>
    public async Task ToggleRecordingAsync()
    {
        // Depends on IsRecording, which a pause leaves true, so toggling while paused stops the
        // recording rather than resuming it.
        if (IsRecording)
            await StopRecordingAsync();
        else
            await StartRecordingAsync();
    }

    /// <summary>
    /// Runs on every successful connection, including reconnects. It clears the backoff, stops any
    /// pending retry, and then reads OBS's record status so a recording already in progress is
    /// shown and polled.
    /// </summary>
    private void OnConnected(object? sender, EventArgs e)
    {
        _isConnected = true;
        _reconnectAttempts = 0;
        StopReconnectTimer();
        ConnectionStateChanged?.Invoke(true);

        // Запрашиваем текущий статус записи
        try
        {
            var recordStatus = _obs.GetRecordStatus();
            IsRecording = recordStatus.IsRecording;
            
            if (IsRecording)
            {
                RecordingStatusChanged?.Invoke(RecordingStatus.Recording);
                StartProgressTimer();
            }
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex);
        }
    }

    /// <summary>
    /// The progress timer stops on any disconnect. A reconnect is scheduled only with auto-connect
    /// on, the service not disposed, and no explicit Disconnect call.
    /// </summary>
    private void OnDisconnected(object? sender, ObsDisconnectionInfo e)
    {
        _isConnected = false;
        StopProgressTimer();
        ConnectionStateChanged?.Invoke(false);
        
        // Автоматическое переподключение
        if (_settings.OBSAutoConnect && !_isDisposed && !_userDisconnected)
        {
            StartReconnectTimer();
        }
    }

    /// <summary>
    /// Maps OBS output states onto RecordingStatus. Only STARTED or RESUMED sets IsRecording, and
    /// only STOPPED clears it. Pause stops the polling timer but leaves IsRecording true.
    /// </summary>
    private void OnRecordStateChanged(object? sender, RecordStateChangedEventArgs e)
    {
        switch (e.OutputState.State)
        {
            case OutputState.OBS_WEBSOCKET_OUTPUT_STARTED:
            case OutputState.OBS_WEBSOCKET_OUTPUT_RESUMED:
                IsRecording = true;
                RecordingStatusChanged?.Invoke(RecordingStatus.Recording);
                StartProgressTimer();
                break;

            case OutputState.OBS_WEBSOCKET_OUTPUT_PAUSED:
                RecordingStatusChanged?.Invoke(RecordingStatus.Paused);
                StopProgressTimer();
                break;

            case OutputState.OBS_WEBSOCKET_OUTPUT_STOPPED:
                IsRecording = false;
                RecordingStatusChanged?.Invoke(RecordingStatus.Completed);
                StopProgressTimer();
                
                if (!string.IsNullOrEmpty(e.OutputState.OutputPath))
                {
                    // The completion event is raised only when OBS reports a non-empty output
                    // path. The status still moves to Completed either way.
                    RecordingCompleted?.Invoke(e.OutputState.OutputPath);
                }
                break;

            case OutputState.OBS_WEBSOCKET_OUTPUT_STARTING:
                RecordingStatusChanged?.Invoke(RecordingStatus.Initializing);
                break;

            case OutputState.OBS_WEBSOCKET_OUTPUT_STOPPING:
                RecordingStatusChanged?.Invoke(RecordingStatus.Stopping);
                break;
        }

        // Обновляем прогресс записи
        if (IsRecording)
        {
            try
            {
                var status = _obs.GetRecordStatus();
                var progress = new RecordingProgress
                {
                    Duration = TimeSpan.FromMilliseconds(status.RecordingDuration),
                    FileSizeKB = (int)(status.RecordingBytes / 1024)
                };
                RecordingProgressUpdated?.Invoke(progress);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }
    }

    private void OnInputVolumeMeters(object? sender, InputVolumeMetersEventArgs e)
    {
        try
        {
            // Вычисляем максимальный пиковый уровень среди всех входов
            double maxLevel = 0;
            // Takes the single highest value across every input and channel. Nested arrays are
            // reduced to their maximum first, so inputs [[0.1,0.3,0.2],[0.05,0.4,0.1]] give 0.4.
            // No inputs still raises the event with 0.
            if (e.inputs != null && e.inputs.Count > 0)
            {
                foreach (var input in e.inputs)
                {
                    var levels = input["inputLevelsMul"];
                    if (levels != null && levels.Type == JTokenType.Array)
                    {
                        foreach (var level in levels)
                        {
                            if (level != null)
                            {
                                var val = level.Type == JTokenType.Array
                                    ? level.Values<double>().DefaultIfEmpty(0).Max()
                                    : level.ToObject<double>();
                                if (val > maxLevel) maxLevel = val;
                            }
                        }
                    }
                }
            }
            
            AudioLevelUpdated?.Invoke(maxLevel);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The index is clamped to the last slot: attempts 0, 1 and 2 wait 5, 10 and 30 seconds, and
    /// every later attempt waits 60 seconds.
    /// </summary>
    private int GetReconnectInterval()
    {
        int index = Math.Min(_reconnectAttempts, ReconnectIntervals.Length - 1);
        return ReconnectIntervals[index];
    }

    private void StartReconnectTimer()
    {
        // Stopping first keeps at most one reconnect timer alive. It is one-shot, so each retry is
        // scheduled again explicitly after a failure.
        StopReconnectTimer();
        int interval = GetReconnectInterval();
        _reconnectTimer = new System.Timers.Timer(interval);
        _reconnectTimer.Elapsed += OnReconnectTimerElapsed;
        _reconnectTimer.AutoReset = false;
        _reconnectTimer.Start();
    }

    private void StopReconnectTimer()
    {
        if (_reconnectTimer != null)
        {
            _reconnectTimer.Stop();
            _reconnectTimer.Elapsed -= OnReconnectTimerElapsed;
            _reconnectTimer.Dispose();
            _reconnectTimer = null;
        }
    }

    /// <summary>
    /// async void because it is a timer event handler. It runs on a timer thread, and an exception
    /// escaping ConnectAsync here would not reach any caller.
    /// </summary>
    private async void OnReconnectTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Exits if a connection has already been made by other means, which ends the retry chain
        // without rescheduling.
        if (_isDisposed || _isConnected)
            return;

        bool connected = await ConnectAsync();
        if (!connected && _settings.OBSAutoConnect && !_isDisposed)
        {
            // The attempt counter grows only on failure, moving the next wait one step along
            // ReconnectIntervals.
            _reconnectAttempts++;
            StartReconnectTimer();
        }
    }

    private void StartProgressTimer()
    {
        // Restarting rather than adding keeps a single timer, even when STARTED, RESUMED and
        // OnConnected each call this in turn.
        StopProgressTimer();
        _progressTimer = new System.Timers.Timer(1000);
        _progressTimer.Elapsed += OnProgressTimerElapsed;
        _progressTimer.AutoReset = true;
        _progressTimer.Start();
    }

    private void StopProgressTimer()
    {
        if (_progressTimer != null)
        {
            _progressTimer.Stop();
            _progressTimer.Elapsed -= OnProgressTimerElapsed;
            _progressTimer.Dispose();
            _progressTimer = null;
        }
    }

    private void OnProgressTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // The timer stops itself once recording ends or the connection drops, so a missed stop
        // event does not leave it polling forever.
        if (!IsRecording || !_isConnected)
        {
            StopProgressTimer();
            return;
        }

        try
        {
            // Each tick polls OBS for duration and bytes. Failures are reported through Error, and
            // the timer keeps running.
            var status = _obs.GetRecordStatus();
            var progress = new RecordingProgress
            {
                Duration = TimeSpan.FromMilliseconds(status.RecordingDuration),
                FileSizeKB = (int)(status.RecordingBytes / 1024)
            };
            RecordingProgressUpdated?.Invoke(progress);
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Set first so that a running ConnectAsync loop and any reconnect callback see it and
        // stop.
        _isDisposed = true;
        
        StopProgressTimer();
        StopReconnectTimer();

        // Handlers are removed before the disconnect below, so disposal raises no
        // ConnectionStateChanged(false) and schedules no reconnect.
        _obs.Connected -= OnConnected;
        _obs.Disconnected -= OnDisconnected;
        _obs.RecordStateChanged -= OnRecordStateChanged;
        _obs.InputVolumeMeters -= OnInputVolumeMeters;

        if (_isConnected)
        {
            _obs.Disconnect();
        }
    }
}
