/*
 * Shows a Windows toast notification built from a title and a message, and reports failure by
 * returning false instead of throwing. TryShowDeviceToast passes the device Id as the tag, so a
 * newer toast for the same device replaces the older one within the shared group.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace BluetoothConnect
{
    /// <summary>
    /// Windowsのトースト通知を表示するクラス
    /// </summary>
    public static class ToastNotificationService
    {
        #region Private Fields

        /// <summary>
        /// 通知を発行するアプリケーションID
        /// </summary>
        private const string AppId = "BluetoothConnect";

        /// <summary>
        /// このアプリケーションの通知をまとめるグループ
        /// </summary>
        private const string NotificationGroup = "BluetoothConnect";

        #endregion

        #region Public Methods

        /// <summary>
        /// トースト通知を表示
        /// </summary>
        /// <param name="title">見出し</param>
        /// <param name="message">本文</param>
        /// <param name="tag">通知のタグ（同じタグの古い通知は置き換えられる）</param>
        /// <param name="icon">バルーン通知用のアイコン（トーストには使わない）</param>
        /// <returns>表示できた場合true（falseの場合は呼び出し側がバルーン通知を出す）</returns>
        public static bool TryShowToast(string title, string message, string tag, ToolTipIcon icon)
        {
            try
            {
                var content = new XmlDocument();
                // SecurityElement.Escape turns characters such as <, > and & into entities, so a
                // device name such as A&B stays text instead of making LoadXml fail. The two text
                // elements become the toast's heading and body.
                content.LoadXml(
                    "<toast><visual><binding template=\"ToastGeneric\">" +
                    $"<text>{SecurityElement.Escape(title)}</text>" +
                    $"<text>{SecurityElement.Escape(message)}</text>" +
                    "</binding></visual></toast>");

                // Windows treats toasts with the same Tag and Group as one notification, so every
                // toast here shares one group and differs only by tag.
                var toast = new ToastNotification(content)
                {
                    Tag = tag,
                    Group = NotificationGroup
                };
                ToastNotificationManager.CreateToastNotifier(AppId).Show(toast);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from building or showing the toast goes to the debug output only
                // and becomes false, so the caller can fall back to a balloon notification.
                Debug.WriteLine($"トースト通知失敗: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 機器ごとのトースト通知を表示（同じ機器の古い通知は新しい通知で置き換えられる）
        /// </summary>
        /// <param name="title">見出し</param>
        /// <param name="message">本文</param>
        /// <param name="deviceId">機器のDeviceId（通知のタグになる）</param>
        /// <param name="icon">バルーン通知用のアイコン（トーストには使わない）</param>
        /// <returns>表示できた場合true</returns>
        public static bool TryShowDeviceToast(string title, string message, string deviceId, ToolTipIcon icon)
        {
            return TryShowToast(title, message, deviceId, icon);
        }

        #endregion
    }
}
