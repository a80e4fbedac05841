/*
 * Keeps one BluetoothDeviceInfo per device id in an in-memory dictionary that several threads can
 * read and update, and a single private lock serializes every access. Entries are created only by
 * AddOrUpdateDevice and LoadAsync; the targeted update methods change only entries that already
 * exist. The query methods return new lists, but only GetAllDevicesSnapshot also copies the device
 * objects. RemoveOldDevices ages entries out by LastUpdatedTime, and SaveAsync and LoadAsync write
 * and read the whole set as JSON on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイス情報のキャッシュ管理クラス
    /// </summary>
    public class BluetoothDeviceCache
    {
        #region Private Fields

        /// <summary>
        /// Keyed by DeviceId. Every read and write of this dictionary, including those in the file
        /// methods, happens inside a lock on _lockObject.
        /// </summary>
        private readonly Dictionary<string, BluetoothDeviceInfo> _deviceCache;
        private readonly object _lockObject;

        #endregion

        #region Constructor

        /// <summary>
        /// BluetoothDeviceCacheクラスの新しいインスタンスを初期化します
        /// </summary>
        public BluetoothDeviceCache()
        {
            _deviceCache = new Dictionary<string, BluetoothDeviceInfo>();
            _lockObject = new object();
        }

        #endregion

        #region Public Methods - CRUD Operations

        /// <summary>
        /// デバイス情報を追加または更新
        /// </summary>
        /// <param name="deviceInfo">デバイス情報</param>
        public void AddOrUpdateDevice(BluetoothDeviceInfo deviceInfo)
        {
            // A null object or one without an id is dropped silently, so the dictionary never
            // holds an empty key.
            if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo.DeviceId))
                return;

            lock (_lockObject)
            {
                if (_deviceCache.ContainsKey(deviceInfo.DeviceId))
                {
                    // The stored instance is kept and updated field by field, so callers that
                    // already hold a reference to it see the new values. The connection call below
                    // stamps LastUpdatedTime and the matching connect or disconnect time even when
                    // the state is unchanged.
                    var existing = _deviceCache[deviceInfo.DeviceId];

                    // バッテリー情報は最新値を優先（nullの場合は既存値を保持）
                    if (deviceInfo.BatteryLevel.HasValue)
                    {
                        // For example, a stored level of 80 stays 80 when the incoming level is
                        // null, and becomes 60 when the incoming level is 60.
                        existing.BatteryLevel = deviceInfo.BatteryLevel;
                    }

                    // 接続状態を更新
                    existing.UpdateConnectionState(deviceInfo.IsConnected);

                    // その他の情報を更新
                    existing.DeviceName = deviceInfo.DeviceName;
                    // Unlike BatteryLevel and ServiceUuids, these fields are copied even when the
                    // incoming value is null or empty. DeviceAddressNumeric, DeviceInformationId
                    // and BluetoothLeDeviceId are not copied at all, so the values stored on first
                    // insert remain.
                    existing.DeviceAddress = deviceInfo.DeviceAddress;
                    existing.DeviceType = deviceInfo.DeviceType;
                    existing.DeviceClass = deviceInfo.DeviceClass;
                    existing.IsPaired = deviceInfo.IsPaired;
                    existing.SignalStrength = deviceInfo.SignalStrength;
                    existing.Manufacturer = deviceInfo.Manufacturer;
                    // A null or empty incoming list keeps the services already stored. A non-empty
                    // list is stored as the same list object, not a copy.
                    if (deviceInfo.ServiceUuids != null && deviceInfo.ServiceUuids.Count > 0)
                    {
                        existing.ServiceUuids = deviceInfo.ServiceUuids;
                    }
                }
                else
                {
                    // A new device is stored as the caller's own instance, so later changes the
                    // caller makes to it also appear in the cache.
                    _deviceCache[deviceInfo.DeviceId] = deviceInfo;
                }
            }
        }

        /// <summary>
        /// デバイス情報を取得
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <returns>デバイス情報（存在しない場合はnull）</returns>
        public BluetoothDeviceInfo GetDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                return null;

            lock (_lockObject)
            {
                // The result is the live cached instance, not a copy.
                return _deviceCache.TryGetValue(deviceId, out var device) ? device : null;
            }
        }

        /// <summary>
        /// 接続状態を更新
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="isConnected">接続状態</param>
        public void UpdateConnectionState(string deviceId, bool isConnected)
        {
            if (string.IsNullOrEmpty(deviceId))
                return;

            lock (_lockObject)
            {
                // Unknown ids are ignored and no entry is created, so AddOrUpdateDevice must run
                // first.
                if (_deviceCache.TryGetValue(deviceId, out var device))
                {
                    device.UpdateConnectionState(isConnected);
                }
            }
        }

        /// <summary>
        /// バッテリー情報を更新
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="batteryLevel">バッテリーレベル（0-100）</param>
        public void UpdateBatteryLevel(string deviceId, int batteryLevel)
        {
            if (string.IsNullOrEmpty(deviceId))
                return;

            lock (_lockObject)
            {
                if (_deviceCache.TryGetValue(deviceId, out var device))
                {
                    // The device method ignores levels outside 0 to 100, so a reading of 120
                    // changes nothing, not even LastUpdatedTime.
                    device.UpdateBatteryLevel(batteryLevel);
                }
            }
        }

        #endregion

        #region Public Methods - Query Operations

        /// <summary>
        /// 接続中のデバイスリストを取得
        /// </summary>
        /// <returns>接続中のデバイスリスト</returns>
        public List<BluetoothDeviceInfo> GetConnectedDevices()
        {
            lock (_lockObject)
            {
                // ToList runs inside the lock, so the filter finishes before any other thread can
                // change the dictionary. The list is new, but its items are the cached instances
                // themselves.
                return _deviceCache.Values.Where(device => device.IsConnected).ToList();
            }
        }

        /// <summary>
        /// 全デバイスリストを取得
        /// </summary>
        /// <returns>全デバイスリスト</returns>
        public List<BluetoothDeviceInfo> GetAllDevices()
        {
            lock (_lockObject)
            {
                // The items are shared instances, as in GetConnectedDevices; use
                // GetAllDevicesSnapshot when entries must be read or changed outside the lock.
                return _deviceCache.Values.ToList();
            }
        }

        /// <summary>
        /// 全デバイスのディープコピーのスナップショットを取得
        /// </summary>
        /// <returns>全デバイスリストのスナップショット</returns>
        public List<BluetoothDeviceInfo> GetAllDevicesSnapshot()
        {
            lock (_lockObject)
            {
                var result = new List<BluetoothDeviceInfo>();
                foreach (var info in _deviceCache.Values)
                {
                    if (info != null)
                    {
                        // Each entry is copied through CreateDeepCopy, so the caller can keep or
                        // change the result without affecting the cache.
                        result.Add(info.CreateDeepCopy());
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// デバイスが存在するかチェック
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <returns>存在する場合true</returns>
        public bool ContainsDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                return false;

            lock (_lockObject)
            {
                return _deviceCache.ContainsKey(deviceId);
            }
        }

        #endregion

        #region Public Methods - Maintenance Operations

        /// <summary>
        /// 古いデバイスを削除
        /// </summary>
        /// <param name="hours">この時間以上前に更新されたデバイスを削除</param>
        public void RemoveOldDevices(int hours)
        {
            // Zero or negative hours removes nothing.
            if (hours <= 0)
                return;

            // The threshold comes from the same clock that stamps LastUpdatedTime. With hours = 24
            // at 12:00, every device last updated before 12:00 the previous day is removed.
            DateTime threshold = BluetoothDeviceInfo.GetJapanNow().AddHours(-hours);

            lock (_lockObject)
            {
                // Keys are collected into a list first so that the dictionary is not changed while
                // the query is still enumerating it.
                var keysToRemove = _deviceCache
                    .Where(kvp => kvp.Value.LastUpdatedTime < threshold)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in keysToRemove)
                {
                    _deviceCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// キャッシュをクリア
        /// </summary>
        public void Clear()
        {
            lock (_lockObject)
            {
                _deviceCache.Clear();
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// キャッシュ内のデバイス数を取得します。
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lockObject)
                {
                    return _deviceCache.Count;
                }
            }
        }

        #endregion

        #region Serialization Methods
        /// <summary>
        /// 現在のキャッシュをJSONファイルに非同期保存
        /// </summary>
        /// <param name="filePath">保存先ファイルパス</param>
        public Task SaveAsync(string filePath)
        {
            // The work runs on a thread-pool thread, so callers that need the file on disk must
            // await the returned task.
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(filePath))
                    return;
                try
                {
                    // The lock is held through serialization and the file write, so the file
                    // reflects one consistent state, and other cache calls wait until the write
                    // finishes.
                    lock (_lockObject)
                    {
                        var list = _deviceCache.Values.ToList();
                        string json = JsonSerializer.Serialize(list, new JsonSerializerOptions
                        {
                            WriteIndented = true
                        });
                        // ディレクトリが存在しない場合は作成
                        string directory = System.IO.Path.GetDirectoryName(filePath);
                        // GetDirectoryName returns an empty string for a bare file name; then
                        // nothing is created and the path is taken relative to the current
                        // directory.
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        File.WriteAllText(filePath, json);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only written to debug output, and the task still completes
                    // without an exception, so callers cannot see that the save failed.
                    Debug.WriteLine($"キャッシュ保存失敗: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// JSONファイルからキャッシュを再構築
        /// </summary>
        /// <param name="filePath">読み込み元ファイルパス</param>
        public Task LoadAsync(string filePath)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return;
                try
                {
                    lock (_lockObject)
                    {
                        // Loaded entries are merged into the current cache rather than replacing
                        // it. Entries missing from the file stay, and an id found in both is
                        // replaced by the file's whole object, unlike the field-by-field merge in
                        // AddOrUpdateDevice.
                        string json = File.ReadAllText(filePath);
                        var list = JsonSerializer.Deserialize<List<BluetoothDeviceInfo>>(json);
                        // Deserialize returns null when the file holds the JSON literal null, and
                        // then the cache is left unchanged.
                        if (list != null)
                        {
                            foreach (var device in list)
                            {
                                if (!string.IsNullOrEmpty(device.DeviceId))
                                {
                                    _deviceCache[device.DeviceId] = device;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As with saving, errors such as an unreadable file or malformed JSON are only
                    // written to debug output, and any entries added before the failure stay in
                    // the cache.
                    Debug.WriteLine($"キャッシュ読み込み失敗: {ex.Message}");
                }
            });
        }
        #endregion
    }
}
