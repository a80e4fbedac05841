/*
 * Holds the state of one Bluetooth device, with timestamps from a Tokyo-time clock that the cache
 * also uses when aging out entries. Each Update method changes its value and stamps
 * LastUpdatedTime, and UpdateConnectionState also records when the device last connected or
 * disconnected. CreateDeepCopy returns an independent instance with its own service list, which
 * the cache gives to callers as snapshots.
 */
using System;
using System.Collections.Generic;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイスの情報を保持するクラス
    /// </summary>
    public class BluetoothDeviceInfo
    {
        /// <summary>
        /// Resolved once, when the type is first used; every timestamp in this class is based on
        /// it.
        /// </summary>
        private static readonly TimeZoneInfo _japanTimeZone = InitializeJapanTimeZone();

        private static TimeZoneInfo InitializeJapanTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
            }
            catch
            {
                // If the lookup throws, for example because this system does not know the id,
                // every time falls back to the machine's local zone.
                return TimeZoneInfo.Local;
            }
        }

        public static DateTime GetJapanNow()
        {
            // Converts the current UTC time into the chosen zone; in Tokyo time, 03:00 UTC becomes
            // 12:00 on the same day.
            DateTime japanTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _japanTimeZone);
            // DateTimeKindをUnspecifiedに設定して、タイムゾーン変換を避ける
            return DateTime.SpecifyKind(japanTime, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Bluetoothデバイスのアドレス（数値形式、64ビット）
        /// </summary>
        public ulong? DeviceAddressNumeric { get; set; }

        /// <summary>
        /// DeviceInformationの転送用ID（WinRTデバイス識別用）
        /// </summary>
        public string DeviceInformationId { get; set; }

        /// <summary>
        /// BluetoothLEDeviceの転送用ID（BLE直接取得用）
        /// </summary>
        public string BluetoothLeDeviceId { get; set; }

        /// <summary>
        /// Bluetoothデバイスの種類
        /// </summary>
        public BluetoothDeviceType DeviceType { get; set; }

        /// <summary>
        /// デバイスの接続状態（true：接続完了 false：切断）
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// デバイスのペアリング状態
        /// </summary>
        public bool IsPaired { get; set; }

        /// <summary>
        /// バッテリーレベル（0-100、null：不明）
        /// </summary>
        public int? BatteryLevel { get; set; }

        /// <summary>
        /// 信号強度（RSSI値、dBm）
        /// </summary>
        public int? SignalStrength { get; set; }

        /// <summary>
        /// 最後に接続された時間（Nullable）
        /// </summary>
        public DateTime? LastConnectedTime { get; set; }

        /// <summary>
        /// 最後に切断された時間（Nullable）
        /// </summary>
        public DateTime? LastDisconnectedTime { get; set; }

        /// <summary>
        /// 最後の情報更新時間
        /// </summary>
        public DateTime LastUpdatedTime { get; set; }

        /// <summary>
        /// Like the other string properties, this starts as an empty string, so a new instance
        /// never holds null here.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Bluetoothデバイスのアドレス（16進数形式）
        /// </summary>
        public string DeviceAddress { get; set; } = string.Empty;

        /// <summary>
        /// Bluetoothデバイスの一意識別子
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// Bluetoothデバイスのクラス情報（表示用）
        /// </summary>
        public string DeviceClass { get; set; } = string.Empty;

        /// <summary>
        /// サポートされているサービスのUUIDリスト
        /// </summary>
        public List<string> ServiceUuids { get; set; } = new List<string>();

        /// <summary>
        /// デバイスのメーカー情報
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// BluetoothDeviceInfoクラスの新しいインスタンスを初期化
        /// </summary>
        public BluetoothDeviceInfo()
        {
            // The property initializer already creates a list, and this line assigns a new one.
            // LastUpdatedTime receives the creation time, which a JSON load or CreateDeepCopy then
            // overwrites when it supplies a value.
            ServiceUuids = new List<string>();
            LastUpdatedTime = GetJapanNow();
            DeviceType = BluetoothDeviceType.Unknown;
        }

        /// <summary>
        /// 現在のインスタンスのディープコピーを作成します
        /// </summary>
        /// <returns>BluetoothDeviceInfoの新しいディープコピー</returns>
        public BluetoothDeviceInfo CreateDeepCopy()
        {
            // Strings are immutable, so copying their references into a new list is enough to make
            // the list independent; a null source list becomes an empty one.
            var serviceUuidsCopy = new List<string>();
            if (this.ServiceUuids != null)
            {
                foreach (var uuid in this.ServiceUuids)
                {
                    serviceUuidsCopy.Add(uuid);
                }
            }

            // The constructor stamps LastUpdatedTime, but the initializer below replaces it with
            // the source's value, so the copy keeps all of the source's timestamps.
            return new BluetoothDeviceInfo
            {
                DeviceName = this.DeviceName,
                DeviceAddress = this.DeviceAddress,
                DeviceAddressNumeric = this.DeviceAddressNumeric,
                DeviceId = this.DeviceId,
                DeviceInformationId = this.DeviceInformationId,
                BluetoothLeDeviceId = this.BluetoothLeDeviceId,
                DeviceType = this.DeviceType,
                DeviceClass = this.DeviceClass,
                IsConnected = this.IsConnected,
                IsPaired = this.IsPaired,
                BatteryLevel = this.BatteryLevel,
                SignalStrength = this.SignalStrength,
                LastConnectedTime = this.LastConnectedTime,
                LastDisconnectedTime = this.LastDisconnectedTime,
                LastUpdatedTime = this.LastUpdatedTime,
                Manufacturer = this.Manufacturer,
                ServiceUuids = serviceUuidsCopy
            };
        }

        /// <summary>
        /// バッテリー情報を更新
        /// </summary>
        /// <param name="batteryLevel">バッテリーレベル（0-100）</param>
        public void UpdateBatteryLevel(int batteryLevel)
        {
            // The range is inclusive: 0 and 100 are stored, while -1 or 101 are ignored and
            // LastUpdatedTime is left unchanged too.
            if (batteryLevel >= 0 && batteryLevel <= 100)
            {
                BatteryLevel = batteryLevel;
                LastUpdatedTime = GetJapanNow();
            }
        }

        /// <summary>
        /// 接続状態を更新
        /// </summary>
        /// <param name="isConnected">接続状態</param>
        public void UpdateConnectionState(bool isConnected)
        {
            // The timestamps are set even when the state does not change, so reporting "connected"
            // twice moves LastConnectedTime forward each time.
            IsConnected = isConnected;
            LastUpdatedTime = GetJapanNow();

            if (isConnected)
            {
                // GetJapanNow is read again, so this time can be slightly later than
                // LastUpdatedTime. Only the field for the new state changes; the other keeps its
                // last value.
                LastConnectedTime = GetJapanNow();
            }
            else
            {
                LastDisconnectedTime = GetJapanNow();
            }
        }

        /// <summary>
        /// 信号強度を更新
        /// </summary>
        /// <param name="rssi">RSSI値（dBm）</param>
        public void UpdateSignalStrength(int rssi)
        {
            // Any value is accepted, with no range check.
            SignalStrength = rssi;
            LastUpdatedTime = GetJapanNow();
        }

        /// <summary>
        /// オブジェクトの文字列表現を返す
        /// </summary>
        /// <returns>デバイス情報の文字列</returns>
        public override string ToString()
        {
            string status = IsConnected ? "接続中" : "切断";
            // Returns the name and the address in parentheses, followed by 接続中 when connected or
            // 切断 otherwise.
            return $"{DeviceName} ({DeviceAddress}) - {status}";
        }
    }
}
