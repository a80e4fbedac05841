using System;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイスの接続・切断・情報更新イベントの引数
    /// </summary>
    public class BluetoothDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// BluetoothDeviceEventArgsクラスの新しいインスタンスを初期化
        /// </summary>
        /// <param name="deviceInfo">対象デバイスの情報</param>
        public BluetoothDeviceEventArgs(BluetoothDeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// 対象デバイスの情報
        /// </summary>
        public BluetoothDeviceInfo DeviceInfo { get; }
    }
}
