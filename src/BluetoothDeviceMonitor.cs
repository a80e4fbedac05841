/*
 * Tracks which Bluetooth devices are connected and raises connect, disconnect and info-update
 * events for them. A WMI device-change watcher and a periodic timer both trigger a refresh. Each
 * refresh enumerates association endpoints through WinRT, falls back to InTheHand discovery when
 * WinRT yields nothing, and compares the result against a shared device cache to decide which
 * events to raise. Refreshes never overlap: a lock-guarded flag makes a late caller leave a
 * pending request, and the running refresh loops to serve it. Battery levels are read in
 * background tasks, first from an OS device property and then from the GATT Battery Service, with
 * one fetch per device at a time. StartMonitoring must run before events flow, and StopMonitoring
 * and Dispose tear down the timer, the watcher and the cancellation tokens.
 */
using System.Diagnostics;
using System.Management;
using InTheHand.Net.Sockets;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace BluetoothConnect;

/// <summary>
/// Bluetoothデバイスの接続状態を監視するクラス
/// </summary>
public class BluetoothDeviceMonitor : IDisposable
{
    /// <summary>
    /// Holds the last known state of every device, keyed by a "BT::" id. Refreshes and background
    /// battery tasks both read and write it, so it is the baseline that decides whether a device
    /// changed state.
    /// </summary>
    private readonly BluetoothDeviceCache _deviceCache;
    private ManagementEventWatcher? _deviceChangeWatcher;
    /// <summary>
    /// Guards StartMonitoring and StopMonitoring against repeat calls. The refresh loop also checks
    /// it before serving a queued request, so a stopped monitor does not keep re-enumerating.
    /// </summary>
    private bool _isMonitoring;
    /// <summary>
    /// While true, connect and disconnect events are not raised, but the cache is still updated. It
    /// is true from construction and again at each StartMonitoring, and a delayed task clears it 3
    /// seconds later.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Cancels the 3-second delay task, so an older task cannot clear _isInitializing after a
    /// restart has set it again.
    /// </summary>
    private CancellationTokenSource? _initializationCancellation;
    /// <summary>
    /// Created in the constructor. EnsureBluetoothClient recreates it when it is null.
    /// </summary>
    private BluetoothClient? _bluetoothClient;
    private System.Threading.Timer? _devicePollTimer;
    /// <summary>
    /// Lower bound enforced by SetDevicePollInterval. For example, 400 ms throws and 500 ms is
    /// accepted.
    /// </summary>
    private static readonly TimeSpan _minDevicePollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// 接続済みデバイス列挙（WinRT）で取得するプロパティ
    /// </summary>
    private static readonly string[] _deviceInformationProperties = new[]
    {
        "System.Devices.Aep.DeviceAddress",
        "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired"
    };

    /// <summary>
    /// Property names tried in order by TryUpdateBatteryFromWinRtPropertiesAsync.
    /// </summary>
    private static readonly string[] _batteryPropertyCandidates = new[]
    {
        "System.Devices.Aep.BatteryLevel"
    };
    /// <summary>
    /// Property names whose query threw an error other than a timeout. The set is static, so it is
    /// shared by all monitor instances and locked on itself. Nothing here removes entries, so a
    /// name that failed once is skipped for the rest of the process.
    /// </summary>
    private static readonly HashSet<string> _invalidBatteryProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // ポーリング間隔と列挙処理のタイムアウト時間
    private TimeSpan _devicePollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limit for each selector query. EnumerateDevicesWithWinRT runs four queries one after
    /// another, so a single refresh can spend up to about 12 seconds on enumeration.
    /// </summary>
    private readonly TimeSpan _deviceEnumerationTimeout = TimeSpan.FromSeconds(3);
    // Bluetooth LE読み取り処理のタイムアウト時間
    private readonly TimeSpan _batteryQueryTimeout = TimeSpan.FromSeconds(2);
    // 連続呼び出しの抑止
    private readonly object _refreshLock = new();
    /// <summary>
    /// True while a refresh runs on some thread. It is read and written only under _refreshLock.
    /// </summary>
    private bool _refreshInProgress;
    /// <summary>
    /// Set when a refresh was requested while another was running. Any number of such requests
    /// collapse into one rerun.
    /// </summary>
    private bool _refreshRequested;
    /// <summary>
    /// Sticky OR of the emitInitialEvents values from queued requests. It is reset when the pending
    /// request is taken.
    /// </summary>
    private bool _pendingEmitInitialEvents;

    // デバイスキャッシュの保持期間と間引き間隔(JST)
    private readonly TimeSpan _cacheRetention = TimeSpan.FromDays(30);
    /// <summary>
    /// CleanupCacheIfNeeded prunes the cache at most once per this interval.
    /// </summary>
    private readonly TimeSpan _cacheCleanupInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// MinValue means no cleanup has run yet, so the first finished refresh always prunes.
    /// </summary>
    private DateTime _lastCacheCleanupJst = DateTime.MinValue;

    // バッテリー取得のキャンセルと重複防止
    private CancellationTokenSource? _batteryFetchCancellation;
    /// <summary>
    /// Guards _batteryFetchInProgress, which background tasks change from the thread pool.
    /// </summary>
    private readonly object _batteryFetchLock = new();
    /// <summary>
    /// DeviceIds with a battery fetch under way. A second request for the same id is dropped while
    /// one is listed, not queued.
    /// </summary>
    private readonly HashSet<string> _batteryFetchInProgress = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set at the end of Dispose. The refresh loop and battery tasks check it before doing more
    /// work.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Changes how often the timer polls. If the timer already exists, its due time and period are
    /// both reset, so the next tick comes one full new interval from now. If monitoring has not
    /// started, the value is used by the next StartMonitoring.
    /// </summary>
    public void SetDevicePollInterval(TimeSpan interval)
    {
        if (interval < _minDevicePollInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(interval),
                $"interval must be >= {_minDevicePollInterval.TotalMilliseconds}ms");
        }

        _devicePollInterval = interval;

        if (_devicePollTimer is null)
        {
            return;
        }

