using System;

namespace BluetoothConnect
{
    /// <summary>
    /// 監視処理からのログ出力要求イベントの引数
    /// </summary>
    public class MonitorLogEventArgs : EventArgs
    {
        /// <summary>
        /// MonitorLogEventArgsクラスの新しいインスタンスを初期化
        /// </summary>
        /// <param name="message">ログ本文</param>
        /// <param name="exception">発生した例外（なければnull）</param>
        public MonitorLogEventArgs(string message, Exception? exception)
        {
            Message = message;
            Exception = exception;
        }

        /// <summary>
        /// ログ本文
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// 発生した例外（なければnull）
        /// </summary>
        public Exception? Exception { get; }
    }
}
