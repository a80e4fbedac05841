namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイスの種類
    /// </summary>
    public enum BluetoothDeviceType
    {
        /// <summary>
        /// 不明
        /// </summary>
        Unknown
    }
}