        // The timer can be disposed by StopMonitoring or Dispose on another thread between the
        // null check and Change.
        try
        {
            _devicePollTimer.Change(_devicePollInterval, _devicePollInterval);
        }
        catch (ObjectDisposedException)
        {
            // タイマーが破棄済みの場合は更新をスキップ
        }
    }

    /// <summary>
    /// Debug.WriteLine is compiled only when DEBUG is defined, so these traces are absent from
    /// release builds. The timestamp is local time.
    /// </summary>
    private void LogDebug(string message)
    {
        Debug.WriteLine($"[BluetoothDeviceMonitor] {DateTime.Now:HH:mm:ss.fff} {message}");
    }

    /// <summary>
    /// Raised for exceptions during start, stop and device-change handling. It can fire on the WMI
    /// event thread, so handlers must not assume the UI thread.
    /// </summary>
    public event EventHandler<MonitorLogEventArgs>? LogRequested;

    private void RaiseLogRequested(string message)
    {
        LogRequested?.Invoke(this, new MonitorLogEventArgs(message, null));
    }

    private void RaiseLogRequested(string message, Exception exception)
    {
        LogRequested?.Invoke(this, new MonitorLogEventArgs(message, exception));
    }

    /// <summary>
    /// デバイスとの接続通知イベントハンドラ
    /// </summary>
    public event EventHandler<BluetoothDeviceEventArgs>? DeviceConnected;
    /// <summary>
    /// デバイスと切断した通知イベントハンドラ
    /// </summary>
    public event EventHandler<BluetoothDeviceEventArgs>? DeviceDisconnected;
    /// <summary>
    /// 既存デバイスの情報(BatteryLevelなど)を更新通知
    /// </summary>
    public event EventHandler<BluetoothDeviceEventArgs>? DeviceInfoUpdated;

    /// <summary>
    /// BluetoothDeviceMonitorクラスのインスタンス初期化
    /// </summary>
    public BluetoothDeviceMonitor()
    {
        // The cache starts empty until LoadDeviceCacheAsync fills it or the first refresh
        // populates it.
        _deviceCache = new BluetoothDeviceCache();
        _bluetoothClient = new BluetoothClient();
        _isMonitoring = false;
        // Events stay suppressed from construction until 3 seconds after StartMonitoring.
        _isInitializing = true;
        _disposed = false;
    }

    /// <summary>
    /// WMIによるBluetoothデバイス変更監視を開始
    /// </summary>
    public void StartMonitoring()
    {
        // Calling this again while monitoring does nothing. It does not restart the timer or the
        // watcher.
        if (_isMonitoring)
        {
            return;
        }

        try
        {
            // Runs synchronously on the caller's thread before any other trigger exists.
            // _isInitializing is true at this point, so this pass only fills the cache as a
            // baseline and raises no connect or disconnect events.
            RefreshConnectedDevices(emitInitialEvents: false);

            // WMI connection or query failures throw here and are wrapped by the catch below. The
            // timer is not created in that case, and _isMonitoring stays false.
            StartDeviceChangeWatcher();
            // Windows 11環境では接続検出の取りこぼしがあるため、軽量な定期ポーリングで補完する
            if (_devicePollTimer is null)
            {
                // The callback runs on thread-pool threads and can overlap with WMI-triggered
                // refreshes. TryBeginRefreshOrQueue serializes them.
                _devicePollTimer = new System.Threading.Timer(
                    _ => RefreshConnectedDevices(emitInitialEvents: false),
                    state: null,
                    dueTime: _devicePollInterval,
                    period: _devicePollInterval);
            }
            else
            {
                _devicePollTimer.Change(_devicePollInterval, _devicePollInterval);
            }

            // Set before the token work below, so a refresh already looping sees monitoring as
            // active.
            _isMonitoring = true;
            
            // 初期化完了フラグを設定(起動後3秒間は通知を抑制)
            _isInitializing = true;
            // A delay task left from an earlier start is cancelled first, so it cannot clear the
            // suppression flag early.
            if (_initializationCancellation != null)
            {
                _initializationCancellation.Cancel();
                _initializationCancellation.Dispose();
                _initializationCancellation = null;
            }

            _initializationCancellation = new CancellationTokenSource();
            var cancellationToken = _initializationCancellation.Token;

            // バッテリー関連の非同期取得を停止するためのトークンを初期化
            if (_batteryFetchCancellation != null)
            {
                _batteryFetchCancellation.Cancel();
                _batteryFetchCancellation.Dispose();
                _batteryFetchCancellation = null;
            }
            // ScheduleBatteryLevelRefresh captures this token, and StopMonitoring cancels it to
            // abandon in-flight fetches.
            _batteryFetchCancellation = new CancellationTokenSource();

            // A fire-and-forget task ends the suppression window after 3000 ms unless cancelled.
            // The flag is a plain bool written from the pool thread without a lock.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(3000, cancellationToken).ConfigureAwait(false);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    _isInitializing = false;
                }
                catch (TaskCanceledException)
                {
                    // 初期化完了前に監視停止された場合は何もしない
                }
            });
        }
        catch (Exception ex)
        {
            RaiseLogRequested("Bluetooth監視の開始で例外が発生しました。", ex);
            // The original exception is logged through LogRequested and kept as the inner
            // exception.
            throw new InvalidOperationException("Bluetoothデバイスの監視を開始できませんでした。", ex);
        }
    }

    /// <summary>
    /// WMIのデバイスチェンジイベント監視を開始
    /// </summary>
    private void StartDeviceChangeWatcher()
    {
        // The same three EventType values are checked again in OnDeviceChange. Any event the query
        // admits therefore causes a refresh.
        var queryString = "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3 OR EventType = 7";
        var scope = new ManagementScope(@"root\CIMV2");
        scope.Options.EnablePrivileges = true;
        // EnablePrivileges is set before Connect. Connect throws if the namespace cannot be
        // reached, and StartMonitoring reports that as a start failure.
        scope.Connect();

        var query = new WqlEventQuery(queryString);
        _deviceChangeWatcher = new ManagementEventWatcher(scope, query);
        _deviceChangeWatcher.EventArrived += OnDeviceChange;
        // From here on, OnDeviceChange runs on WMI's own event thread.
        _deviceChangeWatcher.Start();
    }

    /// <summary>
    /// Bluetoothデバイス接続・切断イベントハンドラ
    /// </summary>
    private void OnDeviceChange(object sender, EventArrivedEventArgs e)
    {
        // Exceptions are caught and logged here so one bad event cannot stop the watcher's
        // delivery thread.
        try
        {
            // An event with no EventType value stays 0 and so triggers no refresh.
            var eventType = 0;
            if (e.NewEvent["EventType"] is not null)
            {
                eventType = Convert.ToInt32(e.NewEvent["EventType"]);
            }
            LogDebug($"Win32_DeviceChangeEvent: EventType={eventType}");

            if (eventType == 2 || eventType == 3 || eventType == 7)
            {
                // The refresh runs synchronously on the WMI thread. If a refresh is already
                // running, this call only queues a rerun and returns.
                RefreshConnectedDevices(emitInitialEvents: false);
            }
        }
        catch (Exception ex)
        {
            LogDebug("デバイス変化イベント処理エラー: " + ex.Message);
            LogDebug("StackTrace: " + ex.StackTrace);
            RaiseLogRequested("Bluetooth監視のデバイス変化イベント処理で例外が発生しました。", ex);
        }
    }

    /// <summary>
    /// 接続中のBluetoothデバイスを再列挙
    /// </summary>
    private void RefreshConnectedDevices(bool emitInitialEvents)
    {
        // Runs at most one refresh at a time. A caller that finds one running leaves a pending
        // request and returns. The caller that holds the run loops until no request is pending.
        // For example, if a timer tick and a WMI event both arrive during a refresh, both are
        // recorded as one pending request, and the running thread performs one more pass.
        var nextEmitInitialEvents = emitInitialEvents;
        while (true)
        {
            if (!TryBeginRefreshOrQueue(nextEmitInitialEvents))
            {
                LogDebug($"RefreshConnectedDevicesスキップ (emitInitialEvents={nextEmitInitialEvents}) 多重実行防止(予約あり)");
                return;
            }

            var refreshStopwatch = Stopwatch.StartNew();
            LogDebug($"RefreshConnectedDevices開始 (emitInitialEvents={nextEmitInitialEvents})");
            try
            {
                var deviceInformationResults = EnumerateDevicesWithWinRT();
                // An empty WinRT result triggers the InTheHand fallback. That happens on timeouts
                // or errors in all four queries, and also when there really are no devices.
                if (deviceInformationResults.Count > 0)
                {
                    ProcessDeviceInformationResults(deviceInformationResults, nextEmitInitialEvents);
                }
                else
                {
                    LogDebug("WinRT列挙に失敗したためInTheHand列挙へフォールバック");
                    ProcessInTheHandDeviceResults(nextEmitInitialEvents);
                }
            }
            finally
            {
                // Cleanup and EndRefresh sit in finally so an exception from processing cannot
                // leave _refreshInProgress stuck at true, which would block every later refresh.
                refreshStopwatch.Stop();
                LogDebug($"RefreshConnectedDevices完了 所要時間={refreshStopwatch.ElapsedMilliseconds}ms");
                CleanupCacheIfNeeded();
                EndRefresh();
            }

            // If another thread began its own refresh after EndRefresh, the next
            // TryBeginRefreshOrQueue call re-queues this request onto that run instead of running
            // in parallel.
            if (!TryDequeuePendingRefresh(out var pendingEmitInitialEvents))
            {
                return;
            }

            // A request queued before disposal or stop is dropped rather than run.
            if (_disposed)
            {
                return;
            }

            if (!_isMonitoring)
            {
                return;
            }

            nextEmitInitialEvents = pendingEmitInitialEvents;
        }
    }

    /// <summary>
    /// Prunes the cache at most once every 30 minutes, measured in Japan time from
    /// BluetoothDeviceInfo. The retention of 30 days gives 720 hours. The guard only matters if the
    /// retention is under one hour, where it becomes 1.
    /// </summary>
    private void CleanupCacheIfNeeded()
    {
        var nowJst = BluetoothDeviceInfo.GetJapanNow();
        if (_lastCacheCleanupJst != DateTime.MinValue)
        {
            var elapsed = nowJst - _lastCacheCleanupJst;
            if (elapsed < _cacheCleanupInterval)
            {
                return;
            }
        }

        _lastCacheCleanupJst = nowJst;
        var retentionHours = (int)_cacheRetention.TotalHours;
        if (retentionHours <= 0)
        {
            retentionHours = 1;
        }

        _deviceCache.RemoveOldDevices(retentionHours);
    }

    /// <summary>
    /// Queries four selectors in order: all classic devices, all LE devices, paired classic devices
    /// and paired LE devices. The results are concatenated, and duplicates by DeviceInformation.Id
    /// are dropped, keeping the first. A device listed under both a classic id and an LE id
    /// survives this step twice and is merged later by address.
    /// </summary>
    private IReadOnlyList<DeviceInformation> EnumerateDevicesWithWinRT()
    {
        var results = new List<DeviceInformation>();

        results.AddRange(FindAllDevicesWithSelector(BluetoothDevice.GetDeviceSelector()));
        results.AddRange(FindAllDevicesWithSelector(BluetoothLEDevice.GetDeviceSelector()));
        results.AddRange(FindAllDevicesWithSelector(BluetoothDevice.GetDeviceSelectorFromPairingState(true)));
        results.AddRange(FindAllDevicesWithSelector(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)));

        var distinctById = results
            .GroupBy(d => d.Id)
            .Select(g => g.First())
            .ToList();

        LogDebug($"WinRT列挙結果: 総数={results.Count}, 重複除去後={distinctById.Count}");
        return distinctById;
    }

    /// <summary>
    /// Blocks the calling thread for up to _deviceEnumerationTimeout. A timeout or a failure
    /// returns an empty array, so the caller cannot tell an error from an empty result. A faulted
    /// WinRT operation surfaces from Wait as an AggregateException and is caught by the general
    /// handler.
    /// </summary>
    private IReadOnlyCollection<DeviceInformation> FindAllDevicesWithSelector(string selector)
    {
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(_deviceEnumerationTimeout);
            var findTask = DeviceInformation.FindAllAsync(
                selector,
                _deviceInformationProperties,
                DeviceInformationKind.AssociationEndpoint).AsTask(cancellationTokenSource.Token);

            findTask.Wait(cancellationTokenSource.Token);
            return findTask.Result;
        }
        catch (OperationCanceledException)
        {
            LogDebug($"DeviceInformation列挙タイムアウト/キャンセル Selector={selector} Timeout={_deviceEnumerationTimeout.TotalMilliseconds}ms");
        }
        catch (Exception ex)
        {
            LogDebug("DeviceInformation列挙エラー Selector=" + selector + " Error=" + ex.Message);
        }

        return Array.Empty<DeviceInformation>();
    }

    /// <summary>
    /// Merges one WinRT enumeration into the cache and raises events on state changes. A connect
    /// event fires when a device goes from not connected to connected, or when emitInitialEvents is
    /// set and the device is new. A disconnect event fires when a device goes from connected to not
    /// connected. Connected cached devices missing from this enumeration are then marked
    /// disconnected. No events fire while _isInitializing is true.
    /// </summary>
    private void ProcessDeviceInformationResults(IReadOnlyCollection<DeviceInformation> devices, bool emitInitialEvents)
    {
        var processedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The snapshot is taken before the loop, so the sweep below judges absence against the
        // cache as it was when this pass started.
        var cachedDevices = _deviceCache.GetAllDevices().ToArray();

        foreach (var device in devices)
        {
            // Entries with no address property, or a non-string one, are skipped entirely and
            // never reach processedIds.
            var rawAddress = TryGetDeviceAddress(device);
            if (string.IsNullOrWhiteSpace(rawAddress))
            {
                continue;
            }

            var normalizedAddress = NormalizeMacAddress(rawAddress);
            if (string.IsNullOrEmpty(normalizedAddress))
            {
                continue;
            }

            var deviceId = BuildDeviceId(normalizedAddress);
            processedIds.Add(deviceId);

            // An existing cache object is updated in place. When the same address appears twice in
            // one pass, the second entry sees the state the first one wrote.
            var cachedDevice = _deviceCache.GetDevice(deviceId);
            var current = cachedDevice ?? new BluetoothDeviceInfo
            {
                DeviceId = deviceId
            };

            var previouslyConnected = cachedDevice?.IsConnected ?? false;

            UpdateDeviceInfoFromDeviceInformation(current, device, normalizedAddress, rawAddress);
            // The time is set only when it is missing, which includes devices that are merely
            // listed and not connected.
            if (!current.LastConnectedTime.HasValue)
            {
                current.LastConnectedTime = BluetoothDeviceInfo.GetJapanNow();
                LogDebug($"デバイス検出時に接続実績を初期化: {current.DeviceName} (isInitial={cachedDevice is null})");
            }
            _deviceCache.AddOrUpdateDevice(current);

            if (current.IsConnected)
            {
                // Example: a device cached as not connected that now reports IsConnected=true
                // gives !previouslyConnected = true, so an event is raised unless events are
                // suppressed.
                var shouldNotifyConnect = !previouslyConnected ||
                    (emitInitialEvents && cachedDevice is null);

                if (shouldNotifyConnect)
                {
                    if (!_isInitializing)
                    {
                        DeviceConnected?.Invoke(this, new BluetoothDeviceEventArgs(current));
                    }
                }
            }
            else
            {
                if (previouslyConnected)
                {
                    LogDebug("切断検出(WinRT): " + current.DeviceName);
                    if (!_isInitializing)
                    {
                        DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(current));
                    }
                }
            }
        }

        // Example: a headset cached as connected that appears in none of the four queries is set
        // to not connected, stored, and reported as disconnected.
        foreach (var cached in cachedDevices)
        {
            if (!processedIds.Contains(cached.DeviceId))
            {
                if (cached.IsConnected)
                {
                    cached.UpdateConnectionState(false);
                    _deviceCache.AddOrUpdateDevice(cached);
                    LogDebug("切断検出(WinRT未列挙): " + cached.DeviceName);
                    if (!_isInitializing)
                    {
                        DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(cached));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The fallback path builds a fresh BluetoothDeviceInfo for every discovered device instead of
    /// mutating the cached one. It copies the cached battery level and last connected time onto it.
    /// If discovery throws, the method returns before the sweep, so cached connection states stay
    /// as they were.
    /// </summary>
    private void ProcessInTheHandDeviceResults(bool emitInitialEvents)
    {
        EnsureBluetoothClient();

        var processedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cachedDevices = _deviceCache.GetAllDevices().ToArray();

        IReadOnlyCollection<global::InTheHand.Net.Sockets.BluetoothDeviceInfo> devices;
        try
        {
            devices = _bluetoothClient!.DiscoverDevices();
            LogDebug($"InTheHand列挙結果: {devices.Count}台");
        }
        catch (Exception ex)
        {
            LogDebug("Bluetoothデバイス列挙エラー(Fallback): " + ex.Message);
            return;
        }

        foreach (var device in devices)
        {
            var deviceId = BuildDeviceId(device.DeviceAddress);
            processedIds.Add(deviceId);

            var convertedDevice = ConvertToDeviceInfo(device);
            var cachedInfo = _deviceCache.GetDevice(deviceId);
            // A known battery level survives when the fresh object has none.
            if (cachedInfo != null && cachedInfo.BatteryLevel.HasValue && !convertedDevice.BatteryLevel.HasValue)
            {
                convertedDevice.BatteryLevel = cachedInfo.BatteryLevel;
            }

            // The last connection time is carried over the same way instead of being reset.
            convertedDevice.LastConnectedTime ??= cachedInfo?.LastConnectedTime;

            // These flags are read before AddOrUpdateDevice replaces the cached entry.
            var wasConnected = cachedInfo != null && cachedInfo.IsConnected;
            var isNewDevice = cachedInfo is null;
            if (!convertedDevice.LastConnectedTime.HasValue)
            {
                convertedDevice.LastConnectedTime = BluetoothDeviceInfo.GetJapanNow();
                LogDebug($"デバイス検出時に接続実績を初期化(Fallback): {convertedDevice.DeviceName} (isInitial={isNewDevice})");
            }
            _deviceCache.AddOrUpdateDevice(convertedDevice);

            if (convertedDevice.IsConnected)
            {
                if (!wasConnected || (emitInitialEvents && cachedInfo is null))
                {
                    LogDebug("接続検出(InTheHand): " + convertedDevice.DeviceName);
                    // The battery fetch is scheduled even while _isInitializing suppresses the
                    // event. ConvertToDeviceInfo sets no DeviceInformationId or
                    // BluetoothLeDeviceId, so this fetch skips the OS property step and opens the
                    // device by numeric address.
                    ScheduleBatteryLevelRefresh(convertedDevice, notifyOnSuccess: true, forceRefresh: true);
                    if (!_isInitializing)
                    {
                        DeviceConnected?.Invoke(this, new BluetoothDeviceEventArgs(convertedDevice));
                    }
                }
            }
            else
            {
                if (wasConnected)
                {
                    LogDebug("切断検出(InTheHand): " + convertedDevice.DeviceName);
                    if (!_isInitializing)
                    {
                        DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(convertedDevice));
                    }
                }
            }
        }

        foreach (var cached in cachedDevices)
        {
            if (!processedIds.Contains(cached.DeviceId))
            {
                if (cached.IsConnected)
                {
                    cached.UpdateConnectionState(false);
                    _deviceCache.AddOrUpdateDevice(cached);
                    LogDebug("切断検出(InTheHand未列挙): " + cached.DeviceName);
                    if (!_isInitializing)
                    {
                        DeviceDisconnected?.Invoke(this, new BluetoothDeviceEventArgs(cached));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Claims the single refresh slot, or records a pending request and returns false. A true
    /// emitInitialEvents is kept until the pending request is taken, so several queued requests run
    /// as one pass that emits initial events if any of them asked for it.
    /// </summary>
    private bool TryBeginRefreshOrQueue(bool emitInitialEvents)
    {
        lock (_refreshLock)
        {
            if (_refreshInProgress)
            {
                _refreshRequested = true;
                if (emitInitialEvents)
                {
                    _pendingEmitInitialEvents = true;
                }
                return false;
            }

            _refreshInProgress = true;
            return true;
        }
    }

    /// <summary>
    /// Takes the pending request and clears both flags in one locked step, so a request that
    /// arrives afterwards is queued again rather than lost.
    /// </summary>
    private bool TryDequeuePendingRefresh(out bool emitInitialEvents)
    {
        lock (_refreshLock)
        {
            if (_refreshRequested)
            {
                _refreshRequested = false;
                emitInitialEvents = _pendingEmitInitialEvents;
                _pendingEmitInitialEvents = false;
                return true;
            }
        }

        emitInitialEvents = false;
        return false;
    }

    /// <summary>
    /// Must run after every refresh that TryBeginRefreshOrQueue admitted. Otherwise all later
    /// refreshes would only queue.
    /// </summary>
    private void EndRefresh()
    {
        lock (_refreshLock)
        {
            _refreshInProgress = false;
        }
    }


    /// <summary>
    /// InTheHand.Net.Sockets.BluetoothDeviceInfoを
    /// BluetoothDeviceInfoに変換
    /// </summary>
    private BluetoothDeviceInfo ConvertToDeviceInfo(
        global::InTheHand.Net.Sockets.BluetoothDeviceInfo sourceDevice)
    {
        // A blank name becomes "Unknown Device".
        var name = sourceDevice.DeviceName;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Unknown Device";
        }

        var deviceClass = string.Empty;
        var manufacturer = string.Empty;

        // Without a class of device, both fields stay empty strings.
        if (sourceDevice.ClassOfDevice is not null)
        {
            deviceClass = sourceDevice.ClassOfDevice.Device.ToString();
            manufacturer = sourceDevice.ClassOfDevice.ToString();
        }

        // The InTheHand Authenticated flag is stored as IsPaired. DeviceInformationId and
        // BluetoothLeDeviceId are left unset.
        var info = new BluetoothDeviceInfo
        {
            DeviceId = BuildDeviceId(sourceDevice.DeviceAddress),
            DeviceName = name,
            DeviceAddress = FormatMacAddress(sourceDevice.DeviceAddress),
            DeviceAddressNumeric = ConvertToNumericAddress(sourceDevice.DeviceAddress),
            DeviceClass = deviceClass,
            Manufacturer = manufacturer,
            IsPaired = sourceDevice.Authenticated,
            DeviceType = DetermineDeviceType(sourceDevice)
        };

        info.UpdateConnectionState(sourceDevice.Connected);

        return info;
    }

    /// <summary>
    /// Copies WinRT data onto a cached or new device. Values the source lacks keep their previous
    /// values: a blank name, a null Pairing, and a missing or non-bool IsConnected property all
    /// leave the existing value in place. An id that does not start with "BluetoothLE#" leaves any
    /// earlier LE id untouched, so a device listed under both kinds of id keeps the one usable by
    /// FromIdAsync.
    /// </summary>
    private void UpdateDeviceInfoFromDeviceInformation(
        BluetoothDeviceInfo targetDevice,
        DeviceInformation sourceDevice,
        string normalizedAddress,
        string rawAddress)
    {
        if (!string.IsNullOrWhiteSpace(sourceDevice.Name))
        {
            targetDevice.DeviceName = sourceDevice.Name;
        }

        targetDevice.DeviceAddress = FormatMacAddressFromNormalized(normalizedAddress, rawAddress);
        targetDevice.DeviceAddressNumeric = ConvertToNumericAddress(normalizedAddress);
        targetDevice.IsPaired = sourceDevice.Pairing?.IsPaired ?? targetDevice.IsPaired;
        targetDevice.DeviceInformationId = sourceDevice.Id;

        if (!string.IsNullOrWhiteSpace(sourceDevice.Id) &&
            sourceDevice.Id.StartsWith("BluetoothLE#", StringComparison.OrdinalIgnoreCase))
        {
            targetDevice.BluetoothLeDeviceId = sourceDevice.Id;
        }

        var isConnectedValue = GetBooleanProperty(
            sourceDevice.Properties,
            "System.Devices.Aep.IsConnected");
        var isConnected = isConnectedValue ?? targetDevice.IsConnected;
        targetDevice.UpdateConnectionState(isConnected);
    }

    /// <summary>
    /// デバイスを一意に表す文字列を生成
    /// </summary>
    private string BuildDeviceId(global::InTheHand.Net.BluetoothAddress address)
    {
        // Both overloads key the same cache. A device found by both paths maps to one entry only
        // when BluetoothAddress.ToString() gives the same text as NormalizeMacAddress.
        return "BT::" + address.ToString();
    }

    private string BuildDeviceId(string normalizedAddress)
    {
        return "BT::" + normalizedAddress;
    }

    /// <summary>
    /// InTheHand.Net.BluetoothAddressをMACアドレス文字列に変換
    /// </summary>
    private string FormatMacAddress(global::InTheHand.Net.BluetoothAddress address)
    {
        // The byte array is reversed before joining, so its last byte prints first. For example,
        // bytes 01 02 03 04 05 06 become "06:05:04:03:02:01".
        var bytes = address.ToByteArray();
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        Array.Reverse(bytes);
        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Only an exactly 12-digit value is split into pairs, for example "AABBCCDDEEFF" becomes
    /// "AA:BB:CC:DD:EE:FF". Any other length returns the raw WinRT string unchanged.
    /// </summary>
    private string FormatMacAddressFromNormalized(string normalizedAddress, string fallback)
    {
        if (string.IsNullOrEmpty(normalizedAddress) || normalizedAddress.Length != 12)
        {
            return fallback;
        }

        return string.Join(":", Enumerable.Range(0, 6)
            .Select(i => normalizedAddress.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Keeps hex digits only, takes at most the first 12, and upper-cases them. For example,
    /// "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". A short input yields a short result, which the
    /// WinRT path still accepts as an id.
    /// </summary>
    private string NormalizeMacAddress(string macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return string.Empty;
        }

        var hexDigits = macAddress
            .Where(Uri.IsHexDigit)
            .Take(12)
            .Select(char.ToUpperInvariant)
            .ToArray();

        return new string(hexDigits);
    }

    /// <summary>
    /// A value that is missing or is not a string yields null, and the caller skips the device.
    /// </summary>
    private string? TryGetDeviceAddress(DeviceInformation device)
    {
        if (device.Properties is not null &&
            device.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var addressObj))
        {
            return addressObj as string;
        }

        return null;
    }

    /// <summary>
    /// A null result means the property is missing or not a bool, and callers then keep the
    /// previous value.
    /// </summary>
    private bool? GetBooleanProperty(IReadOnlyDictionary<string, object>? properties, string propertyName)
    {
        if (properties is not null && properties.TryGetValue(propertyName, out var valueObj))
        {
            if (valueObj is bool boolValue)
            {
                return boolValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts double, float, int and long values. Other numeric types, such as byte, return null.
    /// Values in (0, 1] are treated as fractions: 0.85 becomes 85, and an integer 1 also becomes
    /// 100. Math.Round uses banker's rounding, so 42.5 becomes 42. Anything outside 0 to 100 after
    /// rounding is rejected.
    /// </summary>
    private int? GetBatteryLevelFromProperties(IReadOnlyDictionary<string, object>? properties, string propertyName)
    {
        if (properties is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        if (!properties.TryGetValue(propertyName, out var rawValue) || rawValue is null)
        {
            return null;
        }

        double? numeric = rawValue switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => null
        };

        if (numeric is null)
        {
            return null;
        }

        var normalized = numeric.Value;
        if (normalized > 0 && normalized <= 1.0)
        {
            normalized *= 100;
        }

        var rounded = (int)Math.Round(normalized);
        if (rounded < 0 || rounded > 100)
        {
            return null;
        }

        return rounded;
    }

    /// <summary>
    /// Windowsデバイスプロパティからバッテリー情報を取得
    /// </summary>
    private async Task<bool> TryUpdateBatteryFromWinRtPropertiesAsync(
        BluetoothDeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        // Needs DeviceInformationId, which only the WinRT enumeration path sets.
        if (deviceInfo is null || string.IsNullOrWhiteSpace(deviceInfo.DeviceInformationId))
        {
            return false;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Each property gets its own 2-second limit, linked to the caller's token. The caller's
        // token already carries the same 2-second limit, so this step and the later GATT reads
        // share one overall budget.
        foreach (var propertyName in _batteryPropertyCandidates)
        {
            lock (_invalidBatteryProperties)
            {
                if (_invalidBatteryProperties.Contains(propertyName))
                {
                    continue;
                }
            }

            try
            {
                using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCancellation.CancelAfter(_batteryQueryTimeout);

                var info = await DeviceInformation.CreateFromIdAsync(
                    deviceInfo.DeviceInformationId,
                    new[] { propertyName },
                    DeviceInformationKind.AssociationEndpoint).AsTask(timeoutCancellation.Token);
                // A property that is absent or out of range falls through to the next candidate
                // without being marked invalid.
                var battery = GetBatteryLevelFromProperties(info.Properties, propertyName);
                if (battery.HasValue)
                {
                    LogDebug($"OSプロパティからBatteryLevel取得 Device={deviceInfo.DeviceName} Property={propertyName} Level={battery.Value}%");
                    deviceInfo.UpdateBatteryLevel(battery.Value);
                    _deviceCache.AddOrUpdateDevice(deviceInfo);
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the caller ends the search. A timeout of this property alone
                // is only logged, and the property stays eligible for later calls.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                LogDebug($"OSバッテリープロパティ取得タイムアウト Device={deviceInfo.DeviceName} Property={propertyName}");
            }
            catch (Exception ex)
            {
                LogDebug($"OSバッテリープロパティ取得失敗 Device={deviceInfo.DeviceName} Property={propertyName} Error={ex.Message}");
                // Any other failure excludes this property name for every device and every
                // instance from now on.
                lock (_invalidBatteryProperties)
                {
                    _invalidBatteryProperties.Add(propertyName);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Bluetoothデバイスのタイプを判定
    /// </summary>
    private BluetoothDeviceType DetermineDeviceType(
        global::InTheHand.Net.Sockets.BluetoothDeviceInfo sourceDevice)
    {
        // The source device is not inspected, so every device from the InTheHand path gets
        // Unknown.
        return BluetoothDeviceType.Unknown;
    }

    /// <summary>
    /// BluetoothClient インスタンスのNullチェック
    /// </summary>
    private void EnsureBluetoothClient()
    {
        // _bluetoothClient becomes null after Dispose, so a fallback refresh arriving later gets a
        // new client.
        if (_bluetoothClient is null)
        {
            _bluetoothClient = new BluetoothClient();
        }
    }

    /// <summary>
    /// InTheHand.Net.BluetoothAddressをulong型の数値アドレスに変換
    /// </summary>
    private ulong? ConvertToNumericAddress(global::InTheHand.Net.BluetoothAddress address)
    {
        try
        {
            // A conversion failure is logged and yields null, which later prevents opening the
            // device by address.
            return address.ToUInt64();
        }
        catch (Exception ex)
        {
            LogDebug("Bluetoothアドレス変換エラー: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Requires exactly 12 hex digits after normalization. For example, "AA:BB:CC:DD:EE:FF" parses
    /// to 0xAABBCCDDEEFF. Twelve hex digits fit in 48 bits, so the parse cannot overflow a ulong.
    /// </summary>
    private ulong? ConvertToNumericAddress(string addressString)
    {
        if (string.IsNullOrEmpty(addressString))
        {
            return null;
        }

        var normalized = NormalizeMacAddress(addressString);
        if (string.IsNullOrEmpty(normalized) || normalized.Length != 12)
        {
            return null;
        }

        if (ulong.TryParse(normalized, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Starts a background battery read for one device. The cancellation token is captured now.
    /// When no monitoring token exists, CancellationToken.None is used, and StopMonitoring cannot
    /// cancel that fetch.
    /// </summary>
    private void ScheduleBatteryLevelRefresh(BluetoothDeviceInfo deviceInfo, bool notifyOnSuccess, bool forceRefresh = false)
    {
        if (deviceInfo is null || string.IsNullOrEmpty(deviceInfo.DeviceId))
        {
            return;
        }

        if (_disposed)
        {
            return;
        }

        var cancellationToken = CancellationToken.None;
        if (_batteryFetchCancellation is not null)
        {
            cancellationToken = _batteryFetchCancellation.Token;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A known level is reused unless forceRefresh is set. Both callers pass true.
        if (!forceRefresh && deviceInfo.BatteryLevel.HasValue)
        {
            LogDebug($"バッテリー非同期取得スキップ: 既に値あり Device={deviceInfo.DeviceName} Level={deviceInfo.BatteryLevel.Value}%");
            return;
        }

        // The check and the add happen under one lock, so two callers cannot both start a fetch
        // for the same DeviceId.
        lock (_batteryFetchLock)
        {
            if (_batteryFetchInProgress.Contains(deviceInfo.DeviceId))
            {
                LogDebug($"バッテリー非同期取得スキップ: 実行中 Device={deviceInfo.DeviceName}");
                return;
            }

            _batteryFetchInProgress.Add(deviceInfo.DeviceId);
        }

        // Fire-and-forget. Failures end up only in the debug log. With notifyOnSuccess set,
        // DeviceInfoUpdated is raised from the pool thread after a successful read, unless
        // cancelled or disposed in the meantime.
        _ = Task.Run(async () =>
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var batteryStopwatch = Stopwatch.StartNew();
                LogDebug($"バッテリー非同期取得開始 Device={deviceInfo.DeviceName}");
                var success = await FetchBatteryLevelWithTimeoutAsync(deviceInfo, cancellationToken);
                batteryStopwatch.Stop();
                LogDebug($"バッテリー非同期取得完了 Device={deviceInfo.DeviceName} Success={success} 所要時間={batteryStopwatch.ElapsedMilliseconds}ms");

                if (success && notifyOnSuccess)
                {
                    if (!cancellationToken.IsCancellationRequested && !_disposed)
                    {
                        DeviceInfoUpdated?.Invoke(this, new BluetoothDeviceEventArgs(deviceInfo));
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("バッテリー非同期取得エラー Device=" + deviceInfo.DeviceName + " Error=" + ex.Message);
            }
            finally
            {
                // Always removes the id, so a failed or cancelled fetch does not block future
                // requests for that device.
                lock (_batteryFetchLock)
                {
                    _batteryFetchInProgress.Remove(deviceInfo.DeviceId);
                }
            }
        });
    }

    /// <summary>
    /// Puts one 2-second limit, linked to the monitor's token, over the whole battery attempt. The
    /// limit covers the property lookup, opening the device, the service queries and the
    /// characteristic read together.
    /// </summary>
    private async Task<bool> FetchBatteryLevelWithTimeoutAsync(BluetoothDeviceInfo deviceInfo, CancellationToken cancellationToken)
    {
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(_batteryQueryTimeout);

        try
        {
            return await UpdateBatteryInformationAsync(deviceInfo, timeoutCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Tells a stop request apart from a timeout. Only the timeout is logged.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            LogDebug($"バッテリー取得タイムアウト Device={deviceInfo.DeviceName} Timeout={_batteryQueryTimeout.TotalMilliseconds}ms");
            return false;
        }
    }

    /// <summary>
    /// WinRTのBluetoothLEデバイスAPIを使用してバッテリー情報を取得
    /// </summary>
    private async Task<bool> UpdateBatteryInformationAsync(
        BluetoothDeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        // Tries the OS property first, then opens the LE device. It looks for the Battery Service
        // by UUID and, if that fails or finds nothing, lists all services. It reads the first
        // BatteryLevel characteristic of each service until one read succeeds. Uncached mode makes
        // each query go to the device instead of the Windows GATT cache.
        BluetoothLEDevice? bleDevice = null;
        GattDeviceServicesResult? serviceResult = null;

        try
        {
            // 直接プロパティなどから取得できるか試す
            var updated = await TryUpdateBatteryFromWinRtPropertiesAsync(deviceInfo, cancellationToken);
            if (updated)
            {
                return true;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Returns null if the device cannot be opened by LE id or by address, including after
            // cancellation.
            bleDevice = await CreateBluetoothLeDeviceAsync(deviceInfo, cancellationToken);
            if (bleDevice is null)
            {
                LogDebug("BluetoothLEDevice生成失敗 Device=" + deviceInfo.DeviceName);
                return false;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Battery Serviceを検索
            serviceResult = await bleDevice.GetGattServicesForUuidAsync(
                GattServiceUuids.Battery,
                BluetoothCacheMode.Uncached)
                .AsTask(cancellationToken);

            LogDebug($"GetGattServices結果 Device={deviceInfo.DeviceName} Status={serviceResult.Status} Services={serviceResult.Services.Count}");
            // Some devices expose the battery characteristic only in the full service list, so a
            // failed or empty UUID lookup falls back to listing all services.
            if (serviceResult.Status != GattCommunicationStatus.Success || serviceResult.Services.Count == 0)
            {
                serviceResult = await bleDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached)
                    .AsTask(cancellationToken);
                LogDebug($"GetGattServices全取得 Device={deviceInfo.DeviceName} Status={serviceResult.Status} Services={serviceResult.Services.Count}");
            }

            if (serviceResult.Status != GattCommunicationStatus.Success)
            {
                return false;
            }

            foreach (var service in serviceResult.Services)
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    var characteristics = service.GetCharacteristics(GattCharacteristicUuids.BatteryLevel);
                    var characteristicCount = 0;
                    if (characteristics is not null)
                    {
                        characteristicCount = characteristics.Count;
                    }
                    LogDebug($"Characteristic探索 Device={deviceInfo.DeviceName} CharCount={characteristicCount}");
                    if (characteristics is null || characteristics.Count == 0)
                    {
                        continue;
                    }

                    // Only the first BatteryLevel characteristic of each service is read.
                    var characteristic = characteristics[0];
                    var readResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached)
                        .AsTask(cancellationToken);
                    LogDebug($"CharacteristicRead結果 Device={deviceInfo.DeviceName} Status={readResult.Status} BufferNull={readResult.Value is null}");
                    if (readResult.Status != GattCommunicationStatus.Success || readResult.Value is null)
                    {
                        continue;
                    }

                    using var reader = DataReader.FromBuffer(readResult.Value);
                    // The first byte of the value is stored as the percentage as read.
                    var batteryLevel = reader.ReadByte();
                    LogDebug($"BatteryLevel取得 Device={deviceInfo.DeviceName} Level={batteryLevel}%");

                    deviceInfo.UpdateBatteryLevel(batteryLevel);
                    _deviceCache.AddOrUpdateDevice(deviceInfo);
                    return true;
                }
                finally
                {
                    // Each service is disposed as the loop leaves it. Those the loop never
                    // reached are disposed in the outer finally.
                    service.Dispose();
                }
            }

            // Reached when services were listed but none produced a readable level. The method
            // then returns false.
            LogDebug("BatteryServiceありだがBatteryLevel特性未取得 Device=" + deviceInfo.DeviceName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and timeouts end as a plain false. FetchBatteryLevelWithTimeoutAsync
            // therefore usually sees a result rather than an exception.
            return false;
        }
        catch (Exception ex)
        {
            LogDebug("バッテリー情報取得エラー: " + ex.Message);
        }
        finally
        {
            // The services and the device handle are released on every path, including success
            // and cancellation.
            if (serviceResult is not null)
            {
                foreach (var service in serviceResult.Services)
                {
                    service.Dispose();
                }
            }

            if (bleDevice is not null)
            {
                LogDebug("BluetoothLEDevice破棄 Device=" + deviceInfo.DeviceName);
                bleDevice.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the stored "BluetoothLE#" id when there is one, otherwise the 48-bit numeric address.
    /// Both WinRT calls can return null for a device that is not a reachable LE device, and the
    /// caller treats that as failure. Cancellation and errors also return null.
    /// </summary>
    private async Task<BluetoothLEDevice?> CreateBluetoothLeDeviceAsync(
        BluetoothDeviceInfo deviceInfo,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(deviceInfo.BluetoothLeDeviceId) &&
                deviceInfo.BluetoothLeDeviceId.StartsWith("BluetoothLE#", StringComparison.OrdinalIgnoreCase))
            {
                LogDebug("BluetoothLEDevice FromIdAsync使用 Device=" + deviceInfo.DeviceName);
                return await BluetoothLEDevice.FromIdAsync(deviceInfo.BluetoothLeDeviceId)
                    .AsTask(cancellationToken);
            }

            if (!deviceInfo.DeviceAddressNumeric.HasValue)
            {
                LogDebug("BluetoothLEDevice生成不可: アドレス無し Device=" + deviceInfo.DeviceName);
                return null;
            }

            LogDebug($"BluetoothLEDevice FromBluetoothAddressAsync使用 Device={deviceInfo.DeviceName} Address={deviceInfo.DeviceAddressNumeric.Value}");
            return await BluetoothLEDevice.FromBluetoothAddressAsync(deviceInfo.DeviceAddressNumeric.Value)
                .AsTask(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            LogDebug("BluetoothLEDevice生成例外 Device=" + deviceInfo.DeviceName + " Error=" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// WMIベースのBluetooth監視を停止
    /// </summary>
    public void StopMonitoring()
    {
        // Does nothing when not monitoring. The timer goes first so no new poll starts during
        // teardown.
        if (!_isMonitoring)
        {
            return;
        }

        try
        {
            if (_devicePollTimer is not null)
            {
                _devicePollTimer.Dispose();
                _devicePollTimer = null;
            }

            if (_initializationCancellation is not null)
            {
                // Cancelling the delay task leaves _isInitializing as it was. The next
                // StartMonitoring sets it again anyway.
                _initializationCancellation.Cancel();
                _initializationCancellation.Dispose();
                _initializationCancellation = null;
            }

            if (_batteryFetchCancellation is not null)
            {
                // In-flight battery tasks that captured this token stop at their next check and
                // skip DeviceInfoUpdated.
                _batteryFetchCancellation.Cancel();
                _batteryFetchCancellation.Dispose();
                _batteryFetchCancellation = null;
            }

            if (_deviceChangeWatcher is not null)
            {
                // The watcher is stopped before the handler is removed and the watcher disposed. A
                // refresh already running finishes, but it serves no queued request once
                // _isMonitoring is false.
                _deviceChangeWatcher.Stop();
                _deviceChangeWatcher.EventArrived -= OnDeviceChange;
                _deviceChangeWatcher.Dispose();
                _deviceChangeWatcher = null;
            }

            _isMonitoring = false;
        }
        catch (Exception ex)
        {
            RaiseLogRequested("Bluetooth監視の停止で例外が発生しました。", ex);
            // A failure leaves _isMonitoring true, so a later call retries the remaining steps.
            throw new InvalidOperationException("Bluetoothデバイスの監視を停止できませんでした。", ex);
        }
    }

    /// <summary>
    /// キャッシュ済みデバイス一覧のスナップショットを取得
    /// </summary>
    public IReadOnlyList<BluetoothDeviceInfo> GetCachedDevicesSnapshot()
    {
        return _deviceCache.GetAllDevicesSnapshot();
    }

    /// <summary>
    /// 指定デバイスのバッテリー情報を非同期で再取得する
    /// </summary>
    public void RequestBatteryRefresh(string deviceId)
    {
        // Blank or unknown ids are ignored. notifyOnSuccess is false, so no DeviceInfoUpdated
        // event is raised, and callers see the new level only by reading the cache snapshot again.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        var cached = _deviceCache.GetDevice(deviceId);
        if (cached is null)
        {
            return;
        }

        ScheduleBatteryLevelRefresh(cached, notifyOnSuccess: false, forceRefresh: true);
    }

    /// <summary>
    /// デバイスキャッシュをJSONファイルへ非同期保存
    /// </summary>
    public async Task SaveDeviceCacheAsync(string filePath)
    {
        // ConfigureAwait(false) means the continuation does not return to the caller's
        // synchronization context.
        await _deviceCache.SaveAsync(filePath).ConfigureAwait(false);
    }

    /// <summary>
    /// デバイスキャッシュをJSONファイルから非同期読み込み
    /// </summary>
    public async Task LoadDeviceCacheAsync(string filePath)
    {
        // Loads into the same cache instance that refreshes compare against, so loaded states
        // become the baseline for the next change detection.
        await _deviceCache.LoadAsync(filePath).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // If StopMonitoring throws, Dispose stops here and _disposed stays false, so a second call
        // retries.
        StopMonitoring();

        // These repeat the token cleanup for a monitor that was never started or was already
        // stopped.
        if (_initializationCancellation is not null)
        {
            _initializationCancellation.Cancel();
            _initializationCancellation.Dispose();
            _initializationCancellation = null;
        }

        if (_batteryFetchCancellation is not null)
        {
            _batteryFetchCancellation.Cancel();
            _batteryFetchCancellation.Dispose();
            _batteryFetchCancellation = null;
        }

        if (_bluetoothClient is not null)
        {
            _bluetoothClient.Dispose();
            _bluetoothClient = null;
        }

        if (_devicePollTimer is not null)
        {
            _devicePollTimer.Dispose();
            _devicePollTimer = null;
        }

        // Set last. Background tasks and the refresh loop check this flag to stop raising events
        // or running queued refreshes.
        _disposed = true;
    }
}
